using System.Reflection;
using Dapper;
using System.Collections.Generic;
using MySqlConnector;
using TELTATRO.Data.Core;
using System.Data;
using TELTATRO.Data.Core.DapperContrib;
using TELTATRO.Data.Core.DapperContrib.TypeHandlers;
using TELTATRO.Data.Core.Repositories;
using TELTATRO.Common.Logging;
using NodaTime;
using System.Threading.Tasks;
using System.Data.Common;
using System;
using System.Linq;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Reflection.Metadata;
using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace TELTATRO.Data.MySQL.Repositories
{
    /// <summary>
    /// A Dapper.Contrib-based repository for one entity type. The table name comes from
    /// SqlMapperExtensions.GetTableName, and the key column is `_id`.
    /// </summary>
    public class MySQLRepository<TEntity, TIdentifier> : IEntityRepository<TEntity, TIdentifier>, IEntityRepositoryLite<TEntity, TIdentifier> where TEntity : PersistableEntityMinimal
    {
        private readonly string _connectionString;
        private readonly IErrorLogger _errorLogger;

        // Cache the FriendlyID PropertyInfo once per closed generic type (reflection is slow)
        private static readonly PropertyInfo FriendlyIDProperty;

        static MySQLRepository()
        {
            // This is null when TEntity has no public instance FriendlyID. The check happens in
            // UpsertMatchedOnFriendlyID rather than here. Throwing from a static constructor would
            // make every member of this closed generic type unusable.
            FriendlyIDProperty = typeof(TEntity).GetProperty("FriendlyID", BindingFlags.Public | BindingFlags.Instance);

            // The static constructor runs once per closed generic type, but Dapper's handler
            // registry is process-wide. Each new TEntity registers these handlers again.
            Dapper.SqlMapper.AddTypeHandler(new DapperGuidTypeHandler());
            // The built-in type map is removed so that Guid values go through the registered
            // handler rather than Dapper's default mapping.
            Dapper.SqlMapper.RemoveTypeMap(typeof(Guid));
            Dapper.SqlMapper.RemoveTypeMap(typeof(Guid?));

            Dapper.SqlMapper.AddTypeHandler(new DapperLocalDateTypeHandler());
            // Same as for Guid: LocalDate values go through DapperLocalDateTypeHandler.
            Dapper.SqlMapper.RemoveTypeMap(typeof(NodaTime.LocalDate));
            Dapper.SqlMapper.RemoveTypeMap(typeof(NodaTime.LocalDate?));
        }
        /// <summary>
        /// The type handlers registered here are process-wide, so constructing any instance changes
        /// mapping for every Dapper caller.
        /// </summary>
        public MySQLRepository(string connectionString, IErrorLogger errorLogger, bool registerAllCommonSqlMappers)
        {
            // Every construction adds the UTC DateTime handler unless one is already registered.
            // It therefore affects all Dapper use in the process, not just this repository.
            if (!SqlMapper.HasTypeHandler(typeof(DateTime)))
            {
                Dapper.SqlMapper.AddTypeHandler(new DapperDateTimeAsUTCTypeHandler());
            }
            _connectionString = connectionString;
            _errorLogger = errorLogger;

            if (registerAllCommonSqlMappers)
            {
                // When the flag is true, this replaces any DateTime handler unconditionally,
                // including one registered elsewhere. The other types below are only added when
                // absent.
                SqlMapper.AddTypeHandler(typeof(DateTime), new DapperDateTimeAsUTCTypeHandler());

                if (!SqlMapper.HasTypeHandler(typeof(Guid)))
                {
                    SqlMapper.AddTypeHandler(typeof(Guid), new DapperGuidTypeHandler());
                }

                if (!SqlMapper.HasTypeHandler(typeof(LocalDate)))
                {
                    SqlMapper.AddTypeHandler(typeof(LocalDate), new DapperLocalDateTypeHandler());
                }

                // Register JsonTypeHandler for all collections if not already registered.
                if (!SqlMapper.HasTypeHandler(typeof(System.Collections.ICollection)))
                {
                    SqlMapper.AddTypeHandler(typeof(System.Collections.ICollection), new JsonTypeHandler());
                }

                if (!SqlMapper.HasTypeHandler(typeof(List<string>)))
                {
                    SqlMapper.AddTypeHandler(typeof(List<string>), new DapperFlexStringListTypeHandler());
                }

                if (!SqlMapper.HasTypeHandler(typeof(string[])))
                {
                    SqlMapper.AddTypeHandler(typeof(string[]), new DapperFlexStringArrayTypeHandler());
                }
            }
        }

        /// <summary>
        /// A new connection is built on each call with OldGuids and UTC reads forced on top of the
        /// supplied connection string. Callers own and dispose it.
        /// </summary>
        public MySqlConnection GetMySqlConnection()
        {
            MySqlConnectionStringBuilder connectionStringBuilder = new MySqlConnectionStringBuilder(_connectionString);

            // These two lines specify that we want to *read* DateTime objects as UTC
            // (the MySqlConnector default is to try figure this out automatically, which isn't 
            // always correct unless all their rules are followed).
            // NOTE: Although .NET DateTime has .Kind (See https://msdn.microsoft.com/en-us/library/system.datetimekind(v=vs.110).aspx)
            // the OldGuids and DateTimeKind directives below are MySQL-specific. Although .NET has lots of other mappings for UUID/GUID
            // to other database systems, MySQL overloads some of the usual descriptors, so apparently we need to do this for MySQL.
            connectionStringBuilder.OldGuids = true;
            // Read DateTimes come back with Kind Utc. The date filters below also treat their
            // inputs as UTC, so both sides agree.
            connectionStringBuilder.DateTimeKind = MySqlConnector.MySqlDateTimeKind.Utc;
            return new MySqlConnection(connectionStringBuilder.ToString());
        }

        /// <summary>
        /// Inserts as is. The caller must supply the `_id`, because nothing here generates one.
        /// </summary>
        public virtual async Task Create(TEntity entity)
        {
            if (entity._id == default(Guid)) throw new Exception("_id must be a valid GUID");

            await using (var connection = GetMySqlConnection())
            {
                await connection.InsertAsync(entity);
            }
        }

        /// <summary>
        /// Rows are matched by `_id`, so an empty id is rejected before connecting.
        /// </summary>
        public virtual async Task Update(TEntity entity)
        {
            if (entity._id == default(Guid)) throw new Exception("_id must be a valid GUID");

            await using (var connection = GetMySqlConnection())
            {
                await connection.UpdateAsync(entity);
            }
        }


        /// <summary>
        /// FriendlyID-driven upsert. Does NOT rely on _id to decide insert vs update.
        /// If an existing row is found with the same FriendlyID, the existing _id is used and the row is updated.
        /// If no row exists for FriendlyID, a new row is inserted; if entity._id is empty, a new GUID is generated.
        /// Logs failed inserts and updates.
        /// </summary>
        public async Task UpsertMatchedOnFriendlyID(TEntity entity)
        {
            // 1) Ensure the entity type has FriendlyID and we can read it.
            if (FriendlyIDProperty == null)
                throw new InvalidOperationException(
                    $"Type '{typeof(TEntity).Name}' does not define a FriendlyID property. " +
                    $"UpsertMatchedOnFriendlyID requires a FriendlyID column/property.");

            // 2) Read FriendlyID from the entity
            var friendlyIdObj = FriendlyIDProperty.GetValue(entity);
            // The `as string` cast yields null for a non-string FriendlyID, which the next check
            // then rejects.
            var friendlyID = friendlyIdObj as string;

            if (string.IsNullOrWhiteSpace(friendlyID))
                throw new ArgumentException("Entity FriendlyID must be a non-empty string.", nameof(entity));

            await using (var connection = GetMySqlConnection())
            {
                // Dapper.Contrib may delay open; open explicitly so ExecuteScalar is reliable.
                await connection.OpenAsync();

                // 3) Resolve Dapper.Contrib table name for TEntity (handles [Table] overrides + plural conventions)
                //    Example returned value: "TenantLocations" or "TenantLocation"
                var tableName = SqlMapperExtensions.GetTableName(typeof(TEntity), connection);

                // 4) Lookup existing row id by FriendlyID.
                // NOTE: Using SELECT _id (PK) keeps behavior deterministic.
                // If FriendlyID is unique in DB, LIMIT 1 avoids any accidental multi-row weirdness.
                // MySQL does not support "OUTPUT INSERTED". We use LIMIT 1 here.
                var existingId = Guid.Empty;

                await using (var cmd = connection.CreateCommand())
                {
                    // The FriendlyID value is a VarChar parameter. The table name comes from
                    // Dapper.Contrib and is placed into the text as is.
                    cmd.CommandText = $"SELECT `_id` FROM {tableName} WHERE `FriendlyID` = @friendlyID LIMIT 1;";

                    var p = cmd.Parameters.Add("@friendlyID", MySqlDbType.VarChar);
                    p.Value = friendlyID;

                    var scalar = await cmd.ExecuteScalarAsync();
                    // A null scalar means no row matched. DBNull means a row matched with a NULL
                    // `_id`. Both leave existingId empty, so the method goes on to insert.
                    if (scalar != null && scalar != DBNull.Value)
                    {
                        // DapperGuidTypeHandler writes `_id` as 36-character text, and with
                        // OldGuids set in GetMySqlConnection MySqlConnector hands CHAR(36) back as
                        // a string, so text is parsed; a BINARY(16) column still comes back as Guid.
                        existingId = scalar is Guid guid ? guid : Guid.Parse(Convert.ToString(scalar));
                    }
                }

                // 5) If found, update that row (overwrite _id with the existing DB id)
                if (existingId != Guid.Empty)
                {
                    // Ensure entity has the same _id as the DB row, so Dapper.Contrib.Update() targets the correct record.
                    entity._id = existingId;

                    var updated = await connection.UpdateAsync(entity);

                    if (!updated)
                    {
                        _errorLogger.AddToErrorLog(
                            new Exception($"MySQLRepository: UpsertMatchedOnFriendlyID(Update) returned false for '{typeof(TEntity).Name}' FriendlyID: '{friendlyID}' ID: '{entity._id}'"),
                            LogMetaData.None);
                    }

                    // The update path ends here even when UpdateAsync returned false. Nothing is
                    // inserted as a fallback.
                    return;
                }

                // 6) If not found, insert. If entity._id isn't set, generate one.
                //    (Insert() will insert itself as-is; Dapper.Contrib will NOT generate IDs automatically.)
                if (entity._id == default(Guid))
                {
                    // The generated id is also left on the caller's entity, so the caller can read
                    // the new key after the insert.
                    entity._id = System.Guid.NewGuid();
                }

                var idAdded = await connection.InsertAsync(entity);

                // InsertAsync returns an int key. With a Guid key no numeric id comes back, so 0
                // does not prove failure. The row is checked again by FriendlyID before anything
                // is logged.
                if (idAdded <= 0)
                {
                    // One more defensive verification (some providers return 0 depending on settings)
                    await using (var verifyCmd = connection.CreateCommand())
                    {
                        verifyCmd.CommandText = $"SELECT 1 FROM {tableName} WHERE `FriendlyID` = @friendlyID LIMIT 1;";
                        verifyCmd.Parameters.Add("@friendlyID", MySqlDbType.VarChar).Value = friendlyID;

                        var exists = await verifyCmd.ExecuteScalarAsync();
                        // Only a missing row is logged. Failures here never throw, so callers
                        // cannot tell an insert failure from a success.
                        if (exists == null)
                        {
                            _errorLogger.AddToErrorLog(
                                new Exception($"MySQLRepository: UpsertMatchedOnFriendlyID(Insert) failed for '{typeof(TEntity).Name}' FriendlyID: '{friendlyID}' ID: '{entity._id}'"),
                                LogMetaData.None);
                        }
                    }

                    // A positive idAdded skips this block and also ends the method, so both insert
                    // outcomes return here.
                    return;
                }
            }
        }

        /// <summary>
        /// Same as Upsert. It requires a non-empty `_id`.
        /// </summary>
        public async Task Save(TEntity entity, bool isDebugMode = false)
        {
            await Upsert(entity, isDebugMode);
        }

        public virtual async Task Upsert(TEntity entity, bool isDebugMode = false)
        {
            // Unlike UpsertMatchedOnFriendlyID, this needs the caller to have set `_id`. The key
            // decides insert versus update.
            if (entity._id == default(Guid)) throw new Exception("_id must be a valid GUID");

            await using (var connection = GetMySqlConnection())
            {
                // All this could be avoided if MySQL had a multi-server OUTPUT Inserted.* like SQL Server, which unfortunately
                // they don't. Final update: do this all the time so we can ensure that the GUID is the same as the id we're getting back
                var found = await connection.GetAsync<TEntity>(entity._id);

                if (found != null)
                {
                    var updated = await connection.UpdateAsync(entity);

                    if (!updated)
                    {
                         _errorLogger.AddToErrorLog(
                          new Exception($"MySQLRepository: Upsert(Update) returned false for '{typeof(TEntity).Name}' ID: '{entity._id}'"),
                          LogMetaData.None);
                    }

                    return;
                }

                if (isDebugMode) _errorLogger.AddToSystemLog($"(Debug) Upsert trying '{typeof(TEntity).Name}' insert for id '{entity._id}'..");

                var idAdded = await connection.InsertAsync(entity);

                // The insert may report "0" although the record was actually inserted with the given GUID,
                // so we check afterwards whether the ID we already specified is actually there
                if (idAdded <= 0)
                {
                    found = await connection.GetAsync<TEntity>(entity._id);

                    if (found == null)
                    {
                        _errorLogger.AddToErrorLog(
                            new Exception($"MySQLRepository: Upsert(Insert) returned false for '{typeof(TEntity).Name}' ID: '{entity._id}'"),
                            LogMetaData.None);
                    }
                    else if (isDebugMode)
                    {
                        _errorLogger.AddToSystemLog($"(Debug) Upsert SUCCESS: found '{typeof(TEntity).Name}' record after insert for id '{entity._id}'");
                    }
                    return;
                }
                else if (isDebugMode)
                {
                    _errorLogger.AddToSystemLog($"(Debug) Upsert SUCCESS: added id '{idAdded}'");
                } 
            }
        }

        /// <summary>
        /// Backticks let column names that are reserved words or contain spaces be used in MySQL.
        /// </summary>
        private static string QuoteColumnName(string columnName) => $"`{columnName}`";

        public virtual async Task Delete(TIdentifier id)
        {
            await using (var connection = GetMySqlConnection())
            {
                var tableName = SqlMapperExtensions.GetTableName(typeof(TEntity), connection);
                var hardDeleteQuery = $"DELETE FROM {tableName} where {QuoteColumnName("_id")}=@id";
                // The id is sent as it is, as GetByID sends it, and a null id becomes a null
                // parameter. QueryAsync runs the DELETE, and the empty result is discarded.
                await connection.QueryAsync<TEntity>(hardDeleteQuery, new { id });
            }
        }

        public virtual async Task DeleteBy(string fieldName, object fieldValue)
        {
            await using (var connection = GetMySqlConnection())
            {
                var tableName = SqlMapperExtensions.GetTableName(typeof(TEntity), connection);
                var hardDeleteQuery = $"DELETE FROM {tableName} where {QuoteColumnName(fieldName)}=@fieldValue";
                var parameters = new DynamicParameters();
                // Non-numeric values, including Guid, DateTime and bool, are sent as their
                // ToString text. A null value becomes an empty string, so it matches `''` and not
                // NULL rows.
                parameters.Add("fieldValue", IsNumericValue(fieldValue) ? fieldValue : $"{fieldValue}");

                await connection.QueryAsync<TEntity>(hardDeleteQuery, parameters);
            }
        }

        public async Task DeleteBy(string fieldName1, object fieldValue1, string fieldName2, object fieldValue2)
        {
            await using (var connection = GetMySqlConnection())
            {
                var tableName = SqlMapperExtensions.GetTableName(typeof(TEntity), connection);
                var hardDeleteQuery = $"DELETE FROM {tableName} where {QuoteColumnName(fieldName1)}=@fieldValue1" + 
                                      $" AND {QuoteColumnName(fieldName2)}=@fieldValue2";
                var parameters = new DynamicParameters();
                // IsNumericOrDecimal accepts exactly the same types as IsNumericValue. Both
                // conditions are ANDed.
                parameters.Add("fieldValue1", IsNumericOrDecimal(fieldValue1) ? fieldValue1 : $"{fieldValue1}");
                parameters.Add("fieldValue2", IsNumericOrDecimal(fieldValue2) ? fieldValue2 : $"{fieldValue2}");

                await connection.QueryAsync<TEntity>(hardDeleteQuery, parameters);
            }
        }

        /// <summary>
        /// All rows of the table are loaded into memory at once.
        /// </summary>
        public virtual async Task<IEnumerable<TEntity>> GetAll()
        {
            await using (var connection = GetMySqlConnection())
            {
                return await SqlMapperExtensions.GetAllAsync<TEntity>(connection);
            }
        }

        /// <summary>
        /// Dapper.Contrib looks up by the key property and returns null when no row matches.
        /// </summary>
        public virtual async Task<TEntity> GetByID(TIdentifier id)
        {
            await using (var connection = GetMySqlConnection())
            {
                return await SqlMapperExtensions.GetAsync<TEntity>(connection, id);
            }
        }

        public virtual async Task<IEnumerable<TEntity>> GetBy(string fieldName, Object fieldValue, bool shouldTrimBeforeComparing = false)
        {
            await using (var connection = GetMySqlConnection())
            {
                var builder = new SqlBuilder();
                var tableName = SqlMapperExtensions.GetTableName(typeof(TEntity), connection);
                var selectTemplate = builder.AddTemplate("select * from " + tableName + " /**where**/");

                // This Dapper setting is global and is set on every call, so it affects all Dapper
                // queries in the process afterwards.
                SqlMapper.Settings.ApplyNullValues = true;
                var parameters = new DynamicParameters();
                string fieldValueString;

                // Parameterize the value regardless of trim, so SQL injection and odd characters are handled safely.
                var quotedFieldName = QuoteColumnName(fieldName);

                if (shouldTrimBeforeComparing && fieldValue is string)
                {
                    // Special case - we include this for any new queries that want to be agnostic about whitespace in 
                    // returned fields, e.g. testing whether an email address exists matching some possibly trailing CRLF
                    fieldValueString = fieldValue as string;
                    // Only the value is trimmed here. The column is trimmed in SQL by the
                    // expression below whenever the flag is set. With the flag set and a
                    // non-string value, the column is trimmed but the value is passed unchanged.
                    parameters.Add(fieldName, fieldValueString?.Trim());
                }
                else
                {
                    // The parameter is named after the field, so fieldName must also be a valid
                    // parameter name. For example, "FriendlyID" gives @FriendlyID.
                    parameters.Add(fieldName, fieldValue);
                }

                var compareEqualityExpression = shouldTrimBeforeComparing
                    ? "TRIM(" + quotedFieldName + ") = @" + fieldName
                    : quotedFieldName + " = @" + fieldName;

                // A null value produces `IS NULL`. The parameter added above is then unused.
                builder.Where(fieldValue != null ? compareEqualityExpression : quotedFieldName + " IS NULL");
                return await connection.QueryAsync<TEntity>(selectTemplate.RawSql, parameters);
            }
        }

        public virtual async Task<IEnumerable<TEntity>> GetBy(Tuple<string, object>[] fieldNamesAndValues, string comparisonOperator = "AND")
        {
            await using (var connection = GetMySqlConnection())
            {
                var tableName = SqlMapperExtensions.GetTableName(typeof(TEntity), connection);
                var builder = new SqlBuilder();

                SqlMapper.Settings.ApplyNullValues = true;

                if (fieldNamesAndValues != null)
                {
                    for (int i = 0; i < fieldNamesAndValues.Length; i++)
                    {
                        var(fieldName, fieldValue) = fieldNamesAndValues[i];
                        // Each clause gets its own parameter bag and a unique name (val0, val1,
                        // …), so SqlBuilder can merge them without clashes.
                        var dynamicParameters = new DynamicParameters();
                        var valueName = "val" + i;

                        dynamicParameters.Add(valueName, fieldValue);
                        var quotedFieldName = QuoteColumnName(fieldName);
                        // Only the exact string "AND" gives AND. Any other value, including "and",
                        // gives OR. A null or empty array adds no WHERE, and every row is
                        // returned.
                        if (comparisonOperator == "AND")
                            builder.Where(fieldValue != null ? $"{quotedFieldName} = @{valueName}" : $"{quotedFieldName} IS NULL", dynamicParameters);
                        else
                            builder.OrWhere(fieldValue != null ? $"{quotedFieldName} = @{valueName}" : $"{quotedFieldName} IS NULL", dynamicParameters);
                    }
                }

                var selectTemplate = builder.AddTemplate("select * from " + tableName + " /**where**/");
                return await connection.QueryAsync<TEntity>(selectTemplate.RawSql, selectTemplate.Parameters);
            }
        }

        /// <summary>
        /// Search records between dates (this function also supports cross date match like (2023-12-13 18:24:00 - 2023-12-14 18:40:00)
        /// </summary>
        /// <param name="filterFromDateUTC">Date to interpret as from that should always be in UTC</param>
        /// <param name="filterToDateUTC">Date to interpret as to that should always be in UTC</param>
        /// <param name="dateFilterFieldName">the name of the date field (in the database)</param>
        /// <returns>a list of entities found within the given date range</returns>
        public async Task<IEnumerable<TEntity>> GetBy(Tuple<string, object>[] fieldNamesAndValues, DateTime filterFromDateUTC, DateTime filterToDateUTC,
            string dateFilterFieldName, string comparisonOperator = "AND")
        {
            await using (var connection = GetMySqlConnection())
            {
                var tableName = SqlMapperExtensions.GetTableName(typeof(TEntity), connection);
                var builder = new SqlBuilder();

                SqlMapper.Settings.ApplyNullValues = true;

                if (fieldNamesAndValues != null)
                {
                    for (int i = 0; i < fieldNamesAndValues.Length; i++)
                    {
                        var(fieldName, fieldValue) = fieldNamesAndValues[i];
                        var dynamicParameters = new DynamicParameters();
                        var valueName = "val" + i;

                        dynamicParameters.Add(valueName, fieldValue);
                        var quotedFieldName = QuoteColumnName(fieldName);
                        if (comparisonOperator == "AND")
                            builder.Where(fieldValue != null ? $"{quotedFieldName} = @{valueName}" : $"{quotedFieldName} IS NULL", dynamicParameters);
                        else
                            builder.OrWhere(fieldValue != null ? $"{quotedFieldName} = @{valueName}" : $"{quotedFieldName} IS NULL", dynamicParameters);
                    }
                }

                // The date filter is skipped entirely when no field name is given, which leaves
                // only the field clauses.
                if (!string.IsNullOrEmpty(dateFilterFieldName))
                {
                    var dateParameters = new DynamicParameters();

                    // Ensure dates are treated as UTC
                    var fromDate = filterFromDateUTC.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(filterFromDateUTC, DateTimeKind.Utc) : filterFromDateUTC.ToUniversalTime();
                    var toDate = filterToDateUTC.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(filterToDateUTC, DateTimeKind.Utc) : filterToDateUTC.ToUniversalTime();

                    // Format dates in ISO 8601 format with UTC designator
                    dateParameters.Add("fromDate", fromDate.ToString("O"));  // 'O' specifies round-trip date/time pattern
                    dateParameters.Add("toDate", toDate.ToString("O"));

                    // BETWEEN includes both ends. The date clause is always added through Where,
                    // regardless of comparisonOperator.
                    builder.Where($"{QuoteColumnName(dateFilterFieldName)} BETWEEN @fromDate AND @toDate", dateParameters);
                }

                var builderTemplate = builder.AddTemplate("select * from " + tableName + " /**where**/");

                return await connection.QueryAsync<TEntity>(builderTemplate.RawSql, builderTemplate.Parameters);
            }
        }

        /// <summary>
        /// Search records between dates (this function also supports cross date match like (2023-12-13 18:24:00 - 2023-12-14 18:40:00)
        /// </summary>
        /// <param name="filterFromDateUTC">Date to interpret as from that should always be in UTC</param>
        /// <param name="filterToDateUTC">Date to interpret as to that should always be in UTC</param>
        /// <param name="dateFilterFieldName">the name of the date field (in the database)</param>
        /// <returns>a list of entities found within the given date range</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public async Task<IEnumerable<TEntity>> GetBy(DateTime filterFromDateUTC, DateTime filterToDateUTC, string dateFilterFieldName)
        {
            if (String.IsNullOrEmpty(dateFilterFieldName))
                throw new ArgumentNullException(nameof(dateFilterFieldName));

            // Only the case where both dates are default is rejected. A default "from" still works
            // as an open start at year 1.
            if (filterFromDateUTC == default(DateTime) && filterToDateUTC == default(DateTime))
                throw new ArgumentException("Date values should have non-default values");

            await using (var connection = GetMySqlConnection())
            {
                var tableName = SqlMapperExtensions.GetTableName(typeof(TEntity), connection);
                var builder = new SqlBuilder();
                var dateParameters = new DynamicParameters();

                // Ensure dates are treated as UTC
                var fromDate = filterFromDateUTC.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(filterFromDateUTC, DateTimeKind.Utc) : filterFromDateUTC.ToUniversalTime();
                var toDate = filterToDateUTC.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(filterToDateUTC, DateTimeKind.Utc) : filterToDateUTC.ToUniversalTime();

                // Format dates in ISO 8601 format with UTC designator
                dateParameters.Add("fromDate", fromDate.ToString("O"));  // 'O' specifies round-trip date/time pattern
                dateParameters.Add("toDate", toDate.ToString("O"));

                // Both bounds are inclusive. A "from" later than "to" returns no rows rather than
                // an error.
                builder.Where($"{QuoteColumnName(dateFilterFieldName)} BETWEEN @fromDate AND @toDate", dateParameters);
                var builderTemplate = builder.AddTemplate("select * from " + tableName + " /**where**/");

                return await connection.QueryAsync<TEntity>(builderTemplate.RawSql, builderTemplate.Parameters);
            }
        }

        public async Task<TEntity> GetByFriendlyID(string friendlyID, bool shouldTrimBeforeComparing = true)
        {
            // Trimming defaults to true here, unlike GetBy. The first of possibly several matches
            // is returned, or null when none match.
            var results = await GetBy("FriendlyID", friendlyID, shouldTrimBeforeComparing); // Allow secondary search by fieldName
            return results.FirstOrDefault();
        }
        
        public async Task<Dictionary<string, object>> GetByFriendlyIDAsDictionary(string friendlyID, bool shouldTrimBeforeComparing = true)
        {
            var results = await GetByAsDictionary("FriendlyID", friendlyID, shouldTrimBeforeComparing); // Allow secondary search by fieldName
            // The cast succeeds because GetByAsDictionary builds Dictionary instances. It yields
            // null when there are no rows.
            return results.FirstOrDefault() as Dictionary<string, object>;
        }

        /// <summary>
        /// Retrieves all records from the database table associated with TEntity, returning them as dictionaries
        /// where each dictionary represents a single row with column names as keys and column values as values.
        /// The method is useful for retrieving data without mapping to a strongly-typed entity object.
        /// </summary>
        /// <returns>
        /// A collection of dictionaries, where each dictionary represents a database record.
        /// The keys are the column names, and the values are the corresponding column values.
        /// </returns>
        public async Task<IEnumerable<IDictionary<string, object>>> GetAllAsDictionary()
        {
            await using (var connection = GetMySqlConnection())
            {
                var tableName = SqlMapperExtensions.GetTableName(typeof(TEntity), connection);
                var sql = $"SELECT * FROM {tableName}";

                // Dapper opens connections on its own, but a raw MySqlCommand needs an open
                // connection.
                await connection.OpenAsync();

                await using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;

                    // SequentialAccess requires columns to be read in ascending order, once each.
                    // The loop below reads them in index order, checking IsDBNull before the
                    // value.
                    await using MySqlDataReader reader = await cmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess);

                    var result = new List<IDictionary<string, object>>();

                    while (await reader.ReadAsync())
                    {
                        var row = new Dictionary<string, object>();

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            var name = reader.GetName(i);

                            object? value = reader.IsDBNull(i) ? null : reader.GetTypedValue(i);

                            // If the result has duplicate column names, the later column
                            // overwrites the earlier one in the row.
                            row[name] = value;
                        }

                        result.Add(row);
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Get this entity as a dictionary list (vs the usual Select * from XYZ where field = value)
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="fieldValue"></param>
        /// <param name="shouldTrimBeforeComparing"></param>
        /// <returns></returns>
        public async Task<IEnumerable<IDictionary<string, object>>> GetByAsDictionary(string fieldName, object fieldValue, bool shouldTrimBeforeComparing = false)
        {
            await using (var connection = GetMySqlConnection())
            {
                var tableName = SqlMapperExtensions.GetTableName(typeof(TEntity), connection);
                // Apply whitespace trimming ONLY when explicitly requested.
                var quotedFieldName = QuoteColumnName(fieldName);
                string sql;
                // A null value produces `IS NULL` with no parameter, which matches the check
                // before AddWithValue below.
                if (fieldValue == null)
                {
                    sql = $"SELECT * FROM {tableName} WHERE {quotedFieldName} IS NULL";
                }
                else
                {
                    sql = shouldTrimBeforeComparing
                        ? $"SELECT * FROM {tableName} WHERE TRIM({quotedFieldName}) = @{fieldName}"
                        : $"SELECT * FROM {tableName} WHERE {quotedFieldName} = @{fieldName}";
                }

                await connection.OpenAsync();

                await using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;

                    if (fieldValue != null)
                    {
                        // The placeholder is named after the field, just as in the SQL text above,
                        // so the two names must stay identical.
                        cmd.Parameters.AddWithValue($"@{fieldName}", shouldTrimBeforeComparing && fieldValue is string text ? text.Trim() : fieldValue);
                    }

                    await using MySqlDataReader reader = await cmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess);

                    var result = new List<IDictionary<string, object>>();

                    while (await reader.ReadAsync())
                    {
                        var row = new Dictionary<string, object>();

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            var name = reader.GetName(i);
                            object? value = reader.IsDBNull(i) ? null : reader.GetTypedValue(i);

                            row[name] = value;
                        }

                        result.Add(row);
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Types listed here are passed through with their own type. Anything else, such as char,
        /// bool or Guid, is converted to text by the DeleteBy callers.
        /// </summary>
        internal static bool IsNumericValue(object value) =>
            value is sbyte
            || value is byte
            || value is short
            || value is ushort
            || value is int
            || value is uint
            || value is long
            || value is ulong
            || value is float
            || value is double
            || value is decimal;

        /// <summary>
        /// This holds the same type list as IsNumericValue. If one of them changes, the two-field
        /// DeleteBy treats values differently from the single-field one.
        /// </summary>
        internal static bool IsNumericOrDecimal(object value) =>
            value is sbyte
            || value is byte
            || value is short
            || value is ushort
            || value is int
            || value is uint
            || value is long
            || value is ulong
            || value is float
            || value is double
            || value is decimal;
    }
}
