/*
 * Describes which data-list items a query selects: an optional expression group, an optional
 * inclusive date range on one field, and every-Nth-record sampling with its ordering column.
 */
namespace TELTATRO.Data.Core.QueryParameters;

public class DataListItemsFilter
{
    private ExpressionGroup? _primaryExpressionGroup;

    public DataListItemsFilter()
    {
        // The defaults take every record, ordered by the _id column.
        GetEveryNthRecord = 1;
        GetEveryNthRecordOrderingColumnName = "_id";
    }

    public ExpressionGroup? ExpressionGroup
    {
        get
        {
            var list = new List<Expression>();
            // When a date field is set, each read builds a new group. For field "Created" the
            // result is AND(Created >= start, Created <= end, stored group), so the getter does
            // not return what the setter stored.
            if (!string.IsNullOrEmpty(DateFilterFieldName))
            {
                list.AddRange(new Expression[]
                {
                    new ConstantValueExpression<DateTime>(DateFilterFieldName, ">=", DateFilterStart),
                    new ConstantValueExpression<DateTime>(DateFilterFieldName, "<=", DateFilterEnd)
                });
            }
            else
                return _primaryExpressionGroup;

            if (_primaryExpressionGroup != null)
            {
                list.Add(_primaryExpressionGroup);
            }

            return new ExpressionGroup("AND") { Expressions = list.ToArray() };
        }
        set => _primaryExpressionGroup = value;
    }

    public DateTime DateFilterStart { get; set; }
    public DateTime DateFilterEnd { get; set; }
    public string? DateFilterFieldName { get; set; }
    public int GetEveryNthRecord { get; set; }
    public string GetEveryNthRecordOrderingColumnName { get; set; }

    public DataListItemsFilter SetDateFilter(string dateFieldName, DateTime dateStart, DateTime dateEnd)
    {
        DateFilterFieldName = dateFieldName;
        DateFilterStart = dateStart;
        DateFilterEnd = dateEnd;
        return this;
    }
}
