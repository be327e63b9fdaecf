/*
 * One sort column for an order-by clause, ascending unless Direction is changed.
 */
namespace TELTATRO.Data.Core.OrderByClauses;

public sealed class OrderByClauseColumn
{
    public OrderByClauseColumn(string columnName)
    {
        ColumnName = columnName;
    }

    public string ColumnName { get; set; }
    public OrderByDirection Direction { get; set; } = OrderByDirection.Asc;
}
