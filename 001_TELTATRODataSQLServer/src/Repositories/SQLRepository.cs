/*
 * Provides a generic SQL Server repository that maps entities to a table through Dapper and
 * Contrib-style extension methods, and can also return rows as column-name dictionaries. Each
 * public method opens its own SqlConnection from the stored connection string and disposes it
 * before returning. Nothing is shared between calls except the connection string, the logger and
 * Dapper's process-wide type-handler registry and settings, which the constructor and the query
 * methods write to. Upserts either match on _id or on the FriendlyID column. When an update or
 * insert reports failure, the code logs it through IErrorLogger and does not throw.
 */
using TELTATRO.Common;
using TELTATRO.Data.Core.DapperContrib;
using TELTATRO.Data.Core;
using TELTATRO.Data.Core.DapperContrib.TypeHandlers;
using TELTATRO.Data.Core.Repositories;
using TELTATRO.Common.Logging;
using Dapper;
using Microsoft.Data.SqlClient;
using NodaTime;
using System.Collections;
using System.Data;
using System.Reflection;

namespace TELTATRO.Data.SQLServer.Repositories;

/// <summary>
/// Serves both the full entity interface and the lighter dictionary-based interface from one class,
/// so a caller can pick typed entities or untyped rows over the same table.
/// </summary>
public class SQLRepository<TEntity, TIdentifier> : IEntityRepository<TEntity, TIdentifier>, IEntityRepositoryLite<TEntity, TIdentifier> where TEntity : PersistableEntityMinimal
{
    private string _connectionString;

    // Cache the FriendlyID property for the entity type (if present).
    private static readonly PropertyInfo FriendlyIDProperty = typeof(TEntity).GetProperty(
        "FriendlyID",
        BindingFlags.Public | BindingFlags.Instance);

    private readonly IErrorLogger _errorLogger;
    /// <summary>
    /// Registers Dapper type handlers in the static SqlMapper registry, checking HasTypeHandler
    /// first so that building many repositories does not register a handler twice. These
    /// registrations outlive this instance and affect every Dapper call in the process.
    /// </summary>
    public SQLRepository(
        string connectionString,
        IErrorLogger errorLogger,
        bool registerAllCommonSqlMappers)
    {
        // The DateTime handler is registered for every repository, regardless of
        // registerAllCommonSqlMappers.
        if ( ! SqlMapper.HasTypeHandler(typeof(DateTime)) )
        {
            SqlMapper.AddTypeHandler(new DapperDateTimeAsUTCTypeHandler());
        }

        _connectionString = connectionString;
        _errorLogger = errorLogger;
        // The LocalDate, ICollection, List<string> and string[] handlers are added only when the
        // caller asks for them. If another repository has already registered one, the existing
        // handler stays in place.
        if ( registerAllCommonSqlMappers )
        {
            if ( ! SqlMapper.HasTypeHandler(typeof(LocalDate)) )
            {
                SqlMapper.AddTypeHandler(new DapperLocalDateTypeHandler());
            }

            if ( ! SqlMapper.HasTypeHandler(typeof(ICollection)) )
            {
                SqlMapper.AddTypeHandler(typeof(ICollection), new JsonTypeHandler());
            }

            if ( ! SqlMapper.HasTypeHandler(typeof(List<string>)) )
            {
                SqlMapper.AddTypeHandler(new DapperFlexStringListTypeHandler());
            }

            if ( ! SqlMapper.HasTypeHandler(typeof(string[])) )
            {
                SqlMapper.AddTypeHandler(new DapperFlexStringArrayTypeHandler());
            }
        }
    }

    // ---- Helpers -------------------------------------------------------------

    public SqlConnection GetSqlConnection()
    {
        // Returns a new, unopened connection that the caller owns and must dispose. Methods that
        // run raw SqlCommands open it themselves.
        return new SqlConnection(_connectionString);
    }

    // ---- CRUD Methods -------------------------------------------------------------

    public virtual async Task Create(TEntity entity)
    {
        // Rejects an entity whose _id is still its default value. Unlike
        // UpsertMatchedOnFriendlyID, this method never generates an id.
        if ( entity._id == default )
        { throw new Exception("_id must be a valid GUID"); }

        await using SqlConnection? connection = GetSqlConnection();

        await connection.InsertAsync(entity);
    }

    /// <summary>
    /// Requires a caller-assigned _id, which UpdateAsync uses to find the row to change. Any result
    /// that UpdateAsync returns is ignored here.
    /// </summary>
    public virtual async Task Update(TEntity entity)
    {
        if ( entity._id == default )
        { throw new Exception("_id must be a valid GUID"); }

        await using SqlConnection? connection = GetSqlConnection();
        await connection.UpdateAsync(entity);
    }

    /// <summary>
    /// Upserts an entity using FriendlyID as the natural key.
    /// If a record with the same FriendlyID exists, it updates that record (ignores caller-provided _id).
    /// Otherwise, it inserts a new record (generates _id if default).
    /// </summary>
    public async Task UpsertMatchedOnFriendlyID(TEntity entity)
    {
        // Fails fast for entity types without the property, before any connection is opened.
        if ( FriendlyIDProperty == null )
        {
            throw new InvalidOperationException(
                $"Type '{typeof(TEntity).Name}' does not define a FriendlyID property. " +
                $"UpsertMatchedOnFriendlyID requires a FriendlyID column/property.");
        }

        object? friendlyIDObj = FriendlyIDProperty.GetValue(entity);

        // A FriendlyID of any non-string type becomes null here, so it is rejected by the blank
        // check below just like an empty or whitespace value.
        string? friendlyID = friendlyIDObj as string;

        if ( string.IsNullOrWhiteSpace(friendlyID) )
        {
            throw new ArgumentException("Entity FriendlyID must be a non-empty string.", nameof(entity));
        }

        await using SqlConnection? connection = GetSqlConnection();

        // The connection is opened explicitly because the raw SqlCommand needs an open connection.
        // The same open connection is then reused for the lookup and for the following update or
        // insert.
        await connection.OpenAsync();

        string tableName = SqlMapperExtensions.GetTableName(typeof(TEntity), connection);

        Guid existingID = Guid.Empty;

        await using ( SqlCommand? cmd = connection.CreateCommand() )
        {
            // Only the first match is used if several rows share the FriendlyID. The cast below
            // expects the _id column to come back as a Guid.
            cmd.CommandText = $"SELECT TOP (1) [_id] FROM [{tableName}] WHERE [FriendlyID] = @friendlyID;";
            SqlParameter? p = cmd.Parameters.Add(new SqlParameter("@friendlyID", SqlDbType.NVarChar, 256));
            p.Value = friendlyID;

            object? scalar = await cmd.ExecuteScalarAsync();

            // ExecuteScalarAsync yields null when no row matches and DBNull when the matched _id
            // is NULL. In both cases existingID stays Guid.Empty, and control falls through to the
            // insert path.
            if ( scalar != null && scalar is not DBNull )
            {
                existingID = (Guid)scalar;
            }
        }

        if ( existingID != Guid.Empty )
        {
            // The stored id replaces whatever the caller supplied. For example, if FriendlyID
            // "A-7" exists with _id G1 and the entity carries G2, the entity is changed to G1 and
            // row G1 is updated, and the caller sees G1 afterwards.
            entity._id = existingID;

            bool updated = await connection.UpdateAsync(entity);

            if ( ! updated )
            {
                _errorLogger.AddToErrorLog(
                    new Exception($"SQLRepository: UpsertMatchedOnFriendlyID(Update) returned false for '{typeof(TEntity).Name}' FriendlyID: '{friendlyID}' ID: '{entity._id}'"),
                    LogMetaData.None);
            }

            return;
        }

        // On the insert path, a caller-supplied non-default _id is kept. Only a default one is
        // replaced with a fresh Guid, which is also written back to the entity.
        if ( entity._id == default )
        {
            entity._id = Guid.NewGuid();
        }

        int idAdded = await connection.InsertAsync(entity);

        // A non-positive insert result is treated only as a possible failure. The row is looked up
        // again by FriendlyID before anything is logged.
        if ( idAdded <= 0 )
        {
            await using ( SqlCommand? verifyCmd = connection.CreateCommand() )
            {
                verifyCmd.CommandText = $"SELECT 1 FROM [{tableName}] WHERE [FriendlyID] = @friendlyID;";
                verifyCmd.Parameters.Add(new SqlParameter("@friendlyID", SqlDbType.NVarChar, 256) { Value = friendlyID });

                object? exists = await verifyCmd.ExecuteScalarAsync();

                // ExecuteScalarAsync returns null only when no row has this FriendlyID, so a found
                // row suppresses the log. Neither outcome throws to the caller.
                if ( exists == null )
                {
                    _errorLogger.AddToErrorLog(
                        new Exception($"SQLRepository: UpsertMatchedOnFriendlyID(Insert) failed for '{typeof(TEntity).Name}' FriendlyID: '{friendlyID}' ID: '{entity._id}'"),
                        LogMetaData.None);
                }
            }
        }
    }

    /// <summary>
    /// Save is just another name for Upsert, keyed on _id.
    /// </summary>
    public async Task Save(TEntity entity, bool isDebugMode = false) => await Upsert(entity, isDebugMode);

    /// <summary>
    /// Decides between update and insert by reading the row by _id first. The read and the write
    /// use the same connection but are not wrapped in a transaction.
    /// </summary>
    public virtual async Task Upsert(TEntity entity, bool isDebugMode = false)
    {
        if ( entity._id == default )
        { throw new Exception("_id must be a valid GUID"); }

        await using SqlConnection? connection = GetSqlConnection();
        TEntity? found = await connection.GetAsync<TEntity>(entity._id);

        if ( found != null )
        {
            // A false result from UpdateAsync is logged as an error and the method returns
            // normally.
            bool updated = await connection.UpdateAsync(entity);

            if ( ! updated )
            {
                _errorLogger.AddToErrorLog(new Exception($"SQLRepository: Upsert(Update) returned false for '{typeof(TEntity).Name}' ID: '{entity._id}'"), LogMetaData.None);
            }

            return;
        }
        else
        {
            // With isDebugMode set, each step is written to the system log rather than the error
            // log.
            if ( isDebugMode ) _errorLogger.AddToSystemLog($"(Debug) Upsert trying '{typeof(TEntity).Name}' insert for id '{entity._id}'..", LogMetaData.None);

            int idAdded = await connection.InsertAsync(entity);

            // As in UpsertMatchedOnFriendlyID, a non-positive insert result triggers a re-read by
            // _id. Only a missing row is reported as an error, and a present row counts as
            // success.
            if ( idAdded <= 0 )
            {
                found = await connection.GetAsync<TEntity>(entity._id);

                if ( found == null )
                {
                    _errorLogger.AddToErrorLog(new Exception($"SQLRepository: Upsert(Insert) returned false for '{typeof(TEntity).Name}' ID: '{entity._id}'"), LogMetaData.None);
                    return;
                }
                else if ( isDebugMode )
                {
                    _errorLogger.AddToSystemLog($"(Debug) Upsert SUCCESS: found '{typeof(TEntity).Name}' record after insert for id '{entity._id}'", LogMetaData.None);
                }
            }
            else if ( isDebugMode )
            {
                _errorLogger.AddToSystemLog($"(Debug) Upsert SUCCESS: added id '{idAdded}'", LogMetaData.None);
            }
        }
    }

    /// <summary>
    /// Finds the entity through GetByID, which uses its own separate connection, then deletes the
    /// loaded instance. If no row matches the id, nothing is deleted and no error is raised.
    /// </summary>
    public virtual async Task Delete(TIdentifier id)
    {
        await using SqlConnection? connection = GetSqlConnection();

        TEntity? found = await GetByID(id);

        if ( found != null )
        {
            // Passes no transaction, and passes 180 in the position the Contrib-style DeleteAsync
            // uses for the command timeout.
            await connection.DeleteAsync(found, null, 180);
        }
    }

    /// <summary>
    /// Hard-deletes every row whose column equals fieldValue. fieldName goes into the SQL text
    /// exactly as given, so it must be a valid column name, and only the value is sent as a
    /// parameter.
    /// </summary>
    public virtual async Task DeleteBy(string fieldName, object fieldValue)
    {
        await using SqlConnection? connection = GetSqlConnection();

        string tableName = SqlMapperExtensions.GetTableName(typeof(TEntity), null);
        // The table name is not bracketed here, unlike the GET queries.
        string hardDeleteQuery = $"DELETE FROM {tableName} where {fieldName}=@fieldValue";

        DynamicParameters? parameters = new DynamicParameters();
        parameters.Add("fieldValue", fieldValue);

        // The DELETE is run through QueryAsync. It yields no rows, so the result is discarded.
        await connection.QueryAsync<TEntity>(hardDeleteQuery, parameters);
    }

    /// <summary>
    /// Works like the single-field DeleteBy, except that both equalities must hold for a row to be
    /// removed.
    /// </summary>
    public async Task DeleteBy(string fieldName1, object fieldValue1, string fieldName2, object fieldValue2)
    {
        await using SqlConnection? connection = GetSqlConnection();

        string tableName = SqlMapperExtensions.GetTableName(typeof(TEntity), connection);
        string hardDeleteQuery = $"DELETE FROM {tableName} where {fieldName1}=@fieldValue1" +
                                 $" AND {fieldName2}=@fieldValue2";

        DynamicParameters? parameters = new DynamicParameters();
        parameters.Add("fieldValue1", fieldValue1);
        parameters.Add("fieldValue2", fieldValue2);

        await connection.QueryAsync<TEntity>(hardDeleteQuery, parameters);
    }

    public virtual async Task<IEnumerable<TEntity>> GetAll()
    {
        await using SqlConnection? connection = GetSqlConnection();

        // Loads the whole table into memory before the connection is disposed.
        return await connection.GetAllAsync<TEntity>();
    }

    public virtual async Task<TEntity> GetByID(TIdentifier id)
    {
        await using SqlConnection? connection = GetSqlConnection();

        return await connection.GetAsync<TEntity>(id);
    }

    /// <summary>
    /// Builds "select * from [table] WHERE …" with Dapper's SqlBuilder. The template resolves its
    /// SQL when RawSql is read, which is why the Where call after AddTemplate still appears in the
    /// query.
    /// </summary>
    public virtual async Task<IEnumerable<TEntity>> GetBy(string fieldName, object fieldValue, bool shouldTrimBeforeComparing = false)
    {
        await using SqlConnection? connection = GetSqlConnection();

        string tableName = SqlMapperExtensions.GetTableName(typeof(TEntity), null);

        SqlBuilder? builder = new SqlBuilder();
        SqlBuilder.Template selectTemplate = builder.AddTemplate(("select *" + $" from [{tableName}] " + "/**where**/"));

        // Sets Dapper's process-wide flag so that database nulls are assigned onto mapped
        // properties instead of leaving the properties' initial values.
        SqlMapper.Settings.ApplyNullValues = true;

        DynamicParameters? parameters = new DynamicParameters();

        // With trimming on, the string value is trimmed in C# and the column is trimmed in SQL.
        // For example, " A1 " then matches a stored "A1  ".
        if ( shouldTrimBeforeComparing && fieldValue is string fieldValueString )
        {
            parameters.Add(fieldName, fieldValueString?.Trim());
        }
        else
        {
            parameters.Add(fieldName, fieldValue);
        }

        string? compareEqualityExpression = shouldTrimBeforeComparing ? $"TRIM({fieldName}) = @{fieldName}" : $"{fieldName} = @{fieldName}";

        // A null fieldValue produces "fieldName IS NULL", because "= NULL" would never match. The
        // parameter is still added in this case but goes unused.
        builder.Where(fieldValue != null ? compareEqualityExpression : $"{fieldName} IS NULL");

        return await connection.QueryAsync<TEntity>(selectTemplate.RawSql, parameters);
    }

    /// <summary>
    /// Gives each pair its own parameter name (val0, val1, …) so that equal column names or
    /// repeated values cannot collide. Each clause carries its own DynamicParameters, which the
    /// template gathers later.
    /// </summary>
    private void AddSqlBuilderWhereClauseByFieldNamesAndValues(SqlBuilder builder, Tuple<string, object>[] fieldNamesAndValues, string comparisonOperator)
    {
        for (int idx = 0; idx < fieldNamesAndValues.Length; ++idx)
        {
            (string? fieldName, object? fieldValue) = fieldNamesAndValues[idx];

            DynamicParameters? parameters = new DynamicParameters();
            parameters.Add($"val{idx}", fieldValue);

            // Only the exact, case-sensitive string "AND" joins clauses with AND; any other value
            // uses OrWhere. For example, [("Status","Open"),("Owner",null)] with "AND" yields
            // "Status = @val0 AND Owner IS NULL".
            if ( comparisonOperator == "AND" )
                builder.Where(fieldValue != null ? $"{fieldName} = @val{idx}" : $"{fieldName} IS NULL", parameters);
            else
            {
                builder.OrWhere(fieldValue != null ? $"{fieldName} = @val{idx}" : $"{fieldName} IS NULL", parameters);
            }
        }
    }

    /// <summary>
    /// Unlike the single-field GetBy, the parameters come from builderTemplate.Parameters, because
    /// each clause registered its own parameters with the builder.
    /// </summary>
    public async Task<IEnumerable<TEntity>> GetBy(Tuple<string, object>[] fieldNamesAndValues, string comparisonOperator = "AND")
    {
        await using SqlConnection? connection = GetSqlConnection();

        string tableName = SqlMapperExtensions.GetTableName(typeof(TEntity), null);

        SqlBuilder? builder = new SqlBuilder();

        SqlMapper.Settings.ApplyNullValues = true;
        AddSqlBuilderWhereClauseByFieldNamesAndValues(builder, fieldNamesAndValues, comparisonOperator);

        SqlBuilder.Template builderTemplate = builder.AddTemplate(("select *" + $" from [{tableName}] " + "/**where**/"));
        return await connection.QueryAsync<TEntity>(builderTemplate.RawSql, builderTemplate.Parameters);
    }

    /// <summary>
    /// Both date bounds are inclusive and are added with Where. SqlBuilder groups any OrWhere
    /// clauses in parentheses and ANDs that group with the date range, so with "OR" the result
    /// looks like "(a OR b) AND date range".
    /// </summary>
    public async Task<IEnumerable<TEntity>> GetBy(Tuple<string, object>[] fieldNamesAndValues, DateTime filterFromDateUTC, DateTime filterToDateUTC, string dateFilterFieldName,
                                                  string comparisonOperator = "AND")
    {
        await using SqlConnection? connection = GetSqlConnection();

        string tableName = SqlMapperExtensions.GetTableName(typeof(TEntity), null);

        SqlBuilder? builder = new SqlBuilder();

        SqlMapper.Settings.ApplyNullValues = true;
        AddSqlBuilderWhereClauseByFieldNamesAndValues(builder, fieldNamesAndValues, comparisonOperator);

        DynamicParameters? dp1 = new DynamicParameters();
        // Dapper strips the leading "@" from the parameter name, so "@from" binds to the @from
        // placeholder in the clause.
        dp1.Add("@from", filterFromDateUTC);
        builder.Where(dateFilterFieldName + " >= @from", dp1);
        DynamicParameters? dp2 = new DynamicParameters();
        dp2.Add("@to", filterToDateUTC);
        builder.Where(dateFilterFieldName + " <= @to", dp2);

        SqlBuilder.Template builderTemplate = builder.AddTemplate(("select *" + $" from [{tableName}] " + "/**where**/"));
        return await connection.QueryAsync<TEntity>(builderTemplate.RawSql, builderTemplate.Parameters);
    }

    /// <summary>
    /// Filters on the date column alone, inclusive at both ends.
    /// </summary>
    public async Task<IEnumerable<TEntity>> GetBy(DateTime filterFromDateUTC, DateTime filterToDateUTC, string dateFilterFieldName)
    {
        if ( string.IsNullOrEmpty(dateFilterFieldName) ) throw new ArgumentNullException(nameof(dateFilterFieldName));
        // Throws only when both bounds are default. If one bound is default, it is still sent as a
        // real value, for example DateTime.MinValue as the lower limit.
        if ( filterFromDateUTC == default && filterToDateUTC == default ) throw new ArgumentException("Date values should have non-default values");

        await using SqlConnection? connection = GetSqlConnection();

        string tableName = SqlMapperExtensions.GetTableName(typeof(TEntity), null);

        SqlBuilder? builder = new SqlBuilder();

        DynamicParameters? dp1 = new DynamicParameters();
        dp1.Add("@from", filterFromDateUTC);
        builder.Where(dateFilterFieldName + " >= @from", dp1);
        DynamicParameters? dp2 = new DynamicParameters();
        dp2.Add("@to", filterToDateUTC);
        builder.Where(dateFilterFieldName + " <= @to", dp2);

        SqlBuilder.Template builderTemplate = builder.AddTemplate(("select *" + $" from [{tableName}] " + "/**where**/"));
        return await connection.QueryAsync<TEntity>(builderTemplate.RawSql, builderTemplate.Parameters);
    }

    /// <summary>
    /// Gets the first matching entity by its FriendlyID.
    /// </summary>
    public async Task<TEntity> GetByFriendlyID(string friendlyID, bool shouldTrimBeforeComparing = true)
    {
        IEnumerable<TEntity> results = await GetBy("FriendlyID", friendlyID, shouldTrimBeforeComparing);

        return results.FirstOrDefault();
    }

    // ---- IEntityRepositoryLite Set Methods -------------------------------------------------------------

    public async Task<IEnumerable<IDictionary<string, object>>> GetAllAsDictionary()
    {
        await using SqlConnection? connection = GetSqlConnection();

        string tableName = SqlMapperExtensions.GetTableName(typeof(TEntity), connection);
        string? sql = $"SELECT * FROM [{tableName}]";

        await connection.OpenAsync();

        await using ( SqlCommand? cmd = connection.CreateCommand() )
        {
            cmd.CommandText = sql;
            // With SequentialAccess, columns must be read in ascending order and only once. The
            // inner loop satisfies this by calling IsDBNull and then GetValue for each index from
            // 0 upward.
            await using ( SqlDataReader? reader = await cmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess) )
            {
                List<Dictionary<string, object>>? result = new List<Dictionary<string, object>>();

                while (await reader.ReadAsync())
                {
                    Dictionary<string, object>? row = new Dictionary<string, object>();

                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string name = reader.GetName(i);
                        object? value = reader.IsDBNull(i) ? null : reader.GetValue(i); // <-- converts DBNull.Value to actual null
                        // If the query returns two columns with the same name, the later column's
                        // value overwrites the earlier one in the row dictionary.
                        row[name] = value;
                    }

                    result.Add(row);
                }

                return result;
            }
        }
    }

    /// <summary>
    /// Builds the dictionary query with the column bracketed and bound through a parameter named
    /// after the column. The DBNull-to-null row conversion matches GetAllAsDictionary.
    /// </summary>
    public async Task<IEnumerable<IDictionary<string, object>>> GetByAsDictionary(string fieldName, object fieldValue, bool shouldTrimBeforeComparing = false)
    {
        await using SqlConnection? connection = GetSqlConnection();

        string tableName = SqlMapperExtensions.GetTableName(typeof(TEntity), connection);

        string? sql;

        if ( fieldValue == null )
        {
            sql = $"SELECT * FROM [{tableName}] WHERE [{fieldName}] IS NULL";
        }
        else
        {
            // Only the column side is trimmed here (LTRIM/RTRIM); fieldValue is sent exactly as
            // given.
            sql = shouldTrimBeforeComparing ?
                $"SELECT * FROM [{tableName}] WHERE LTRIM(RTRIM([{fieldName}])) = @{fieldName}" :
                $"SELECT * FROM [{tableName}] WHERE [{fieldName}] = @{fieldName}";
        }

        await connection.OpenAsync();

        await using ( SqlCommand? cmd = connection.CreateCommand() )
        {
            cmd.CommandText = sql;

            if ( fieldValue != null )
            {
                // No parameter is needed for the IS NULL query. AddWithValue infers the SQL type
                // from the runtime type of fieldValue.
                cmd.Parameters.AddWithValue($"@{fieldName}", fieldValue);
            }

            await using ( SqlDataReader? reader = await cmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess) )
            {
                List<Dictionary<string, object>>? result = new List<Dictionary<string, object>>();

                while (await reader.ReadAsync())
                {
                    Dictionary<string, object>? row = new Dictionary<string, object>();

                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string name = reader.GetName(i);
                        object? value = reader.IsDBNull(i) ? null : reader.GetValue(i); // <-- converts DBNull.Value to actual null
                        row[name] = value;
                    }

                    result.Add(row);
                }

                return result;
            }
        }
    }

    /// <summary>
    /// Gets the first matching entity as a dictionary by its FriendlyID.
    /// </summary>
    public async Task<Dictionary<string, object>> GetByFriendlyIDAsDictionary(string friendlyID, bool shouldTrimBeforeComparing = true)
    {
        IEnumerable<IDictionary<string, object>> results = await GetByAsDictionary("FriendlyID", friendlyID, shouldTrimBeforeComparing);

        return results.FirstOrDefault() as Dictionary<string, object>;
    }
}
