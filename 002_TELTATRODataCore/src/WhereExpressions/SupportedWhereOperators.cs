/*
 * Operator tables read by the parser and the validators; both the comparison order and the logical
 * priorities decide how where text is split.
 */
namespace TELTATRO.Data.Core.WhereExpressions
{
    public static class SupportedWhereOperators
    {
        public static readonly (string operator_, byte priority)[] LogicalOperators = {("AND", 1), ("OR", 0)};

        public static readonly string[] ComparisonOperators = {">=","<=", "<>", "!=", "=", ">", "<"};
    }
}
