/*
 * Base for comparisons on a named column, plus a variant that compares the column with a second
 * column rather than a constant. Validate throws ArgumentException on blanks or an unsupported
 * operator.
 */
namespace TELTATRO.Data.Core.QueryParameters;

public abstract class ColumnExpression : Expression
{
    protected ColumnExpression(string columnName, string @operator) : base(@operator)
    {
        ColumnName = columnName;
    }

    public string ColumnName { get; }
}

public class ColumnValueExpression<TColumn> : ColumnExpression
{
    public ColumnValueExpression(string columnName, string @operator, string columnNameToCompare) : base(columnName, @operator)
    {
        ColumnNameToCompare = columnNameToCompare;
    }

    public string ColumnNameToCompare { get; }

    public override void Validate()
    {
        if (string.IsNullOrWhiteSpace(ColumnName))
            throw new ArgumentException("ColumnName is empty");
        if (string.IsNullOrWhiteSpace(Operator))
            throw new ArgumentException("Operator is empty");
        if (string.IsNullOrWhiteSpace(ColumnNameToCompare))
            throw new ArgumentException("ColumnNameToCompare is empty");
        // The operator must equal an entry of ComparisonOperators exactly, so "=" and "<>" pass
        // while "==" is rejected.
        if (!SupportedOperators.ComparisonOperators.Contains(Operator))
            throw new ArgumentException($"Operator '{Operator}' is not supported");
    }
}
