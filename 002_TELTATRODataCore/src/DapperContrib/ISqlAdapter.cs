/*
 * Defines what a SQL dialect adapter must provide. It inserts an entity from a prebuilt table
 * name, column list and parameter list, either synchronously or asynchronously, and appends column
 * names to a StringBuilder in its own form. ConnectionType names two connection kinds.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Data;
using System.Text;
using System.Threading.Tasks;

namespace TELTATRO.Data.Core.DapperContrib
{
    public enum ConnectionType
    {
        /// <summary>
        /// Explicit values start at 1, so the default 0 matches neither member.
        /// </summary>
        MySqlConnection = 1,
        SqlConnection = 2
    }

    public interface ISqlAdapter
    {
        Task<int> InsertAsync(IDbConnection connection, IDbTransaction transaction, int? commandTimeout, string tableName, string columnList, string parameterList, IEnumerable<PropertyInfo> keyProperties, object entityToInsert);
        int Insert(IDbConnection connection, IDbTransaction transaction, int? commandTimeout, string tableName, string columnList, string parameterList, IEnumerable<PropertyInfo> keyProperties, object entityToInsert);
        void AppendColumnName(StringBuilder sb, string columnName);
        void AppendColumnNameEqualsValue(StringBuilder sb, string columnName);
    }
}
