/*
 * Compares a named column with a fixed value of type TColumn. ToFilter wraps one comparison into a
 * filter, and EqualExpression builds the equality case.
 */
namespace TELTATRO.Data.Core.QueryParameters;

public class ConstantValueExpression<TColumn> : ColumnExpression
{
    public ConstantValueExpression(string columnName, string @operator, TColumn valueToCompare) : base(columnName, @operator)
    {
        ValueToCompare = valueToCompare;
    }

    public TColumn ValueToCompare { get; }

    public override void Validate()
    {
        if (string.IsNullOrWhiteSpace(ColumnName))
            throw new ArgumentException("ColumnName is empty");
        if (string.IsNullOrWhiteSpace(Operator))
            throw new ArgumentException("Operator is empty");
        // For a non-nullable value type this check never fails, so 0 or DateTime.MinValue passes.
        if (ValueToCompare == null)
            throw new ArgumentException("ValueToCompare is null");
        if (!SupportedOperators.ComparisonOperators.Contains(Operator))
            throw new ArgumentException($"Operator '{Operator}' is not supported");
    }

    public DataListItemsFilter ToFilter(string @operator = "AND")
    {
        // The logical operator is not checked here; ExpressionGroup.Validate is what rejects
        // anything but AND or OR.
        return new DataListItemsFilter
            { ExpressionGroup = new ExpressionGroup(@operator) { Expressions = new Expression[] { this } } };
    }
}

public static class ConstantValueExpression
{
    public static ConstantValueExpression<TColumn> EqualExpression<TColumn>(
        string columnName,
        TColumn valueToCompare
    )
    {
        // EqualExpression("Status", 3) gives column Status, operator "=", value 3.
        return new ConstantValueExpression<TColumn>(columnName, "=", valueToCompare);
    }
}
