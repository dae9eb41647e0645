using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using DFA = global::Antlr4.Runtime.Dfa.DFA;

[System.CodeDom.Compiler.GeneratedCodeAttribute("ANTLR", "4.13.1")]
public interface ISafeSqlVisitor<Result> : IParseTreeVisitor<Result> {
	Result VisitQuery([NotNull] SafeSqlParser.QueryContext context);

	Result VisitSelectList([NotNull] SafeSqlParser.SelectListContext context);

	Result VisitSelectItem([NotNull] SafeSqlParser.SelectItemContext context);

	Result VisitTableSource([NotNull] SafeSqlParser.TableSourceContext context);

	Result VisitJoinClause([NotNull] SafeSqlParser.JoinClauseContext context);

	Result VisitWhereClause([NotNull] SafeSqlParser.WhereClauseContext context);

	Result VisitOrderClause([NotNull] SafeSqlParser.OrderClauseContext context);

	Result VisitOrderItem([NotNull] SafeSqlParser.OrderItemContext context);

	Result VisitLimitClause([NotNull] SafeSqlParser.LimitClauseContext context);

	Result VisitBooleanExpression([NotNull] SafeSqlParser.BooleanExpressionContext context);

	Result VisitPredicate([NotNull] SafeSqlParser.PredicateContext context);

	Result VisitColumnName([NotNull] SafeSqlParser.ColumnNameContext context);

	Result VisitAliasClause([NotNull] SafeSqlParser.AliasClauseContext context);

	Result VisitComparisonOperator([NotNull] SafeSqlParser.ComparisonOperatorContext context);

	Result VisitValue([NotNull] SafeSqlParser.ValueContext context);
}
