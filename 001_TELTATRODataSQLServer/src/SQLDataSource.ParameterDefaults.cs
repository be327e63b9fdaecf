/*
 * Extends the partial SQL Server data source with a column lookup taking parameter defaults, which
 * throws NotSupportedException on every call.
 */
using TELTATRO.Data.Core.DataSource;


namespace TELTATRO.Data.SQLServer
{
    public partial class SQLDataSource : IDataSource
    {
        public Task<IEnumerable<ColumnInformation>> GetStoredProcedureColumnDefinitionsWithParameterDefaults(string storedProcedureName, IDictionary<string, object> parameterDefaults, 
            CancellationToken cancellationToken = new CancellationToken())
        {
            // The method isn't async, so this throws at the call itself, not when a returned task
            // is awaited.
            throw new NotSupportedException();
        }
    }


}
