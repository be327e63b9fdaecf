/*
 * Aggregate kinds; Sum is 0, so it is the default value.
 */
namespace TELTATRO.Data.Core.QueryParameters
{
    public enum AggregateOperation
    {
        Sum,
        Average
    }
}
