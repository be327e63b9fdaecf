using System.Collections.Generic;
using System.Threading;

namespace TELTATRO.Data.Core.DataSource
{
    /// <summary>
    /// A data source that hands a stored procedure's rows back one at a time as they are read.
    /// </summary>
    public interface IStoredProcedureStreamSource
    {
        IAsyncEnumerable<IDictionary<string, object>> ExecuteStoredProcedureStream(StoredProcedureQueryRequest request, CancellationToken cancellationToken);
    }
}
