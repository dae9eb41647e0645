using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using IParseTreeListener = Antlr4.Runtime.Tree.IParseTreeListener;
using IToken = Antlr4.Runtime.IToken;

/// <summary>
/// This class provides an empty implementation of <see cref="ISafeSqlListener"/>,
/// which can be extended to create a listener which only needs to handle a subset
/// of the available methods.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.13.1")]
[System.Diagnostics.DebuggerNonUserCode]
public class SafeSqlBaseListener : ISafeSqlListener
{
	/// <summary>
	/// Enter a parse tree produced by <see cref="SafeSqlParser.query"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterQuery([NotNull] SafeSqlParser.QueryContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SafeSqlParser.query"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitQuery([NotNull] SafeSqlParser.QueryContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SafeSqlParser.selectList"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSelectList([NotNull] SafeSqlParser.SelectListContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SafeSqlParser.selectList"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSelectList([NotNull] SafeSqlParser.SelectListContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SafeSqlParser.selectItem"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSelectItem([NotNull] SafeSqlParser.SelectItemContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SafeSqlParser.selectItem"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSelectItem([NotNull] SafeSqlParser.SelectItemContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SafeSqlParser.tableSource"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTableSource([NotNull] SafeSqlParser.TableSourceContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SafeSqlParser.tableSource"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTableSource([NotNull] SafeSqlParser.TableSourceContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SafeSqlParser.joinClause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterJoinClause([NotNull] SafeSqlParser.JoinClauseContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SafeSqlParser.joinClause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitJoinClause([NotNull] SafeSqlParser.JoinClauseContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SafeSqlParser.whereClause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterWhereClause([NotNull] SafeSqlParser.WhereClauseContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SafeSqlParser.whereClause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitWhereClause([NotNull] SafeSqlParser.WhereClauseContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SafeSqlParser.orderClause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterOrderClause([NotNull] SafeSqlParser.OrderClauseContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SafeSqlParser.orderClause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitOrderClause([NotNull] SafeSqlParser.OrderClauseContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SafeSqlParser.orderItem"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterOrderItem([NotNull] SafeSqlParser.OrderItemContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SafeSqlParser.orderItem"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitOrderItem([NotNull] SafeSqlParser.OrderItemContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SafeSqlParser.limitClause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterLimitClause([NotNull] SafeSqlParser.LimitClauseContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SafeSqlParser.limitClause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitLimitClause([NotNull] SafeSqlParser.LimitClauseContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SafeSqlParser.booleanExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterBooleanExpression([NotNull] SafeSqlParser.BooleanExpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SafeSqlParser.booleanExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitBooleanExpression([NotNull] SafeSqlParser.BooleanExpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SafeSqlParser.predicate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterPredicate([NotNull] SafeSqlParser.PredicateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SafeSqlParser.predicate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitPredicate([NotNull] SafeSqlParser.PredicateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SafeSqlParser.columnName"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterColumnName([NotNull] SafeSqlParser.ColumnNameContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SafeSqlParser.columnName"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitColumnName([NotNull] SafeSqlParser.ColumnNameContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SafeSqlParser.aliasClause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAliasClause([NotNull] SafeSqlParser.AliasClauseContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SafeSqlParser.aliasClause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAliasClause([NotNull] SafeSqlParser.AliasClauseContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SafeSqlParser.comparisonOperator"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterComparisonOperator([NotNull] SafeSqlParser.ComparisonOperatorContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SafeSqlParser.comparisonOperator"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitComparisonOperator([NotNull] SafeSqlParser.ComparisonOperatorContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SafeSqlParser.value"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterValue([NotNull] SafeSqlParser.ValueContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SafeSqlParser.value"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitValue([NotNull] SafeSqlParser.ValueContext context) { }

	/// <inheritdoc/>
	/// <remarks>The default implementation does nothing.</remarks>
	public virtual void EnterEveryRule([NotNull] Antlr4.Runtime.ParserRuleContext context) { }
	/// <inheritdoc/>
	/// <remarks>The default implementation does nothing.</remarks>
	public virtual void ExitEveryRule([NotNull] Antlr4.Runtime.ParserRuleContext context) { }
	/// <inheritdoc/>
	/// <remarks>The default implementation does nothing.</remarks>
	public virtual void VisitTerminal([NotNull] ITerminalNode node) { }
	/// <inheritdoc/>
	/// <remarks>The default implementation does nothing.</remarks>
	public virtual void VisitErrorNode([NotNull] IErrorNode node) { }
}
