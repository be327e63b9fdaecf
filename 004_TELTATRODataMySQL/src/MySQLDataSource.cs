/*
 * Reads MySQL metadata and runs queries against the database named by one connection string. Table
 * column definitions come from INFORMATION_SCHEMA.COLUMNS. Stored procedure column definitions
 * come from the result schema of a real call made with placeholder arguments inside a transaction
 * that is rolled back. Both paths map a MySQL type name to a .NET type through GetColumnType.
 * Every public method opens and disposes its own connection, so the only shared state is the
 * connection string and the default schema parsed from it.
 */
using Dapper;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using NodaTime;
using TELTATRO.Common;
using TELTATRO.Data.Core;
using TELTATRO.Data.Core.DataSource;
using System.Data;
using System.Data.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRO.Data.MySQL;
public class MySQLDataSource : IDataSource, IAsyncDisposable
{
    private readonly string _databaseConnectionString;
    /// <summary>
    /// Default schema, taken from the Database part of the connection string; metadata lookups use
    /// it whenever the given name carries no "schema." prefix.
    /// </summary>
    private string _schemaName;

    /// <summary>
    /// The builder parses the string here, so a malformed connection string fails at construction
    /// rather than at the first query; a null string throws ArgumentNullException.
    /// </summary>
    public MySQLDataSource(string connectionString)
    {
        _databaseConnectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));

        // Extract the database name from the connection string
        _schemaName = new MySqlConnector.MySqlConnectionStringBuilder(_databaseConnectionString).Database;
    }

    /// <summary>
    /// Returns one ColumnInformation per column in ordinal order. A table that does not exist in
    /// the schema yields an empty list, not an error. For example, "sales.orders" looks up table
    /// "orders" in schema "sales", while "orders" looks it up in _schemaName.
    /// </summary>
    public async Task<IEnumerable<ColumnInformation>> GetColumnDefinitions(string tableName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(tableName)) throw new ArgumentNullException(nameof(tableName));
        if (string.IsNullOrEmpty(_databaseConnectionString)) throw new ArgumentNullException(nameof(_databaseConnectionString));

        var schemaName = _schemaName;
        var parts = tableName?.Split('.');
        string table;

        // Only the first two dot-separated parts are used, so "a.b.c" looks up table "b" in schema
        // "a".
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

        await using var connection = new MySqlConnection(_databaseConnectionString);

        await using MySqlCommand command = connection.CreateCommand();

        command.CommandText = @"SELECT c.COLUMN_NAME, c.ORDINAL_POSITION, c.DATA_TYPE, c.IS_NULLABLE, 
                                    c.CHARACTER_MAXIMUM_LENGTH, c.NUMERIC_PRECISION, c.NUMERIC_SCALE 
                                   FROM INFORMATION_SCHEMA.COLUMNS as c 
                                   WHERE table_name = @tableName AND table_schema = @schemaName 
                                   ORDER BY c.ORDINAL_POSITION";

        // Both names travel as parameters rather than being spliced into the SQL text.
        command.Parameters.AddWithValue("@tableName", table);
        command.Parameters.AddWithValue("@schemaName", schemaName);

        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The counter walks the columns in SELECT-list order, so reordering or adding columns
            // in the query needs the reads below changed to match.
            var i = -1;
            string dbColumnName = reader.GetString(++i);
            int columnNumber = reader.GetInt32(++i);
            string dbColumnType = reader.GetString(++i);
            // INFORMATION_SCHEMA reports nullability as the text "YES" or "NO"; any other value
            // counts as not nullable.
            bool dbIsNullable = reader.GetString(++i) == "YES";
            // CHARACTER_MAXIMUM_LENGTH is an unsigned bigint; longtext and longblob report more
            // than int holds and are capped at int.MaxValue.
            int? dbCharMaxLength = reader.IsDBNull(++i) ? null : (int)Math.Min(reader.GetInt64(i), int.MaxValue);
            byte? dbNumericPrecision = reader.IsDBNull(++i) ? null : reader.GetByte(i);
            // Scale is read as an int and narrowed to byte; Convert.ToByte throws
            // OverflowException for values above 255.
            byte? dbNumericScale = reader.IsDBNull(++i) ? null : Convert.ToByte(reader.GetInt32(i));
            // DATA_TYPE holds the bare type name, such as "varchar" rather than "varchar(50)",
            // which is the form GetColumnType's switch matches.
            Type columnType = GetColumnType(dbColumnType, dbIsNullable);

            columns.Add(new ColumnInformation(
                name: dbColumnName,
                dataType: dbColumnType,
                isNullable: dbIsNullable,
                charMaxLength: dbCharMaxLength,
                numericPrecision: dbNumericPrecision,
                numericScale: dbNumericScale,
                dotNetType: columnType));
        }

        return columns;
    }

    /// <summary>
    /// With no defaults, every input parameter gets the type-based placeholder from
    /// GetDefaultValueForType.
    /// </summary>
    public async Task<IEnumerable<ColumnInformation>> GetStoredProcedureColumnDefinitions(string storedProcedureName, CancellationToken cancellationToken = default)
    {
        // Call the internal method without any parameter defaults
        return await GetStoredProcedureColumnDefinitionsInternal(storedProcedureName, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Keys are matched against parameter names as INFORMATION_SCHEMA.PARAMETERS stores them; a
    /// matching entry replaces the type-based placeholder for that parameter, even when its value
    /// is null.
    /// </summary>
    public async Task<IEnumerable<ColumnInformation>> GetStoredProcedureColumnDefinitionsWithParameterDefaults(string storedProcedureName, IDictionary<string, object> parameterDefaults, CancellationToken cancellationToken = default)
    {
        // Call the internal method with the provided parameter defaults
        return await GetStoredProcedureColumnDefinitionsInternal(storedProcedureName, parameterDefaults, cancellationToken);
    }

    /// <summary>
    /// Learns the result shape by running the procedure for real with placeholder arguments, then
    /// reading the schema of its first result set. Everything runs in a ReadUncommitted transaction
    /// that the finally block rolls back, whether the call succeeds or throws. The parameter list
    /// is read first on a separate connection, so the procedure's own connection opens only after
    /// that lookup finishes.
    /// </summary>
    private async Task<IEnumerable<ColumnInformation>> GetStoredProcedureColumnDefinitionsInternal(
        string storedProcedureName,
        IDictionary<string, object> parameterDefaults = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(storedProcedureName)) throw new ArgumentNullException(nameof(storedProcedureName));
        if (string.IsNullOrEmpty(_databaseConnectionString)) throw new ArgumentNullException(nameof(_databaseConnectionString));

        var schemaName = _schemaName;
        var parts = storedProcedureName?.Split('.');
        string procedure;

        // Schema-qualified names split the same way as in GetColumnDefinitions. The parameter
        // lookup uses the split names, and the call uses the name as given.
        if (parts.Length > 1)
        {
            schemaName = parts[0];
            procedure = parts[1];
        }
        else
        {
            procedure = parts[0];
        }

        // Get the parameter information from the information schema
        var spParameters = await GetStoredProcedureParameters(schemaName, procedure, cancellationToken).ConfigureAwait(false);
        var columns = new List<ColumnInformation>();
        await using var connection = new MySqlConnection(_databaseConnectionString);

        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // Begin a transaction that will be rolled back to prevent actual changes
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.ReadUncommitted, cancellationToken).ConfigureAwait(false);

        try
        {
            // Create a command with the transaction
            await using MySqlCommand command = connection.CreateCommand();
            command.Transaction = transaction;

            command.CommandType = CommandType.StoredProcedure;
            // CommandText keeps the name exactly as the caller gave it, schema prefix included,
            // while the parameter lookup above used the split parts.
            command.CommandText = storedProcedureName;

            // Add dummy parameters with appropriate types based on procedure definition
            foreach (var param in spParameters)
            {
                // INOUT parameters count as inputs here and receive a placeholder or caller value;
                // only pure OUT parameters start as DBNull.
                var parameter = new MySqlParameter
                {
                    ParameterName = param.Name,
                    Direction = param.Direction,
                    // For input parameters, use the provided default value or a reasonable default based on type
                    // For output parameters, prepare to receive the value
                    Value = param.Direction == ParameterDirection.Output
                           ? DBNull.Value
                           : GetDefaultValueForType(param.DataType, param.Name, parameterDefaults)
                };

                command.Parameters.Add(parameter);
            }


            // Execute the command and get schema table
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // The schema table describes only the first result set; when it is null, the method
            // returns an empty list.
            DataTable schemaTable = await reader.GetSchemaTableAsync(cancellationToken).ConfigureAwait(false);
            if (schemaTable != null)
            {
                foreach (DataRow row in schemaTable.Rows)
                {
                    string? dbColumnName = row["ColumnName"]?.ToString();
                    // A missing or non-boolean AllowDBNull value is treated as nullable.
                    bool dbIsNullable = row["AllowDBNull"] as bool? ?? true;
                    // The as-cast yields null whenever the boxed size is not an int.
                    int? dbCharMaxLength = row["ColumnSize"] as int?;
                    byte? dbNumericPrecision = row["NumericPrecision"] == DBNull.Value ? null : Convert.ToByte(row["NumericPrecision"]);
                    byte? dbNumericScale = row["NumericScale"] == DBNull.Value ? null : Convert.ToByte(row["NumericScale"]);

                    // Map .NET types to our TELTATRO data types
                    Type dataType = row["DataType"] as Type ?? typeof(object);
                    // The CLR type from the schema table is mapped back to a MySQL type name and
                    // then forward to a .NET type, so both metadata paths share GetColumnType. For
                    // example, a decimal column gives "decimal" and then decimal, or decimal? when
                    // nullable.
                    string dbColumnType = GetMySqlTypeFromClrType(dataType);
                    Type columnType = GetColumnType(dbColumnType, dbIsNullable);

                    // Length is kept only for string and byte[] columns.
                    if (columnType != typeof(string) && columnType != typeof(byte[]))
                    {
                        dbCharMaxLength = null; // Clear character length for numeric and date/time types
                    }

                    // Date and datetime columns carry no precision or scale in the returned
                    // definition.
                    if (columnType == typeof(DateTime) || columnType == typeof(DateTime?) || columnType == typeof(LocalDate) || columnType == typeof(LocalDate?))
                    {
                        dbNumericPrecision = null;
                        dbNumericScale = null;
                    }

                    columns.Add(new ColumnInformation(
                        name: dbColumnName,
                        dataType: dbColumnType,
                        isNullable: dbIsNullable,
                        charMaxLength: dbCharMaxLength,
                        numericPrecision: dbNumericPrecision,
                        numericScale: dbNumericScale,
                        dotNetType: columnType));
                }
            }
        }
        finally
        {
            // Always rollback the transaction
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
        }

        return columns;
    }

    /// <summary>
    /// Lists a routine's parameters in declaration order. PARAMETER_NAME IS NOT NULL drops the row
    /// INFORMATION_SCHEMA uses for a stored function's return value, which has no name.
    /// </summary>
    private async Task<List<StoredProcedureParameterInfo>> GetStoredProcedureParameters(string schemaName, string procedureName, CancellationToken cancellationToken)
    {
        var parameters = new List<StoredProcedureParameterInfo>();

        await using var connection = new MySqlConnection(_databaseConnectionString);
        await using var command = connection.CreateCommand();

        command.CommandText = @"
                SELECT PARAMETER_NAME, PARAMETER_MODE, DATA_TYPE
                FROM INFORMATION_SCHEMA.PARAMETERS
                WHERE SPECIFIC_SCHEMA = @schemaName 
                  AND SPECIFIC_NAME = @procedureName
                  AND PARAMETER_NAME IS NOT NULL
                ORDER BY ORDINAL_POSITION";

        command.Parameters.AddWithValue("@schemaName", schemaName);
        command.Parameters.AddWithValue("@procedureName", procedureName);

        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            string paramName = reader.GetString(0);
            // A missing mode is read as IN.
            string paramMode = reader.IsDBNull(1) ? "IN" : reader.GetString(1);
            string dataType = reader.GetString(2);

            // Any mode other than "OUT" or "INOUT" becomes Input.
            ParameterDirection direction = paramMode switch
            {
                "OUT" => ParameterDirection.Output,
                "INOUT" => ParameterDirection.InputOutput,
                _ => ParameterDirection.Input
            };

            parameters.Add(new StoredProcedureParameterInfo
            {
                Name = paramName,
                Direction = direction,
                DataType = dataType
            });
        }

        return parameters;
    }

    /// <summary>
    /// Produces only type names that GetColumnType recognises. Any unlisted CLR type falls back to
    /// "varchar" and so comes out as string.
    /// </summary>
    private static string GetMySqlTypeFromClrType(Type clrType)
    {
        // Get the MySQL type name that corresponds to the .NET type
        // Using a simplified mapping for common types
        Type underlyingType = Nullable.GetUnderlyingType(clrType) ?? clrType;

        if (underlyingType == typeof(long)) return "bigint";
        if (underlyingType == typeof(ulong)) return "bigint";
        if (underlyingType == typeof(byte[])) return "blob";
        if (underlyingType == typeof(bool)) return "bit";
        if (underlyingType == typeof(DateTime)) return "datetime";
        if (underlyingType == typeof(decimal)) return "decimal";
        if (underlyingType == typeof(double)) return "double";
        if (underlyingType == typeof(float)) return "float";
        if (underlyingType == typeof(int)) return "int";
        if (underlyingType == typeof(uint)) return "int";
        if (underlyingType == typeof(short)) return "smallint";
        if (underlyingType == typeof(ushort)) return "smallint";
        if (underlyingType == typeof(sbyte)) return "tinyint";
        if (underlyingType == typeof(byte)) return "tinyint";
        if (underlyingType == typeof(string)) return "varchar";
        if (underlyingType == typeof(TimeSpan)) return "time";
        if (underlyingType == typeof(Guid)) return "char";

        // Default
        return "varchar";
    }

    /// <summary>
    /// A caller-supplied value takes precedence; otherwise a placeholder is chosen from the
    /// lowercased MySQL type name. For example, "INT" gives 0, "json" gives "{}", and a null or
    /// unlisted type gives DBNull.Value. Key matching follows whatever comparer the caller's
    /// dictionary uses. The "date" and "datetime" placeholders use the local clock.
    /// </summary>
    private static object GetDefaultValueForType(string dataType, string? paramName = null, IDictionary<string, object>? parameterDefaults = null)
    {
        if (parameterDefaults != null && !string.IsNullOrEmpty(paramName) && parameterDefaults.TryGetValue(paramName, out var value))
        {
            return value;
        }

        return dataType?.ToLowerInvariant() switch
        {
            "int" or "integer" or "smallint" or "tinyint" or "mediumint" or "bigint" => 0,
            "decimal" or "numeric" or "float" or "double" or "real" => 0.0,
            "bit" or "bool" or "boolean" => false,
            "date" => DateTime.Today,
            "datetime" or "timestamp" => DateTime.Now,
            "time" => TimeSpan.Zero,
            "year" => DateTime.Now.Year,
            "char" or "varchar" or "text" or "tinytext" or "mediumtext" or "longtext" => string.Empty,
            "binary" or "varbinary" or "blob" or "tinyblob" or "mediumblob" or "longblob" => Array.Empty<byte>(),
            "json" => "{}",
            "enum" or "set" => string.Empty,
            _ => DBNull.Value
        };
    }

    /// <summary>
    /// Holds one row of INFORMATION_SCHEMA.PARAMETERS; the null! initialisers rely on the reader
    /// loop always setting Name and DataType.
    /// </summary>
    private class StoredProcedureParameterInfo
    {
        public string Name { get; set; } = null!;
        public ParameterDirection Direction { get; set; }
        public string DataType { get; set; } = null!;
    }

    /// <summary>
    /// Runs a procedure and returns the rows of its first result set, each row keyed by column
    /// name. SQL NULLs stay DBNull.Value here, unlike in GetData. Two columns with the same name
    /// make ToDictionary throw. Output values are written back onto the request's own parameter
    /// objects, so callers read them from the request after the await.
    /// </summary>
    public async Task<IEnumerable<IDictionary<string, object>>> ExecuteStoredProcedure(StoredProcedureQueryRequest storedProcedureQueryRequest, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(storedProcedureQueryRequest.StoredProcedureName)) throw new ArgumentNullException(nameof(storedProcedureQueryRequest.StoredProcedureName));
        if (string.IsNullOrEmpty(_databaseConnectionString)) throw new ArgumentNullException(nameof(_databaseConnectionString));

        var resultDictionaryRows = new List<Dictionary<string, object>>();

        await using var connection = new MySqlConnection(_databaseConnectionString);
        await using var command = connection.CreateCommand();

        command.CommandType = CommandType.StoredProcedure;
        command.CommandText = storedProcedureQueryRequest.StoredProcedureName;

        foreach (StoredProcedureParameter parameter in storedProcedureQueryRequest.Parameters)
        {
            if (parameter.IsOutputParameter)
            {
                // Output parameters are sent with a value of 0 and no explicit type.
                command.Parameters.Add(new MySqlParameter
                {
                    ParameterName = parameter.Name,
                    Direction = ParameterDirection.Output,
                    Value = 0
                });
            }
            else
            {
                // A null Value is sent as SQL NULL.
                command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
            }
        }

        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        using (MySqlDataReader dr = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await dr.ReadAsync(cancellationToken))
            {
                var rowDictionary = Enumerable.Range(0, dr.FieldCount)
                                   .ToDictionary(dr.GetName, dr.GetValue);
                resultDictionaryRows.Add(rowDictionary);
            }
        }


        // Fetch OUT values only after reader is closed
        foreach (StoredProcedureParameter p in storedProcedureQueryRequest.Parameters.Where(q => q.IsOutputParameter))
        {
            // The lookup is by name, so p.Name must match the name used when the parameter was
            // added above.
            p.Value = command.Parameters[p.Name].Value;
        }


        return resultDictionaryRows;
    }

    /// <summary>
    /// Returns affected-row counts in statement order; a null or empty array returns an empty
    /// result without opening a connection. With a transaction, a failure rolls back every earlier
    /// statement and rethrows. Without one, earlier statements stay applied and the exception still
    /// propagates, so a partly filled array is never returned.
    /// </summary>
    public async Task<int[]> ExecuteRawSQLNonQuery(string[] sqlStatements, bool useTransaction, CancellationToken cancellationToken, int commandTimeoutSeconds = 30)
    {
        if (sqlStatements == null || sqlStatements.Length == 0)
        {
            return Array.Empty<int>();
        }

        // Initialize an array to store the affected rows for each statement
        var affectedRows = new int[sqlStatements.Length];

        // With pooling off, disposing the connection closes it for real. Session state set by
        // these statements, such as variables, therefore cannot leak into later pooled
        // connections.
        var builder = new MySqlConnectionStringBuilder(_databaseConnectionString)
        {
            Pooling = false // Ensuring a fresh connection
        };

        await using var connection = new MySqlConnection(builder.ConnectionString);

        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // Create a transaction object if required
        MySqlTransaction transaction = null;

        if (useTransaction)
        {
            transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        }

        try
        {
            // Iterate over each SQL statement and execute it asynchronously
            for (int i = 0; i < sqlStatements.Length; i++)
            {
                // Statements run one after another on the same connection, so each sees the data
                // and session changes made by the ones before it.
                affectedRows[i] = await ExecuteSingleNonQuery(connection, sqlStatements[i], transaction, commandTimeoutSeconds, cancellationToken).ConfigureAwait(false);
            }

            if (transaction != null)
            {
                // Commit the transaction if all SQL commands were executed successfully
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            if (transaction != null)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            }
            throw;  // Re-throw to preserve the stack trace
        }
        finally
        {
            if (transaction != null)
            {
                // The transaction is disposed on both the success and failure paths.
                await transaction.DisposeAsync();
            }
        }

        return affectedRows;
    }

    /// <summary>
    /// Runs one statement with its own timeout. The limit applies per statement, so three
    /// statements at 30 seconds each may take up to about 90 seconds in total.
    /// </summary>
    private async Task<int> ExecuteSingleNonQuery(MySqlConnection connection, string sqlStatement, MySqlTransaction transaction, int commandTimeoutSeconds, CancellationToken cancellationToken)
    {
        // Create a new command for the current SQL statement
        await using var command = connection.CreateCommand();
        command.CommandType = CommandType.Text;
        command.CommandText = sqlStatement;
        command.CommandTimeout = commandTimeoutSeconds;

        // Attach the transaction to the command
        if (transaction != null)
        {
            command.Transaction = transaction;
        }

        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        }

        // Execute the command asynchronously and return the number of affected rows
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Matches lowercase type names exactly. Unlisted names such as "mediumint" or "enum" give
    /// object. String, byte[] and JValue ignore isNullable because they are reference types. For
    /// example, ("int", true) gives int?, and "float" maps to double, not float.
    /// </summary>
    private Type GetColumnType(string sqlDataType, bool isNullable)
    {
        // MySQL specific datatypes
        return sqlDataType switch
        {
            "bigint" => isNullable ? typeof(long?) : typeof(long),
            "binary" => typeof(byte[]),
            "bit" => isNullable ? typeof(bool?) : typeof(bool),
            "blob" => typeof(byte[]),
            "char" => typeof(string),
            "date" => isNullable ? typeof(LocalDate?) : typeof(LocalDate),
            "datetime" => isNullable ? typeof(DateTime?) : typeof(DateTime),
            "decimal" => isNullable ? typeof(decimal?) : typeof(decimal),
            "double" => isNullable ? typeof(double?) : typeof(double),
            "float" => isNullable ? typeof(double?) : typeof(double),
            "int" => isNullable ? typeof(int?) : typeof(int),
            "json" => typeof(JValue),
            "longblob" => typeof(byte[]),
            "longtext" => typeof(string),
            "mediumblob" => typeof(byte[]),
            "smallint" => isNullable ? typeof(short?) : typeof(short),
            "text" => typeof(string),
            "time" => isNullable ? typeof(TimeSpan?) : typeof(TimeSpan),
            "timestamp" => isNullable ? typeof(DateTime?) : typeof(DateTime),
            "tinyint" => isNullable ? typeof(bool?) : typeof(bool),
            "varbinary" => typeof(byte[]),
            "varchar" => typeof(string),
            _ => typeof(object)
        };
    }

    /// <summary>
    /// Builds SQL text from the query specification and returns every row as a dictionary keyed by
    /// column name, with SQL NULL mapped to null. An empty generated SQL string is rejected before
    /// any connection opens.
    /// </summary>
    public async Task<IEnumerable<IDictionary<string, object>>> GetData(QuerySpecification querySpecification, CancellationToken cancellationToken)
    {
        var generator = new MySQLGenerator();
        var sql = generator.GetSQL(querySpecification);

        if (string.IsNullOrWhiteSpace(sql))
        {
            throw new ArgumentException($"{nameof(querySpecification)} is invalid. Please check the parameter.", nameof(querySpecification));
        }

        if (string.IsNullOrEmpty(_databaseConnectionString))
        {
            throw new ArgumentNullException(nameof(_databaseConnectionString));
        }

        var result = new List<IDictionary<string, object>>();

        await using var connection = new MySqlConnection(_databaseConnectionString);
        await using MySqlCommand command = connection.CreateCommand();

        command.CommandText = sql;
        // Debug.WriteLine runs only in builds that define DEBUG.
        Debug.WriteLine($"TELTATRO.Data::{nameof(MySQLDataSource)}:{nameof(GetData)}: {sql}");

        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // SequentialAccess requires columns to be read in ascending index order, which the
        // Range(0, FieldCount) projection does.
        await using (var dr = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess, cancellationToken).ConfigureAwait(false))
        {
            while (await dr.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                Dictionary<string, object> rowDictionary =
                    Enumerable.Range(0, dr.FieldCount).ToDictionary(dr.GetName,
                        index => dr.IsDBNull(index) ? null : dr.GetTypedValue(index));

                result.Add(rowDictionary);
            }
        }

        return result;
    }
    
    /// <summary>
    /// Returns the first column of the first row. ExecuteScalarAsync gives null when there are no
    /// rows and DBNull.Value when that value is SQL NULL.
    /// </summary>
    public async Task<object> GetData(ScalarQuerySpecification querySpecification, CancellationToken cancellationToken)
    {
        var generator = new MySQLGenerator();
        var sql = generator.GetSQL(querySpecification);

        if (string.IsNullOrWhiteSpace(sql))
        {
            throw new ArgumentException($"{nameof(querySpecification)} is invalid. Please check the parameter.", nameof(querySpecification));
        }

        if (string.IsNullOrEmpty(_databaseConnectionString))
        {
            throw new ArgumentNullException(nameof(_databaseConnectionString));
        }

        await using var connection = new MySqlConnection(_databaseConnectionString);
        await using var command = connection.CreateCommand();

        command.CommandText = sql;
        Debug.WriteLine($"TELTATRO.Data::{nameof(MySQLDataSource)}:{nameof(GetData)}: {sql}");

        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Every connection is opened and disposed inside the method that uses it, so there is nothing
    /// to release here beyond suppressing finalization.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        GC.SuppressFinalize(this);
        await ValueTask.CompletedTask;
    }
}
