using System.Collections.Generic;
using TELTATRO.Data.Core.DataSource;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRO.Data.Core
{
    /// <summary>
    /// A wrapper interface around the mechanics of actually executing queries against a datasource.
    ///
    /// </summary>
    public interface IQueryRunner
    {
        /// <summary>
        /// Execute the specified query and return a single scalar value
        /// </summary>
        /// <param name="query">The actual query (typically a SQL-Query or stored procedure name and parameter names+values)</param>
        Task<T> GetScalar<T>(string query, CancellationToken cancellationToken);
        /// <summary>
        /// Overload that takes a structured specification in place of raw query text.
        /// </summary>
        Task<T> GetScalar<T>(ScalarQuerySpecification querySpecification, CancellationToken cancellationToken);

        /// <summary>
        /// Execute the specified query and return the results as a list of dictionaries, where each dictionary represents a record
        /// </summary>
        /// <param name="query">The actual query (typically a SQL-Query or stored procedure name and parameter names+values)</param>
        Task<IEnumerable<IDictionary<string, object>>> GetRecords(string query, CancellationToken cancellationToken);
        /// <summary>
        /// Returns one dictionary per record, as the text overload does, but builds the query from
        /// a specification.
        /// </summary>
        Task<IEnumerable<IDictionary<string, object>>> GetRecords(QuerySpecification querySpecification, CancellationToken cancellationToken);
    }
}
