/*
 * Reads schema metadata from SQL Server and runs queries, stored procedures and raw statements
 * against it. Every call builds its own SqlConnection from the one connection string given to the
 * constructor, so no connection outlives a call. Table columns come from the sys catalog views
 * joined to INFORMATION_SCHEMA, and procedure result columns come from
 * sys.dm_exec_describe_first_result_set_for_object. Both paths map type names to CLR types through
 * the same private switch. Query and procedure methods return rows as dictionaries keyed by column
 * name, and the procedure methods copy output parameter values back into the request after its
 * rows have been read.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Dapper;
using TELTATRO.Data.Core.DataSource;
using TELTATRO.Data.Core;
using System.Runtime.CompilerServices;
using NodaTime.Text;
using NodaTime;
namespace TELTATRO.Data.SQLServer
{
    public partial class SQLDataSource : IDataSource, IStoredProcedureStreamSource
    {

        /// <summary>
        /// The only state in the class, and it never changes after construction; it is read again
        /// on each call to build a new connection.
        /// </summary>
        private readonly string _databaseConnectionString;
       
        /// <summary>
        /// The string is stored without validation, so an empty value only fails later, in the
        /// methods that check it.
        /// </summary>
        public SQLDataSource(string connectionString)
        {
            _databaseConnectionString = connectionString;
        }

        /// <summary>
        /// Returns one entry per column of a user table, in ordinal order. A name that matches no
        /// user table, such as a view, gives an empty list rather than an exception.
        /// </summary>
        public async Task<IEnumerable<ColumnInformation>> GetColumnDefinitions(string tableName, CancellationToken cancellationToken = default)
        {
            if (String.IsNullOrWhiteSpace(tableName)) throw new ArgumentNullException(nameof(tableName));
            if (String.IsNullOrEmpty(_databaseConnectionString)) throw new ArgumentNullException(nameof(_databaseConnectionString));
            
            var schemaName = "dbo";
            // "sales.Orders" gives schema sales and table Orders, while "Orders" keeps the dbo
            // default. With "a.b.c", only the first two parts are used.
            var parts = tableName?.Split('.');
            string table;
            if (parts.Length > 1)
            {
                schemaName = parts[0];
                table = parts[1];
            }
            else
            {
                table = parts[0];
            }

            var columns = new List<ColumnInformation>();
            using (var connection = new SqlConnection(_databaseConnectionString))
            using (var command = connection.CreateCommand())
            {
                // sys.tables with type 'U' limits the match to user tables, and sys.schemas
                // applies the schema filter. INFORMATION_SCHEMA.COLUMNS, joined on schema, table
                // and column name, supplies the type name, nullability and size columns.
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
                using (var reader = await command.ExecuteReaderAsync(cancellationToken))
                {
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        // The index starts at -1 and is pre-incremented, so each read takes the
                        // next column in SELECT order; reordering the SELECT list means reordering
                        // these reads.
                        var i = -1; 
                        var dbColumnName = reader.GetString(++i);
                        var columnNumber = reader.GetInt32(++i);
                        var dbColumnType = reader.GetString(++i);
                        // INFORMATION_SCHEMA reports nullability as the text "YES" or "NO", not as
                        // a bit.
                        var dbIsNullable = reader.GetString(++i) == "YES";
                        // CHARACTER_MAXIMUM_LENGTH is NULL for non-character types and -1 for max
                        // types such as nvarchar(max).
                        var dbCharMaxLength = reader.IsDBNull(++i) ? null : (int?)reader.GetInt32(i);
                        // NUMERIC_PRECISION is a tinyint column, so it can be read directly as a
                        // byte.
                        var dbNumericPrecision = reader.IsDBNull(++i) ? (byte?)null : reader.GetByte(i);
                        // NUMERIC_SCALE is an int column, so it is read as Int32 and narrowed with
                        // Convert.ToByte.
                        var dbNumericScale = reader.IsDBNull(++i) ? (byte?)null : Convert.ToByte(reader.GetInt32(i));

                        // DATA_TYPE holds the bare type name, such as "nvarchar", so it can be
                        // passed straight to the mapping switch.
                        var columnType = GetColumnType(dbColumnType, dbIsNullable);

                        columns.Add(new ColumnInformation(dbColumnName, dbColumnType, dbIsNullable, dbCharMaxLength, dbNumericPrecision,  dbNumericScale, columnType));


                    }
                }

            }

            return columns;

        }

        /// <summary>
        /// Describes the columns of a procedure's first result set, using the same schema.name
        /// splitting and the same dbo default as the table path.
        /// </summary>
        public async Task<IEnumerable<ColumnInformation>> GetStoredProcedureColumnDefinitions(string storedProcedureName, CancellationToken cancellationToken = default)
        {
            if (String.IsNullOrWhiteSpace(storedProcedureName)) throw new ArgumentNullException(nameof(storedProcedureName));
            if (String.IsNullOrEmpty(_databaseConnectionString)) throw new ArgumentNullException(nameof(_databaseConnectionString));

            var schemaName = "dbo";
            var parts = storedProcedureName?.Split('.');
            string procedure;
            if (parts.Length > 1)
            {
                schemaName = parts[0];
                procedure = parts[1];
            }
            else
            {
                procedure = parts[0];
            }
            var columns = new List<ColumnInformation>();
            using (var connection = new SqlConnection(_databaseConnectionString))
            using (var command = connection.CreateCommand())
            {
                // The DMV returns one row per result column. Here system_type_name carries sizes
                // inline, as in "decimal(18,2)", is_nullable is a bit, and max_length is a
                // smallint counted in bytes.
                command.CommandText = @"SELECT name,column_ordinal,system_type_name, is_nullable, max_length, precision, scale
                                    FROM sys.dm_exec_describe_first_result_set_for_object
                                    (
                                      OBJECT_ID(@ObjectName), 
                                      NULL
                                    );";
                // The name is rebuilt as schema.procedure for OBJECT_ID, so a bare "GetOrders" is
                // looked up as "dbo.GetOrders".
                command.Parameters.AddWithValue("@ObjectName", $"{schemaName}.{procedure}");

                await connection.OpenAsync(cancellationToken);

                using (var reader = await command.ExecuteReaderAsync(cancellationToken))
                {
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        var i = -1;
                        // Unlike on the table path, the column name can be NULL here, for example
                        // for an unaliased expression in the result set.
                        var dbColumnName = reader.IsDBNull(++i) ? null : reader.GetString(i);
                        var columnNumber = reader.GetInt32(++i);
                        var dbColumnType = reader.GetString(++i);
                        var dbIsNullable = reader.GetBoolean(++i);
                        var dbCharMaxLength = reader.IsDBNull(++i) ? null : (int?)reader.GetInt16(i);
                        var dbNumericPrecision = reader.IsDBNull(++i) ? (byte?)null : reader.GetByte(i);
                        var dbNumericScale = reader.IsDBNull(++i) ? (byte?)null : reader.GetByte(i);

                        // Strips the size suffix because the switch matches bare names only:
                        // "decimal(18,2)" becomes "decimal", and "int" stays as it is.
                        var dbColumnBaseType = dbColumnType.Contains('(') ? dbColumnType.Substring(0, dbColumnType.IndexOf('(')) : dbColumnType;
                        var columnType = GetColumnType(dbColumnBaseType, dbIsNullable);
                        if (dbColumnType.Contains('(') && columnType == typeof(string))
                        {
                            // For strings the length comes from the type name, counted in
                            // characters. "nvarchar(50)" gives 50, where max_length would report
                            // 100 bytes. "nvarchar(max)" gives -1, as CHARACTER_MAXIMUM_LENGTH does
                            // on the table path. The max_length value read above is always
                            // replaced, either by this or by null.
                            dbCharMaxLength = int.TryParse(dbColumnType.Substring(dbColumnType.IndexOf('(') + 1).Replace(")", ""), out var length) ? length : -1;

                        }
                        else
                        {
                            // Non-string types and names without parentheses, such as "int",
                            // "decimal(18,2)" or "xml", get no length. This matches the table
                            // path, where those columns report NULL.
                            dbCharMaxLength = null;
                        }
                        // Storing the base name makes the procedure path's type name take the same
                        // form as DATA_TYPE on the table path.
                        dbColumnType = dbColumnBaseType;
                        // Only types mapped to DateTime (datetime, datetime2, smalldatetime) have
                        // precision and scale cleared. The date, time and datetimeoffset types
                        // keep what the DMV reported.
                        if (columnType == typeof(DateTime) || columnType == typeof(DateTime?))
                        {
                            dbNumericPrecision = null;
                            dbNumericScale = null;


                        }

                        columns.Add(new ColumnInformation(dbColumnName, dbColumnType, dbIsNullable, dbCharMaxLength, dbNumericPrecision, dbNumericScale, columnType));


                    }
                }

            }

            return columns;

        }

        /// <summary>
        /// Mapping is case-sensitive on lowercase names, so "INT" or an unlisted type such as
        /// sql_variant falls through to object. Value types become Nullable&lt;T&gt; when the
        /// column allows NULL, while byte[] and string are returned either way. Note that date maps
        /// to NodaTime LocalDate, whereas datetime maps to DateTime.
        /// </summary>
        private Type GetColumnType(string sqlDataType, bool isNullable)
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

        /// <summary>
        /// SQL text comes from SQLGenerator, and a blank result is rejected before any connection
        /// opens. SQL NULLs become null in the row dictionaries, and a query with no rows returns
        /// an empty list.
        /// </summary>
        public async Task<IEnumerable<IDictionary<string, object>>?> GetData(QuerySpecification querySpecification,CancellationToken cancellationToken)
        {

            var generator = new SQLGenerator() ;
            var sql = generator.GetSQL(querySpecification);
            if (string.IsNullOrWhiteSpace(sql)) throw new ArgumentException("querySpecification is invalid.  Please check the parameter.", nameof(querySpecification));
            if (String.IsNullOrEmpty(_databaseConnectionString)) throw new ArgumentNullException(nameof(_databaseConnectionString));

            var result = new List<IDictionary<string, object>>();
           
            await using var connection = new SqlConnection(_databaseConnectionString);
            await using var command = connection.CreateCommand();

            command.CommandText = sql;
            // Debug.WriteLine is compiled only into DEBUG builds, so release builds log nothing
            // here.
            System.Diagnostics.Debug.WriteLine("TELTATRO.Data::SQLDataSource:GetData: " + sql);

            await connection.OpenAsync(cancellationToken);

            // Only reading is inside the try; a failure while opening the connection propagates
            // without being logged.
            try
            {
                // SequentialAccess requires columns to be read in increasing order. Range(0,
                // FieldCount) gives that order, and each column's IsDBNull and GetValue use the
                // same index, so both calls are allowed.
                await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess, cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    // A row (Id=1, Name=NULL) becomes {"Id": 1, "Name": null}. Two result columns
                    // with the same name make ToDictionary throw an ArgumentException.
                    var record = Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, index => reader.IsDBNull(index) ? null : reader.GetValue(index));
                    result.Add(record);
                }
            }

            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex);
                // A bare throw rethrows the exception with its original stack trace after logging
                // it.
                throw;
            }
            
            return result;
        }
        /// <summary>
        /// ExecuteScalarAsync returns the first column of the first row. An empty result gives
        /// null, and a SQL NULL in that cell gives DBNull.Value.
        /// </summary>
        public async Task<object?> GetData(ScalarQuerySpecification querySpecification, CancellationToken cancellationToken)
        {

            var generator = new SQLGenerator();
            var sql = generator.GetSQL(querySpecification);
            if (string.IsNullOrWhiteSpace(sql)) throw new ArgumentException("querySpecification is invalid.  Please check the parameter.", nameof(querySpecification));
            if (String.IsNullOrEmpty(_databaseConnectionString)) throw new ArgumentNullException(nameof(_databaseConnectionString));

            
            await using var connection = new SqlConnection(_databaseConnectionString);
            await using var command = connection.CreateCommand();

            command.CommandText = sql;
            System.Diagnostics.Debug.WriteLine("TELTATRO.Data::SQLDataSource:GetData: " + sql);

            await connection.OpenAsync(cancellationToken);

            try
            {
                return await command.ExecuteScalarAsync(cancellationToken);

            }

            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex);
                throw;
            }

            
        }

        /// <summary>
        /// All rows are materialised before the output parameters are read back. Unlike GetData,
        /// the values are stored raw, so a SQL NULL appears as DBNull.Value instead of null.
        /// </summary>
        public async Task<IEnumerable<IDictionary<string, object>>?> ExecuteStoredProcedure(StoredProcedureQueryRequest storedProcedureQueryRequest, CancellationToken cancellationToken)
        {
            if (String.IsNullOrWhiteSpace(storedProcedureQueryRequest.StoredProcedureName)) throw new ArgumentNullException(nameof(storedProcedureQueryRequest.StoredProcedureName));
            if (String.IsNullOrEmpty(_databaseConnectionString)) throw new ArgumentNullException(nameof(_databaseConnectionString));

            var resultDictionaryRows = new List<Dictionary<string, object>>();


            await using var connection = new SqlConnection(_databaseConnectionString);
            await using var command = connection.CreateCommand();

            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = storedProcedureQueryRequest.StoredProcedureName;
            foreach (var parameter in storedProcedureQueryRequest.Parameters)
            {
                // No type or size is set on output parameters, so the provider infers them from
                // the int value 0.
                if (parameter.IsOutputParameter)
                {
                    command.Parameters.Add(new SqlParameter
                                           {
                                               ParameterName = parameter.Name,
                                               Direction = ParameterDirection.Output,
                                               Value = 0
                                           });

                }
                else
                {
                    // A null value would leave the parameter unsupplied, and SQL Server would
                    // reject the call; DBNull.Value sends an explicit SQL NULL.
                    command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);

                }

            }

            // The connection was just created, so it is closed at this point and this check always
            // opens it.
            if (!(command.Connection.State == ConnectionState.Open)) await connection.OpenAsync(cancellationToken);

            using (var reader = await command.ExecuteReaderAsync(cancellationToken))
            {
                while (await reader.ReadAsync(cancellationToken))
                {
                    var rowDictionary = Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, reader.GetValue);
                    resultDictionaryRows.Add(rowDictionary);
                }
            }

            // SqlClient fills output parameters only after the reader is closed, which is why this
            // loop runs after the reader's using block. Values are written back onto the caller's
            // request objects, matched by name.
            foreach (var p in storedProcedureQueryRequest.Parameters.Where(q => q.IsOutputParameter))
            {
                p.Value = command.Parameters[p.Name].Value;

            }


            return resultDictionaryRows;
        }

        /// <summary>
        /// Yields rows while the reader stays open, so the connection is held until enumeration
        /// finishes or is disposed. Because this is an async iterator, the argument checks throw on
        /// the first MoveNextAsync, not when the method is called.
        /// </summary>
        public async IAsyncEnumerable<IDictionary<string, object>> ExecuteStoredProcedureStream(StoredProcedureQueryRequest request, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            if (String.IsNullOrWhiteSpace(request.StoredProcedureName)) throw new ArgumentNullException(nameof(request.StoredProcedureName));
            if (String.IsNullOrEmpty(_databaseConnectionString)) throw new ArgumentNullException(nameof(_databaseConnectionString));


           
           
            await using var connection = new SqlConnection(_databaseConnectionString);
            await using var command = connection.CreateCommand();

            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = request.StoredProcedureName;
            foreach (var parameter in request.Parameters)
            {
                if (parameter.IsOutputParameter)
                {
                    command.Parameters.Add(new SqlParameter
                    {
                        ParameterName = parameter.Name,
                        Direction = ParameterDirection.Output,
                        Value = 0
                    });

                }
                else
                {
                    command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);

                }

            }

            if (!(command.Connection.State == ConnectionState.Open))
                await connection.OpenAsync(cancellationToken);

            await  using (var reader = await command.ExecuteReaderAsync(cancellationToken))
            {
                var completed = false;
                try
                {
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        // The token is also checked between rows, so a cancellation raised while
                        // the consumer processes a row stops the loop before the next yield.
                        cancellationToken.ThrowIfCancellationRequested();
                        // Each row gets a fresh dictionary with raw values, so SQL NULL arrives as
                        // DBNull.Value.
                        yield return Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, reader.GetValue);
                    }
                    // This is reached only after the last row; an early break, disposal or
                    // exception leaves it false.
                    completed = true;
                }
                finally
                {
                    // stop the server from sending the remaining rows when enumeration ends early
                    if (!completed)
                    {
                        try
                        {
                            // Any exception from Cancel is discarded so that the finally block
                            // cannot throw during disposal.
                            command.Cancel();
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // This loop runs only when every row was consumed, so a consumer that stops early
            // never sees output values. By this point the reader has been disposed, so the values
            // are populated.
            foreach (var p in request.Parameters.Where(q => q.IsOutputParameter))
            {
                p.Value = command.Parameters[p.Name].Value;

            }
        }

        /// <summary>
        /// Runs a caller-built command on a new connection and overwrites the command's Connection
        /// and, when a transaction is used, its Transaction. The result is the provider's
        /// affected-row count, for example 3 for an UPDATE that touches three rows.
        /// </summary>
        public async Task<int?> ExecuteRawSQLNonQuery(SqlCommand sqlCommand, 
                                    bool useTransaction,
                                    CancellationToken cancellationToken,
                                    int commandTimeoutSeconds = 30)
        {
            if ( string.IsNullOrWhiteSpace(sqlCommand.CommandText)) throw new ArgumentNullException(nameof(sqlCommand.CommandText));
            if (String.IsNullOrEmpty(_databaseConnectionString)) throw new ArgumentNullException(nameof(_databaseConnectionString));
            if (sqlCommand ==  null || string.IsNullOrEmpty(sqlCommand.CommandText))
                return null;
            var numRecordsAffected = 0;
            SqlTransaction? transaction = null;
            try
            {
                // With pooling off, the physical connection closes on dispose rather than
                // returning to a pool. The timeout value is used both for connecting and as the
                // connection-level command timeout.
                var connectionStringBuilder = new SqlConnectionStringBuilder(_databaseConnectionString)
                {
                    Pooling = false,
                    ConnectTimeout = commandTimeoutSeconds,
                    CommandTimeout = commandTimeoutSeconds
                };
                var connectionString = connectionStringBuilder.ConnectionString;
                // Execute the ExecuteNonQueryAsync within a new connection
                await using var connection = new SqlConnection(connectionString);

                await connection.OpenAsync(cancellationToken);
                sqlCommand.Connection = connection;

                if (useTransaction)
                    transaction = connection.BeginTransaction();

                if (useTransaction)
                    sqlCommand.Transaction = transaction;


                // The connection was opened just above, so this only acts if its state has changed
                // since then.
                if (!(connection.State == ConnectionState.Open)) await connection.OpenAsync(cancellationToken);

                numRecordsAffected = await sqlCommand.ExecuteNonQueryAsync(cancellationToken);
   
                // Commit is reached only after ExecuteNonQueryAsync succeeds; an exception skips
                // it and goes to the catch block.
                if (useTransaction)
                    transaction!.Commit();
 
                return numRecordsAffected;
            }
            catch
            {
                // Any failure, including cancellation, rolls the transaction back before the
                // exception is rethrown: disposing the connection already did so when the
                // failure came from inside its scope, and then the transaction has no connection.
                // Without a transaction, work done before the failure stays applied.
                if (useTransaction && transaction?.Connection is not null)
                    transaction.Rollback();
                throw;
            }

        }



        /// <summary>
        /// Runs the statements in order on one connection, each on its own command, and returns a
        /// count per statement; ["UPDATE ...", "DELETE ..."] might give [3, 0]. A null or empty
        /// array returns null without connecting. With a transaction, all statements commit
        /// together; without one, statements before a failure stay applied, and no counts are
        /// returned.
        /// </summary>
        public async Task<int[]?> ExecuteRawSQLNonQuery(string[] sqlStatements, bool useTransaction, CancellationToken cancellationToken, int commandTimeoutSeconds = 30)
        {
            if (sqlStatements == null || sqlStatements.Length == 0)
                return null;
            var numRecordsAffected = new int[sqlStatements.Length];
            SqlTransaction? transaction = null;
            try
            {
                var connectionStringBuilder = new SqlConnectionStringBuilder(_databaseConnectionString)
                {
                    Pooling = false,
                    ConnectTimeout = commandTimeoutSeconds,
                    CommandTimeout = commandTimeoutSeconds
                };
                var connectionString = connectionStringBuilder.ConnectionString;
                // Execute the ExecuteNonQueryAsync within a new connection
                await using var connection = new SqlConnection(connectionString);

                await connection.OpenAsync(cancellationToken);
                if (useTransaction)
                    transaction = connection.BeginTransaction();
                for (int i = 0; i < sqlStatements.Length; i++)
                {
                    var sqlStatement = sqlStatements[i];
                    // The command is disposed at the end of each loop iteration, while the
                    // connection stays open for the next statement.
                    await using var command = connection.CreateCommand();
                    command.CommandType = CommandType.Text;
                    command.CommandText = sqlStatement;
        
                    // The timeout is set on each command, so every statement gets the full limit
                    // rather than sharing it.
                    command.CommandTimeout = commandTimeoutSeconds;
                    // Every command must be enlisted in the open transaction; SqlClient rejects a
                    // command that is missing it while a transaction is pending on the connection.
                    if (useTransaction)
                        command.Transaction = transaction;

                 
                    if (!(connection.State == ConnectionState.Open)) await connection.OpenAsync(cancellationToken);

                    numRecordsAffected[i] = await command.ExecuteNonQueryAsync(cancellationToken);


                }
   

                // The commit happens once, after the last statement, so any failure leaves every
                // statement uncommitted.
                if (useTransaction)
                    transaction!.Commit();


            }
            catch
            {
                // Disposing the connection has already rolled back a transaction it holds.
                if (useTransaction && transaction?.Connection is not null)
                {
                    transaction.Rollback();
                }
                throw;
            }
            
            // By this point the connection's scope has ended, so it is already closed before the
            // counts are returned.
            return numRecordsAffected;

        }

    }
}
