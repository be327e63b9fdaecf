/*
 * Names the data list a query reads and whether to lock it.
 */
namespace TELTATRO.Data.Core.FromExpressions;

public class FromExpression
{
    public string FromDataList { get; set; }
    public bool ShouldLockDataSource { get; set; } = false;
}
