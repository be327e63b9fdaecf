/*
 * Fixed lists of operator strings that the expression classes accept when validating.
 */
namespace TELTATRO.Data.Core.QueryParameters;

public static class SupportedOperators
{
    public static readonly string[] LogicalOperators = new[] { "AND", "OR" };

    public static readonly string[] ComparisonOperators = new[]
        { "=", ">", ">=", "<", "<=", "<>", "!=" };
}
