using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using DFA = global::Antlr4.Runtime.Dfa.DFA;

[System.CodeDom.Compiler.GeneratedCodeAttribute("ANTLR", "4.13.1")]
public interface ISafeSqlListener : IParseTreeListener {
	void EnterQuery([NotNull] SafeSqlParser.QueryContext context);
	void ExitQuery([NotNull] SafeSqlParser.QueryContext context);

	void EnterSelectList([NotNull] SafeSqlParser.SelectListContext context);
	void ExitSelectList([NotNull] SafeSqlParser.SelectListContext context);

	void EnterSelectItem([NotNull] SafeSqlParser.SelectItemContext context);
	void ExitSelectItem([NotNull] SafeSqlParser.SelectItemContext context);

	void EnterTableSource([NotNull] SafeSqlParser.TableSourceContext context);
	void ExitTableSource([NotNull] SafeSqlParser.TableSourceContext context);

	void EnterJoinClause([NotNull] SafeSqlParser.JoinClauseContext context);
	void ExitJoinClause([NotNull] SafeSqlParser.JoinClauseContext context);

	void EnterWhereClause([NotNull] SafeSqlParser.WhereClauseContext context);
	void ExitWhereClause([NotNull] SafeSqlParser.WhereClauseContext context);

	void EnterOrderClause([NotNull] SafeSqlParser.OrderClauseContext context);
	void ExitOrderClause([NotNull] SafeSqlParser.OrderClauseContext context);

	void EnterOrderItem([NotNull] SafeSqlParser.OrderItemContext context);
	void ExitOrderItem([NotNull] SafeSqlParser.OrderItemContext context);

	void EnterLimitClause([NotNull] SafeSqlParser.LimitClauseContext context);
	void ExitLimitClause([NotNull] SafeSqlParser.LimitClauseContext context);

	void EnterBooleanExpression([NotNull] SafeSqlParser.BooleanExpressionContext context);
	void ExitBooleanExpression([NotNull] SafeSqlParser.BooleanExpressionContext context);

	void EnterPredicate([NotNull] SafeSqlParser.PredicateContext context);
	void ExitPredicate([NotNull] SafeSqlParser.PredicateContext context);

	void EnterColumnName([NotNull] SafeSqlParser.ColumnNameContext context);
	void ExitColumnName([NotNull] SafeSqlParser.ColumnNameContext context);

	void EnterAliasClause([NotNull] SafeSqlParser.AliasClauseContext context);
	void ExitAliasClause([NotNull] SafeSqlParser.AliasClauseContext context);

	void EnterComparisonOperator([NotNull] SafeSqlParser.ComparisonOperatorContext context);
	void ExitComparisonOperator([NotNull] SafeSqlParser.ComparisonOperatorContext context);

	void EnterValue([NotNull] SafeSqlParser.ValueContext context);
	void ExitValue([NotNull] SafeSqlParser.ValueContext context);
}
