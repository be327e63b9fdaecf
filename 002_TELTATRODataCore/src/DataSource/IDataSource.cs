
/*
 * Contract for a queryable data source. It covers record and scalar queries, column metadata for
 * tables and stored procedures, stored procedure execution, and batches of raw SQL statements.
 * Record results come back as string-keyed dictionaries, one per row, while scalar results come
 * back as a plain object.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRO.Data.Core.DataSource
{
    public interface IDataSource
    {
        Task<IEnumerable<IDictionary<string, object>>> GetData(QuerySpecification querySpecification, CancellationToken cancellationToken);

        Task<object> GetData(ScalarQuerySpecification querySpecification, CancellationToken cancellationToken);
        /// <summary>
        /// The cancellation token is optional for the metadata calls but required for the query and
        /// execution calls.
        /// </summary>
        Task<IEnumerable<ColumnInformation>> GetColumnDefinitions(string tableName, CancellationToken cancellationToken = default);
        Task<IEnumerable<ColumnInformation>> GetStoredProcedureColumnDefinitions(string storedProcedureName, CancellationToken cancellationToken = default);
        /// <summary>
        /// This overload adds a dictionary of parameter defaults alongside the procedure name.
        /// </summary>
        Task<IEnumerable<ColumnInformation>> GetStoredProcedureColumnDefinitionsWithParameterDefaults(string storedProcedureName, IDictionary<string, object> parameterDefaults, CancellationToken cancellationToken = default);

        Task<IEnumerable<IDictionary<string, object>>> ExecuteStoredProcedure(StoredProcedureQueryRequest storedProcedureQueryRequest, CancellationToken cancellationToken);

        /// <summary>
        /// The statements arrive as an array with a flag for wrapping them in a transaction, and
        /// the timeout defaults to 30 seconds.
        /// </summary>
        Task<int[]> ExecuteRawSQLNonQuery(string[] sqlStatements, bool useTransaction, CancellationToken cancellationToken, int commandTimeoutSeconds = 30);
    }
}
