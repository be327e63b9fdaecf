/*
 * Pairs a filter with group-by fields and an aggregate operation for aggregate queries.
 */
namespace TELTATRO.Data.Core.QueryParameters;

public class DataListAggregateQuerySpecification
{
    public DataListItemsFilter DataListItemsFilter { get; set; }

    public string[] GroupByFields { get; set; }
    public AggregateOperation AggregateOperation { get; set; }
}
