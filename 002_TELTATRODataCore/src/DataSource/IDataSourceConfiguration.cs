/*
 * Read-only settings for a data source: a connection string, plus an assembly and a full type
 * name.
 */
using System.Data;
using System.Data.SqlTypes;
using TELTATRO.Data.Core;
using Dapper;
using Newtonsoft.Json;


namespace TELTATRO.Data.Core.DataSource
{
    public interface IDataSourceConfiguration
    {
        string ConnectionString { get; }
        string Assembly { get; }
        string FullType { get; }
    }
}
