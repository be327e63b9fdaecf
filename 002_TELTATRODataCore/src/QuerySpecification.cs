/*
 * Holds the parts of one query: selected columns, source data list, filter, paging, ordering,
 * grouping and per-column format strings. Apart from a validity check, it carries data only.
 */
using TELTATRO.Data.Core.FromExpressions;
using TELTATRO.Data.Core.OrderByClauses;
using TELTATRO.Data.Core.WhereExpressions;
using System.Collections.Generic;

namespace TELTATRO.Data.Core;

public class QuerySpecification
{
    public string[]                       SelectColumns       { get; set; }
    public FromExpression                 FromDataListExpression    { get; set; }
    public WhereExpression                WhereExpression     { get; set; }
    public int?                           OffsetRowCount      { get; set; }
    public int?                           MaxResultsCount     { get; set; }
    public OrderByClauseColumn[]          OrderByColumns      { get; set; }
    public string[]                       GroupByColumns      { get; set; }
    public IDictionary<string, string>    ColumnStringFormats { get; set; }

    /// <summary>
    /// Collections start empty rather than null, so callers can enumerate them without null checks
    /// unless they are later set to null.
    /// </summary>
    public QuerySpecification()
    {
        this.SelectColumns       = new string[]{};
        this.OrderByColumns      = new OrderByClauseColumn[]{};
        this.GroupByColumns      = new string[]{};
        this.ColumnStringFormats = new Dictionary<string, string>();
    }

    /// <summary>
    /// Validity needs a non-blank data list name and at least one select column. A FromDataList of
    /// only spaces, or no columns, gives false; every other part is optional.
    /// </summary>
    public virtual bool IsValid()
    {
        return !string.IsNullOrWhiteSpace( this.FromDataListExpression?.FromDataList ) && this.SelectColumns?.Length > 0;
    }
}
