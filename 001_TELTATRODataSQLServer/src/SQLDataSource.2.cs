using System.Data;
using TELTATRO.Data.Core;
using TELTATRO.Data.Core.DataSource;
using Microsoft.Data.SqlClient;
using NodaTime;
using System.Diagnostics;
using TELTATRO.Data.SQLServer.Extensions;


namespace TELTATRO.Data.SQLServer
{
    public class SQLDataSource : IDataSource
    {
        private readonly string _databaseConnectionString;

        public SQLDataSource(string connectionString)
        {
            _databaseConnectionString = connectionString;
        }
        
        
        public async Task<IEnumerable<ColumnInformation>> GetColumnDefinitions(string tableName, CancellationToken cancellationToken = default(CancellationToken))
        {

            if (string.IsNullOrWhiteSpace(tableName)) throw new ArgumentNullException(nameof(tableName));
            if (String.IsNullOrEmpty(_databaseConnectionString)) throw new ArgumentNullException(nameof(_databaseConnectionString));
            
            var schemaName = "dbo";
         
            // A name with a schema prefix, as in "sales.Orders", is split into schema "sales" and
            // table "Orders". Without a prefix the schema stays "dbo". Only the first two parts
            // are used, so "a.b.c" reads as schema "a" and table "b".
            string[]? parts = tableName?.Split('.');
            string table;
            if (parts.Length > 1)
            {
                schemaName = parts[0];
                table = parts[1];
            } else
            {
                table = parts[0];
            }

            var columns = new List<ColumnInformation>();
            await
                using var connection = new SqlConnection(_databaseConnectionString);
            {
         
                await
                    using var command = connection.CreateCommand();
                {
                    // The table must be a user table (type 'U') in the given schema. The join to
                    // INFORMATION_SCHEMA.COLUMNS adds type, nullability, length, precision and
                    // scale. Rows come back in column order.
                    command.CommandText = @"
        SELECT col.name, info.ORDINAL_POSITION, info.DATA_TYPE, info.IS_NULLABLE, info.CHARACTER_MAXIMUM_LENGTH, info.NUMERIC_PRECISION, info.NUMERIC_SCALE
        FROM  sys.columns AS col INNER JOIN
        sys.tables AS tbl ON tbl.object_id = col.object_id AND tbl.name = @TableName AND tbl.type = 'U' INNER JOIN
		sys.schemas as schemas ON schemas.schema_id = tbl.schema_id and schemas.name = @SchemaName INNER JOIN
        INFORMATION_SCHEMA.COLUMNS AS info ON info.TABLE_NAME = tbl.name AND info.COLUMN_NAME = col.name and info.TABLE_SCHEMA = @SchemaName
        ORDER BY info.ORDINAL_POSITION";
                    command.Parameters.AddWithValue("@TableName", table);
                    command.Parameters.AddWithValue("@SchemaName", schemaName);

                    await connection.OpenAsync(cancellationToken);

                    await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                    {
                        while (await reader.ReadAsync(cancellationToken))
                        {
                            // The index starts at -1 and each ++i moves to the next column, so the
                            // reads below must keep the same order as the SELECT list.
                            var i = -1;
                            var dbColumnName = reader.GetString(++i);
                            var columnNumber = reader.GetInt32(++i);
                            var dbColumnType = reader.GetString(++i);
                            // INFORMATION_SCHEMA reports nullability as the text "YES" or "NO";
                            // any other value is read as not nullable.
                            var dbIsNullable = reader.GetString(++i) == "YES";
                            // CHARACTER_MAXIMUM_LENGTH is null for types that are not character or
                            // binary. For max-sized types it is -1.
                            var dbCharMaxLength = reader.IsDBNull(++i) ? (int?)null : reader.GetInt32(i);
                            var dbNumericPrecision = reader.IsDBNull(++i) ? (byte?)null : Convert.ToByte(reader.GetByte(i));
                            // NUMERIC_SCALE is read as an int and narrowed to a byte.
                            // Convert.ToByte throws for values outside 0 to 255.
                            var dbNumericScale = reader.IsDBNull(++i) ? (byte?)null : Convert.ToByte(reader.GetInt32(i));

 
                            Type? columnType = GetColumnType(dbColumnType, dbIsNullable);

                            columns.Add(new ColumnInformation(
                                name: dbColumnName, 
                                storageType: dbColumnType, 
                                isNullable: dbIsNullable, 
                                characterMaximumLength: dbCharMaxLength, 
                                numericPrecision: dbNumericPrecision, 
                                numericScale: dbNumericScale, 
                                columnType: columnType)
                            );
 
                        }

                        return columns;
                    }
                }
            }
        }

        public async Task<IEnumerable<ColumnInformation>> GetStoredProcedureColumnDefinitions(
            string storedProcedureName,
            CancellationToken cancellationToken = default)
        {

            if (string.IsNullOrWhiteSpace(storedProcedureName)) throw new ArgumentNullException(nameof(storedProcedureName));
            if (String.IsNullOrEmpty(_databaseConnectionString)) throw new ArgumentNullException(nameof(_databaseConnectionString));
            
            var schemaName = "dbo";
         
            string[]? parts = storedProcedureName?.Split('.');
            string procedure;
            if (parts.Length > 1)
            {
                schemaName = parts[0];
                procedure = parts[1];
            } else
            {
                procedure = parts[0];
            }

            var columns = new List<ColumnInformation>();
            await
                using var connection = new SqlConnection(_databaseConnectionString);
            {
         
                await
                    using var command = connection.CreateCommand();
                {
                    // The procedure is not run to get these columns;
                    // sys.dm_exec_describe_first_result_set_for_object describes its first result
                    // set.
                    command.CommandText = """
                                           SELECT name,column_ordinal,system_type_name, is_nullable, max_length, precision, scale
                                                               FROM sys.dm_exec_describe_first_result_set_for_object
                                                               (
                                                                 OBJECT_ID(@ObjectName), 
                                                                 NULL
                                                               );
                                           """;
                    // The name is passed to OBJECT_ID as schema.procedure, with "dbo" used when no
                    // schema part is given. The describe function reports only the first result
                    // set, with NULL passed as its second argument.
                    command.Parameters.AddWithValue("@ObjectName", $"{schemaName}.{procedure}");
                    
                    await connection.OpenAsync(cancellationToken);

                    await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                    {
                        while (await reader.ReadAsync(cancellationToken))
                        {
                            var i = -1;
                            var dbColumnName = reader.GetString(++i);
                            // Reads the ordinal only to advance the column index so the following
                            // reads line up with the SELECT list; the value itself is not used.
                            var columnNumber = reader.GetInt32(++i);
                            var dbColumnType = reader.GetString(++i);
                            var dbIsNullable = reader.GetBoolean(++i);
                            // The max_length read here is always replaced below, either by the
                            // length parsed from system_type_name or by null.
                            var dbCharMaxLength = reader.IsDBNull(++i) ? (int?)null : reader.GetInt16(i);
                            var dbNumericPrecision = reader.IsDBNull(++i) ? (byte?)null : Convert.ToByte(reader.GetByte(i));
                            var dbNumericScale = reader.IsDBNull(++i) ? (byte?)null : reader.GetByte(i);

                            // system_type_name carries size inside the name, for example
                            // "nvarchar(50)" or "decimal(18,2)"; only the part before the
                            // parenthesis is matched in GetColumnType.
                            var dbColumnBaseType = dbColumnType.Contains('(') ? dbColumnType[..dbColumnType.IndexOf('(')] : dbColumnType;
                            var columnType = GetColumnType(dbColumnBaseType, dbIsNullable);
                            
                            // For string columns the length is parsed from the text in
                            // parentheses: "nvarchar(50)" gives 50. A size that is not a number,
                            // such as "nvarchar(max)", makes int.Parse throw. Every non-string
                            // column gets a null length.
                            if (dbColumnType.Contains('(') && columnType == typeof(string))
                            {
                                dbCharMaxLength = int.Parse(dbColumnType[(dbColumnType.IndexOf('(') + 1)..].Replace(")",""));
                            }
                            else
                            {
                                dbCharMaxLength = null;
                            }

                            // The stored type name is reduced to the base name, so "decimal(18,2)"
                            // is stored as "decimal", and its precision and scale stay in their
                            // own fields.
                            dbColumnType = dbColumnBaseType;
                            
                            // Precision and scale are cleared for datetime, datetime2 and
                            // smalldatetime results, because these map to DateTime.
                            if (columnType == typeof(DateTime) || columnType == typeof(DateTime?))
                            { 
                                dbNumericPrecision = null;
                                dbNumericScale = null;
                            }
                            columns.Add(new ColumnInformation(
                                name: dbColumnName, 
                                storageType: dbColumnType, 
                                isNullable: dbIsNullable, 
                                characterMaximumLength: dbCharMaxLength, 
                                numericPrecision: dbNumericPrecision, 
                                numericScale: dbNumericScale, 
                                columnType: columnType)
                            );
 
                        }

                        return columns;
                    }
                }
            }
        }


     

        /// <summary>
        /// Convert an SQL Data type to the base Type used in code.
        /// </summary>
        /// <param name="sqlDataType">SQLDataReader.GetSqlDataType.Name</param>
        /// <param name="isNullable">SQLDataReader.IsNullable</param>
        private Type? GetColumnType(string sqlDataType, bool isNullable)
        {
            switch (sqlDataType)
            {
                case "bigint":
                    return isNullable ? typeof(long?) : typeof(long);
                case "binary":
                    return typeof(byte[]);
                case "bit":
                    return isNullable ? typeof(bool?) : typeof(bool);
                case "date":
                    // The date type maps to NodaTime's LocalDate rather than DateTime, so readers
                    // of these columns must convert the value.
                    return isNullable ? typeof(LocalDate?) : typeof(LocalDate);
                case "datetime":
                case "datetime2":
                    return isNullable ? typeof(DateTime?) : typeof(DateTime);
                case "datetimeoffset":
                    return isNullable ? typeof(DateTimeOffset?) : typeof(DateTimeOffset);
                case "decimal":
                    return isNullable ? typeof(decimal?) : typeof(decimal);
                case "filestream":
                    return typeof(byte[]);
                case "float":
                    return isNullable ? typeof(double?) : typeof(double);
                case "image":
                    return typeof(byte[]);
                case "int":
                    return isNullable ? typeof(int?) : typeof(int);
                case "money":
                    return isNullable ? typeof(decimal?) : typeof(decimal);
                case "numeric":
                    return isNullable ? typeof(decimal?) : typeof(decimal);
                case "real":
                    return isNullable ? typeof(float?) : typeof(float);
                case "rowversion":
                    return typeof(byte[]);
                case "smalldatetime":
                    return isNullable ? typeof(DateTime?) : typeof(DateTime);
                case "smallint":
                    return isNullable ? typeof(short?) : typeof(short);
                case "smallmoney":
                    return isNullable ? typeof(decimal?) : typeof(decimal);
                case "time":
                    return isNullable ? typeof(TimeSpan?) : typeof(TimeSpan);
                case "timestamp":
                    return typeof(byte[]);
                case "tinyint":
                    return isNullable ? typeof(byte?) : typeof(byte);
                case "uniqueidentifier":
                    return isNullable ? typeof(Guid?) : typeof(Guid);
                case "varbinary":
                    return typeof(byte[]);
                case "char":
                case "nchar":
                case "text":
                case "ntext":
                case "varchar":
                case "nvarchar":
                case "xml":
                    return typeof(string);
                default:
                    return typeof(object);


            }
        }

        public async Task<IEnumerable<IDictionary<string, object?>>> GetData(QuerySpecification querySpecification, CancellationToken cancellationToken)
        {
           
            SQLGenerator generator = new SQLGenerator();
            string sql = generator.GetSQL(querySpecification);

            // The SQL is generated before the checks run, so an invalid specification is reported
            // only once it produces empty or blank SQL.
            if (string.IsNullOrWhiteSpace(sql)) throw new ArgumentException("querySpecification is invalid.  Please check the parameter.", nameof(querySpecification));
            if (String.IsNullOrEmpty(_databaseConnectionString)) throw new ArgumentNullException(nameof(_databaseConnectionString));
                
            List<IDictionary<string, object?>> result = new List<IDictionary<string, object?>>();
            await
                using var connection = new SqlConnection(_databaseConnectionString);
            {
                await
                    using var command = connection.CreateCommand();
                {
                    command.CommandText = sql;
                    Debug.WriteLine("TELTATRO.Data::SQLDataSource:GetData: " + sql);
                    await connection.OpenAsync(cancellationToken);
                    try
                    {
                        // SequentialAccess requires each row's columns to be read in ascending
                        // order. ToDictionary reads index 0 through FieldCount-1 in order, which
                        // meets that rule.
                        await
                            using SqlDataReader dr = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SequentialAccess, cancellationToken);
                        {
                            while (await dr.ReadAsync(cancellationToken))
                            {
                                // A SQL NULL becomes a C# null in the row dictionary. Duplicate
                                // column names in the result make ToDictionary throw.
                                var record =
                                    Enumerable.Range(0, dr.FieldCount).ToDictionary(dr.GetName, index => dr.IsDBNull(index) ? null : dr.GetValue(index));
                                result.Add(record);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex);
                        throw;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// executes a query that returns a single value (eg. Count, Sum)
        /// not intended to be used for queries that return more than a value.
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="ArgumentNullException"></exception>
        public async Task<object?> GetData(ScalarQuerySpecification querySpecification, CancellationToken cancellationToken)
        {
           
            SQLGenerator generator = new SQLGenerator();
            string sql = generator.GetSQL(querySpecification);

            if (string.IsNullOrWhiteSpace(sql)) throw new ArgumentException("querySpecification is invalid.  Please check the parameter.", nameof(querySpecification));
            if (String.IsNullOrEmpty(_databaseConnectionString)) throw new ArgumentNullException(nameof(_databaseConnectionString));

            // Both the connection and the command are disposed when the method returns, after the
            // scalar value has been read.
            await
                using var connection = new SqlConnection(_databaseConnectionString);
            await
                using var command = connection.CreateCommand();
            {
                command.CommandText = sql;
                Debug.WriteLine("TELTATRO.Data::SQLDataSource:GetData: " + sql);
                await connection.OpenAsync(cancellationToken);
                try
                {
                    // ExecuteScalarAsync returns the first column of the first row and ignores the
                    // rest. It returns null when there are no rows.
                    var result = await command.ExecuteScalarAsync(cancellationToken);
                    return result;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex);
                    throw;
                }
            }



        }

        public async Task<IEnumerable<IDictionary<string, object>>> ExecuteStoredProcedure(StoredProcedureQueryRequest storedProcedureQueryRequest, CancellationToken cancellationToken)
        {

            // The exception names the property, so it reports "StoredProcedureName" rather than
            // the request parameter.
            if (string.IsNullOrWhiteSpace(storedProcedureQueryRequest.StoredProcedureName)) throw new ArgumentNullException(nameof(storedProcedureQueryRequest.StoredProcedureName));
            if (String.IsNullOrEmpty(_databaseConnectionString)) throw new ArgumentNullException(nameof(_databaseConnectionString));

            var resultDictionaryRows = new List<Dictionary<string, object>>();
            
            await
                using var connection = new SqlConnection(_databaseConnectionString);
            {
                await
                    using var command = connection.CreateCommand();
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = storedProcedureQueryRequest.StoredProcedureName;

                    foreach (var parameter in storedProcedureQueryRequest.Parameters)
                    {
                        if (parameter.IsOutputParameter)
                        {
                            // Output parameters are added with no type or size. The placeholder
                            // value 0 is overwritten by the value the procedure returns.
                            command.Parameters.Add(new SqlParameter()
                            {
                                ParameterName = parameter.Name, 
                                Direction = ParameterDirection.Output, 
                                Value = 0
                            });
                        }
                        else
                        {
                            // A null input value is sent as DBNull so that the parameter is still
                            // passed as SQL NULL.
                            command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
                        }
                    }

                    if (connection.State != ConnectionState.Open)
                    {
                         await connection.OpenAsync(cancellationToken);
                    }

                    using (var reader = await command.ExecuteReaderAsync(cancellationToken))
                    {
                        while (await reader.ReadAsync(cancellationToken))
                        {
 
                            // Unlike GetData, NULL fields are kept here as DBNull.Value rather
                            // than converted to null. Duplicate column names make ToDictionary
                            // throw.
                            Dictionary<string, object> rowDictionary = Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, reader.GetValue);
                            resultDictionaryRows.Add(rowDictionary);
                        }
                    }

                    // Output parameter values are copied back only after the reader is closed,
                    // because SQL Server sends them after the last result set.
                    foreach (var p in storedProcedureQueryRequest.Parameters.Where(q => q.IsOutputParameter))
                    {
                        p.Value = command.Parameters[p.Name].Value;
                    }

             
                    return resultDictionaryRows; 
                }
            }
        }

 
        /// <summary>
        /// This method is provided to keep support for legacy code.  Any new  
        /// development should use the other classes in this assembly. A limited number
        /// of non-queries will be required to populate lookup tables.  Do not abuse 
        /// this method by using it in place of other methods. 
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        public async Task<int?> ExecuteRawSQLNonQuery(SqlCommand sqlCommand, bool useTransaction, CancellationToken cancellationToken, int commandTimeoutSeconds = 30)
        {
            // This check reads sqlCommand.CommandText, so a null command throws
            // NullReferenceException here, before the null test below is reached.
            if (String.IsNullOrWhiteSpace(sqlCommand.CommandText)) throw new ArgumentNullException(nameof(sqlCommand.CommandText));
            if (String.IsNullOrEmpty(_databaseConnectionString)) throw new ArgumentNullException(nameof(_databaseConnectionString));

            if (sqlCommand == null || String.IsNullOrEmpty(sqlCommand.CommandText)) return null;

            SqlTransaction transaction = null;
            try
            {
                SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder(_databaseConnectionString);
                // Pooling is turned off, so each call opens its own physical connection and closes
                // it when disposed. The same value is used for the connect and command timeouts.
                connectionStringBuilder.Pooling = false;
                connectionStringBuilder.ConnectTimeout = commandTimeoutSeconds;
                connectionStringBuilder.CommandTimeout = commandTimeoutSeconds;

                string connectionString = connectionStringBuilder.ConnectionString;

                // The command is run on this new connection only if the caller has already set
                // sqlCommand.Connection to it. This method never assigns Connection.
                await
                    using var connection = new SqlConnection(connectionString);

                {
                    await connection.OpenAsync(cancellationToken);

                    if (useTransaction) transaction = connection.BeginTransaction();

                    // The command must be enlisted in the transaction. SqlClient rejects running a
                    // command on a connection with an open transaction unless the command's
                    // Transaction is set.
                    if (useTransaction) sqlCommand.Transaction = transaction;

                    if (connection.State != ConnectionState.Open) await connection.OpenAsync(cancellationToken);

                    var numRecordsAffected = await sqlCommand.ExecuteNonQueryAsync(cancellationToken);

                    // Commit runs only after the statement succeeds. Any exception goes to the
                    // catch block, which rolls back and rethrows.
                    if (useTransaction) transaction.Commit();

                    return numRecordsAffected;
                }
            }
            catch
            {
                if (useTransaction && transaction != null)
                {
                    transaction.Rollback();
                }

                throw;
            }
        }

        /// <summary>
        /// Intended to be used for creation of tables, but supports all 
        /// non-query SQL statements.  
        /// </summary>
        public async Task<int[]?> ExecuteRawSQLNonQuery(string[] sqlStatements, bool useTransaction, CancellationToken cancellationToken, int commandTimeoutSeconds = 30)
        {

            // A null or empty array returns null and never opens a connection.
            if (sqlStatements == null || sqlStatements.Length == 0) return null;

            var numRecordsAffectedArray = new int[sqlStatements.Length];
            SqlTransaction transaction = null;
            try
            {
                SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder(_databaseConnectionString);
                connectionStringBuilder.Pooling = false;
                connectionStringBuilder.ConnectTimeout = commandTimeoutSeconds;
                connectionStringBuilder.CommandTimeout = commandTimeoutSeconds;

                string connectionString = connectionStringBuilder.ConnectionString;

                await
                    using var connection = new SqlConnection(connectionString);

                {
                    await connection.OpenAsync(cancellationToken);

                    if (useTransaction) transaction = connection.BeginTransaction();

                    // The statements run one at a time, in array order, on one connection. With
                    // useTransaction, a failure in any statement rolls back all earlier ones.
                    // Without it, statements that already ran stay applied.
                    for (var i = 0; i < sqlStatements.Length; i++)
                    {
                        var sqlStatement = sqlStatements[i];
                        await
                            using var command = connection.CreateCommand();
                        {
                            command.CommandType = CommandType.Text;
                            command.CommandText = sqlStatement;
                            command.CommandTimeout = commandTimeoutSeconds;

                            if (useTransaction) command.Transaction = transaction;

                            if (connection.State != ConnectionState.Open) await connection.OpenAsync(cancellationToken);
                            var numRecordsAffected = await command.ExecuteNonQueryAsync(cancellationToken);
                            // Each entry holds the rows-affected count for the statement at the
                            // same index. Statements that affect no rows, such as DDL, report -1.
                            numRecordsAffectedArray[i] = numRecordsAffected;


                        }
                    }

                    if (useTransaction) transaction.Commit();

                }
            }
            catch
            {
                // The transaction is null when the failure happened before BeginTransaction, for
                // example while opening the connection, so there is nothing to roll back.
                if (useTransaction && transaction != null)
                {
                    transaction.Rollback();
                }

                throw;
            }

            return numRecordsAffectedArray;
        }

        public Task<IEnumerable<ColumnInformation>> GetStoredProcedureColumnDefinitionsWithParameterDefaults(string storedProcedureName, IDictionary<string, object> parameterDefaults, 
            CancellationToken cancellationToken = new CancellationToken())
        {
            throw new NotSupportedException();
        }
    }


}
