/*
 * Answers table-style queries and schema requests against one LiteDB file and returns rows as
 * dictionaries keyed by field name. Each query or schema call opens its own LiteDatabase through
 * GetDatabase, works on a thread-pool task and disposes the database before returning, so no
 * connection lives between calls. For row queries, the where-expression tree is translated into a
 * LiteDB BsonExpression and run inside LiteDB. The matched documents are converted to plain .NET
 * values, and grouping, ordering, offset, limit and column selection then run in memory in that
 * order. Column metadata comes from the first document of a collection, and the stored procedure
 * and raw SQL members throw NotSupportedException.
 */
using TELTATRO.Data.Core.DataSource;
using TELTATRO.Data.Core;
using TELTATRO.Data.Core.WhereExpressions;
using TELTATRO.Data.Core.OrderByClauses;
using LiteDB;

namespace TELTATRO.Data.LiteDB
{
    /// <summary>
    /// Holds only the file path and a list of LIKE filters; nothing opened by one call stays open
    /// for the next.
    /// </summary>
    public class LiteDBDataSource : IDataSource, IAsyncDisposable
    {
        /// <summary>
        /// Path of the LiteDB file that every call opens afresh.
        /// </summary>
        private readonly string _databasePath;
        /// <summary>
        /// LIKE patterns to apply after load. The query builder hands every pattern to LiteDB as a
        /// LIKE expression, so it records none here.
        /// </summary>
        private readonly List<(string ColumnName, string Pattern)> _pendingLikeFilters = new();

        public LiteDBDataSource(string databasePath)
        {
            // A null path fails here at construction, before any database is opened.
            _databasePath = databasePath ?? throw new ArgumentNullException(nameof(databasePath));
        }

        private ILiteDatabase GetDatabase()
        {
            // The path is wrapped in double quotes inside the connection string, and journal=false
            // turns off LiteDB's journal for this connection.
            var connectionString = $"filename=\"{_databasePath}\";journal=false;";
            // Returns a new instance on each call; every caller in this class disposes it with
            // using.
            return new LiteDatabase(connectionString);
        }

        public async Task<IEnumerable<ColumnInformation>> GetColumnDefinitions(string tableName, CancellationToken cancellationToken = default)
        {
            // The token goes to Task.Run, so it can only stop the work before the task starts; the
            // lambda itself never checks it.
            return await Task.Run(() =>
            {
                using var db = GetDatabase();
                
                // A missing collection yields an empty column list rather than an error.
                if (!db.CollectionExists(tableName))
                    return Enumerable.Empty<ColumnInformation>();

                var collection = db.GetCollection(tableName);
                // Only the first document is read, so fields that appear only in later documents
                // are not reported, and each type comes from that one document's value.
                var sampleDoc = collection.FindAll().FirstOrDefault();
                
                // A collection that exists but holds no documents also reports no columns.
                if (sampleDoc == null)
                    return Enumerable.Empty<ColumnInformation>();

                var columns = new List<ColumnInformation>();
                foreach (var key in sampleDoc.Keys)
                {
                    var value = sampleDoc[key];
                    // These two helpers test the BSON cases in the same order as ConvertBsonValue,
                    // so for the cases they share the reported type matches what GetData returns
                    // for that field.
                    var dotNetType = GetDotNetType(value);
                    var dataType = GetBsonTypeName(value);

                    // Every column is reported as nullable with no length, precision or scale,
                    // since none of these can be read from a single sample value.
                    columns.Add(new ColumnInformation(
                        name: key,
                        dataType: dataType,
                        isNullable: true,
                        charMaxLength: null,
                        numericPrecision: null,
                        numericScale: null,
                        dotNetType: dotNetType
                    ));
                }

                return columns;
            }, cancellationToken);
        }

        public Task<IEnumerable<ColumnInformation>> GetStoredProcedureColumnDefinitions(string storedProcedureName, CancellationToken cancellationToken = default)
        {
            // These members throw synchronously when called rather than returning a faulted task.
            throw new NotSupportedException("LiteDB does not support stored procedures");
        }

        public Task<IEnumerable<ColumnInformation>> GetStoredProcedureColumnDefinitionsWithParameterDefaults(string storedProcedureName, IDictionary<string, object> parameterDefaults, CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("LiteDB does not support stored procedures");
        }

        public Task<IEnumerable<IDictionary<string, object>>> ExecuteStoredProcedure(StoredProcedureQueryRequest storedProcedureQueryRequest, CancellationToken cancellationToken)
        {
            throw new NotSupportedException("LiteDB does not support stored procedures");
        }

        public Task<int[]> ExecuteRawSQLNonQuery(string[] sqlStatements, bool useTransaction, CancellationToken cancellationToken, int commandTimeoutSeconds = 30)
        {
            throw new NotSupportedException("LiteDB does not support raw SQL execution. Use LiteDB query syntax instead.");
        }

        public async Task<IEnumerable<IDictionary<string, object>>> GetData(QuerySpecification querySpecification, CancellationToken cancellationToken)
        {
            return await Task.Run(() =>
            {
                using var db = GetDatabase();
                // The from-expression names the LiteDB collection to read.
                var collectionName = querySpecification.FromDataListExpression.FromDataList;

                // A query on a missing collection returns no rows instead of throwing.
                if (!db.CollectionExists(collectionName))
                    return Enumerable.Empty<IDictionary<string, object>>();

                var collection = db.GetCollection(collectionName);
                
                // Clear pending LIKE filters before building new query
                _pendingLikeFilters.Clear();
                
                // Apply filters
                IEnumerable<BsonDocument> query = collection.FindAll();

                // With no where-expression, every document in the collection is read.
                if (querySpecification.WhereExpression != null)
                {
                    // A null result means no part of the filter translated, and the query falls
                    // back to every document. Unknown expression types are dropped this way, not
                    // rejected; comparisons with unknown operators are rejected.
                    var liteDbQuery = BuildLiteDBQuery(querySpecification.WhereExpression);
                    if (liteDbQuery != null)
                    {
                        // This enumerable is lazy; it is consumed by the ToList below while the
                        // database is still open, and moving that enumeration past the using scope
                        // would read from a disposed database.
                        query = collection.Find(liteDbQuery);
                    }
                }

                // Convert to dictionary
                var results = query.Select(doc => ConvertBsonDocumentToDictionary(doc)).ToList();

                // Apply LIKE filters that couldn't be done in LiteDB Query
                if (_pendingLikeFilters.Any())
                {
                    foreach (var (columnName, pattern) in _pendingLikeFilters)
                    {
                        // Each filter narrows the result of the previous one, so several patterns
                        // combine as AND.
                        results = ApplyLikeFilter(results, columnName, pattern).ToList();
                    }
                    _pendingLikeFilters.Clear();
                }

                // Apply GROUP BY (distinct on grouped columns)
                if (querySpecification.GroupByColumns != null && querySpecification.GroupByColumns.Any())
                {
                    // Grouping runs before ordering and paging, so offset and limit count grouped
                    // rows.
                    results = ApplyGroupBy(results, querySpecification).ToList();
                }

                // Apply ORDER BY
                if (querySpecification.OrderByColumns != null && querySpecification.OrderByColumns.Any())
                {
                    results = ApplyOrderBy(results, querySpecification.OrderByColumns).ToList();
                }

                // Apply OFFSET and LIMIT
                if (querySpecification.OffsetRowCount.HasValue)
                {
                    // Offset runs before limit: with offset 10 and limit 5, rows 11 to 15 of the
                    // ordered result are returned. Following Skip and Take, a negative offset
                    // skips nothing and a negative limit returns no rows.
                    results = results.Skip(querySpecification.OffsetRowCount.Value).ToList();
                }

                if (querySpecification.MaxResultsCount.HasValue)
                {
                    results = results.Take(querySpecification.MaxResultsCount.Value).ToList();
                }

                // Select specific columns
                if (querySpecification.SelectColumns != null && !querySpecification.SelectColumns.Contains("*"))
                {
                    // Projection comes last, so grouping and ordering can use columns that are
                    // then dropped. A selected column that a row lacks is left out rather than set
                    // to null, and a list containing "*" anywhere keeps every column.
                    results = results.Select(row =>
                    {
                        var filteredRow = new Dictionary<string, object>();
                        foreach (var col in querySpecification.SelectColumns)
                        {
                            if (row.ContainsKey(col))
                            {
                                filteredRow[col] = row[col];
                            }
                        }
                        return (IDictionary<string, object>)filteredRow;
                    }).ToList();
                }

                return results;
            }, cancellationToken);
        }

        /// <summary>
        /// Runs the scalar request as a one-column row query, fetching a single row when no limit
        /// is given, and returns that column from the first row, or null when no row matches or the
        /// row lacks the field.
        /// </summary>
        public async Task<object> GetData(ScalarQuerySpecification querySpecification, CancellationToken cancellationToken)
        {
            // Convert ScalarQuerySpecification to QuerySpecification
            var regularQuerySpec = new QuerySpecification
            {
                SelectColumns = new[] { querySpecification.SelectColumn },
                FromDataListExpression = querySpecification.FromDataListExpression,
                WhereExpression = querySpecification.WhereExpression,
                GroupByColumns = querySpecification.GroupByColumns,
                OrderByColumns = querySpecification.OrderByColumns,
                OffsetRowCount = querySpecification.OffsetRowCount,
                MaxResultsCount = querySpecification.MaxResultsCount ?? 1
            };

            var results = await GetData(regularQuerySpec, cancellationToken);
            var firstRow = results.FirstOrDefault();

            if (firstRow == null)
                return null;

            // A field that is present but holds null also gives null, so a caller cannot tell it
            // apart from an empty result.
            return firstRow.ContainsKey(querySpecification.SelectColumn) 
                ? firstRow[querySpecification.SelectColumn] 
                : null;
        }

        /// <summary>
        /// Translates a where-expression tree into a LiteDB query.
        /// </summary>
        private BsonExpression? BuildLiteDBQuery(WhereExpression whereExpression)
        {
            // Each supported node type maps to one LiteDB query; any other type reaches the final
            // return and yields null.
            if (whereExpression is ComparisonExpression compExpression)
            {
                var value = ParseValue(compExpression.RightHandClause);

                // Operators are matched case-insensitively. A null or unlisted operator reaches
                // the discard arm and throws, which aborts the whole GetData call.
                return compExpression.Operator?.ToLower() switch
                {
                    "=" => Query.EQ(compExpression.LeftHandClause, value),
                    "!=" or "<>" => Query.Not(compExpression.LeftHandClause, value),
                    ">" => Query.GT(compExpression.LeftHandClause, value),
                    ">=" => Query.GTE(compExpression.LeftHandClause, value),
                    "<" => Query.LT(compExpression.LeftHandClause, value),
                    "<=" => Query.LTE(compExpression.LeftHandClause, value),
                    _ => throw new ArgumentException($"Operator '{compExpression.Operator}' is not supported")
                };
            }
            else if (whereExpression is WhereExpressionGroup groupExpression)
            {
                // Parts that fail to translate are dropped from the group. In an AND group that
                // widens the match; in an OR group it narrows it. A single part left stands alone,
                // since And and Or need at least two.
                var expressions = groupExpression.Expressions
                    .Select(BuildLiteDBQuery)
                    .Where(q => q != null)
                    .ToArray();

                if (expressions.Length == 0)
                    return null;
                if (expressions.Length == 1)
                    return expressions[0];

                // Any group operator other than AND in any letter case, including a null operator,
                // combines its parts with Or.
                return groupExpression.Operator?.ToUpper() == "AND"
                    ? Query.And(expressions!)
                    : Query.Or(expressions!);
            }
            else if (whereExpression is InExpression inExpression)
            {
                // Each choice is typed on its own by ParseValue, so one list can mix numbers and
                // text.
                var values = inExpression.Choices.Select(ParseValue);
                return Query.In(inExpression.ColumnName, values);
            }
            else if (whereExpression is IsNullExpression isNullExpression)
            {
                // IS NULL and IS NOT NULL become plain equality and inequality tests against
                // BsonValue.Null.
                return Query.EQ(isNullExpression.ColumnName, BsonValue.Null);
            }
            else if (whereExpression is IsNotNullExpression isNotNullExpression)
            {
                return Query.Not(isNotNullExpression.ColumnName, BsonValue.Null);
            }
            else if (whereExpression is LikeExpression likeExpression)
            {
                // LiteDB doesn't have direct LIKE support in fluent API
                // Convert LIKE pattern to appropriate query
                var pattern = likeExpression.Pattern;
                
                // A pattern of only percent signs matches every document. A pattern with percent
                // signs at both ends is sent to Contains, which builds a LiteDB LIKE around the
                // inner text as typed, so an underscore or percent sign inside it is a wildcard.
                if (pattern.StartsWith("%") && pattern.EndsWith("%"))
                {
                    // Contains
                    var searchText = pattern.Trim('%');
                    // Example: "%" or "%%" trims to an empty string and takes this branch, while
                    // "%ab%" sends "ab" to Contains.
                    if (string.IsNullOrEmpty(searchText))
                        return Query.GTE("_id", BsonValue.MinValue); // Match all
                    
                    // Use LiteDB Contains for basic wildcard matches
                    return Query.Contains(likeExpression.ColumnName, searchText);
                }
                else if (!pattern.StartsWith("%") && pattern.EndsWith("%"))
                {
                    // Starts with
                    var searchText = pattern.TrimEnd('%');
                    // Example: "ab%" becomes StartsWith("ab"); only trailing percent signs are
                    // trimmed, so "ab%%" gives the same query.
                    return Query.StartsWith(likeExpression.ColumnName, searchText);
                }
                else if (pattern.StartsWith("%") && !pattern.EndsWith("%"))
                {
                    // Ends with - LiteDB doesn't have EndsWith in Query API, so the pattern goes
                    // to LiteDB's LIKE operator, which also keeps it right inside an OR group.
                    return BsonExpression.Create($"{likeExpression.ColumnName} LIKE {new BsonValue(pattern)}");
                }
                else if (pattern.Contains("%") || pattern.Contains("_"))
                {
                    // Complex pattern - LiteDB's LIKE operator matches % and _ anywhere
                    return BsonExpression.Create($"{likeExpression.ColumnName} LIKE {new BsonValue(pattern)}");
                }
                else
                {
                    // No wildcards - exact match
                    return Query.EQ(likeExpression.ColumnName, new BsonValue(pattern));
                }
            }

            return null;
        }

        /// <summary>
        /// Filters already converted rows in memory with a SQL-style pattern, ignoring case. Only
        /// rows whose column holds a string can pass, so rows with a missing, null or non-string
        /// value are dropped.
        /// </summary>
        private IEnumerable<IDictionary<string, object>> ApplyLikeFilter(IEnumerable<IDictionary<string, object>> data, string columnName, string pattern)
        {
            // A leading percent sign alone becomes an EndsWith test: "%.txt" keeps "notes.txt" and
            // "NOTES.TXT".
            if (pattern.StartsWith("%") && !pattern.EndsWith("%"))
            {
                // Ends with - post-filter
                var searchText = pattern.TrimStart('%');
                return data.Where(row => 
                    row.ContainsKey(columnName) && 
                    row[columnName] is string str && 
                    str.EndsWith(searchText, StringComparison.OrdinalIgnoreCase));
            }
            else if (pattern.Contains("%") || pattern.Contains("_"))
            {
                // Complex pattern - convert SQL LIKE pattern to regex
                var regexPattern = "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
                    .Replace("%", ".*")
                    .Replace("_", ".") + "$";
                
                // Regex.Escape leaves % and _ untouched, so the replacements still find them:
                // "a_b%" becomes ^a.b.*$, which matches "axb" and "AXBYZ" but not "xab".
                var regex = new System.Text.RegularExpressions.Regex(regexPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                
                return data.Where(row => 
                    row.ContainsKey(columnName) && 
                    row[columnName] is string str && 
                    regex.IsMatch(str));
            }
            
            // A pattern with neither % nor _ filters nothing here.
            return data;
        }

        /// <summary>
        /// Converts a right-hand literal to a typed BsonValue. The first parse that succeeds
        /// decides the type, so "1" becomes Int32, "true" becomes Boolean, and a quoted '42' is
        /// also numeric once its quotes are removed. A quoted number with a leading zero, such
        /// as '007', stays text.
        /// </summary>
        private BsonValue ParseValue(string value)
        {
            // A null reference or the word null in any letter case means BsonValue.Null. A quoted
            // 'null' is tested before its quotes are stripped, so it passes this check and ends up
            // as the text "null".
            if (value == null || value.ToLower() == "null")
                return BsonValue.Null;

            // Remove quotes if present
            if ((value.StartsWith("'") && value.EndsWith("'")) || 
                (value.StartsWith("\"") && value.EndsWith("\"")))
            {
                value = value.Substring(1, value.Length - 2);
                if (value.Length > 1 && value[0] == '0' && value.All(char.IsDigit))
                    return new BsonValue(value);
            }

            // Try to parse as different types
            if (bool.TryParse(value, out bool boolVal))
                return new BsonValue(boolVal);

            // Order matters: int is tried before long and long before double, so "5" becomes
            // Int32, "3000000000" becomes Int64 and "2.5" becomes Double. These parses use the
            // current culture.
            if (int.TryParse(value, out int intVal))
                return new BsonValue(intVal);

            if (long.TryParse(value, out long longVal))
                return new BsonValue(longVal);

            if (double.TryParse(value, out double doubleVal))
                return new BsonValue(doubleVal);

            if (DateTime.TryParse(value, out DateTime dateVal))
                return new BsonValue(dateVal);

            if (Guid.TryParse(value, out Guid guidVal))
                return new BsonValue(guidVal);

            // Text that no parse accepts stays as the unquoted string.
            return new BsonValue(value);
        }

        private IDictionary<string, object> ConvertBsonDocumentToDictionary(BsonDocument doc)
        {
            var dict = new Dictionary<string, object>();
            foreach (var key in doc.Keys)
            {
                // Nested values go through ConvertBsonValue, so embedded documents and arrays are
                // converted all the way down.
                dict[key] = ConvertBsonValue(doc[key]);
            }
            return dict;
        }

        private object? ConvertBsonValue(BsonValue value)
        {
            // The checks run in a fixed order and the first match decides the .NET type. Arrays
            // become lists and embedded documents become dictionaries, converted recursively.
            if (value == null || value.IsNull)
                return null;

            if (value.IsBoolean)
                return value.AsBoolean;
            if (value.IsInt32)
                return value.AsInt32;
            if (value.IsInt64)
                return value.AsInt64;
            if (value.IsDouble)
                return value.AsDouble;
            if (value.IsDecimal)
                return value.AsDecimal;
            if (value.IsString)
                return value.AsString;
            if (value.IsDateTime)
                return value.AsDateTime;
            if (value.IsGuid)
                return value.AsGuid;
            if (value.IsArray)
                return value.AsArray.Select(ConvertBsonValue).ToList();
            if (value.IsDocument)
                return ConvertBsonDocumentToDictionary(value.AsDocument);

            // Any other BSON type, such as ObjectId, is returned as LiteDB's raw value.
            return value.RawValue;
        }

        /// <summary>
        /// Works as DISTINCT over the group columns: each group keeps its first row whole, with no
        /// aggregation, and groups come out in order of first appearance.
        /// </summary>
        private IEnumerable<IDictionary<string, object>> ApplyGroupBy(IEnumerable<IDictionary<string, object>> data, QuerySpecification querySpecification)
        {
            var grouped = data.GroupBy(row =>
            {
                // The key is each group column's text joined with "|". Rows {A=1,B=x} and
                // {A=1,B=y} grouped by A share the key "1", so only the first row survives. A
                // missing column, a null value and the text "null" all give the same key part.
                return string.Join("|", querySpecification.GroupByColumns.Select(col =>
                    row.ContainsKey(col) ? (row[col]?.ToString() ?? "null") : "null"));
            });

            return grouped.Select(g => g.First());
        }

        /// <summary>
        /// Builds a multi-key sort: the first column uses OrderBy and each later column uses
        /// ThenBy, so later columns only break ties.
        /// </summary>
        private IEnumerable<IDictionary<string, object>> ApplyOrderBy(IEnumerable<IDictionary<string, object>> data, OrderByClauseColumn[] orderByColumns)
        {
            IOrderedEnumerable<IDictionary<string, object>>? ordered = null;

            for (int i = 0; i < orderByColumns.Length; i++)
            {
                // column is declared inside the loop body, so each lambda captures its own column.
                // Reading orderByColumns[i] inside the lambdas instead would use i after the loop
                // has ended and fail when the sort is enumerated.
                var column = orderByColumns[i];
                if (i == 0)
                {
                    // Keys are compared as object with the default comparer. A missing column
                    // counts as null, which sorts first when ascending and last when descending.
                    ordered = column.Direction == OrderByDirection.Asc
                        ? data.OrderBy(row => row.ContainsKey(column.ColumnName) ? row[column.ColumnName] : null)
                        : data.OrderByDescending(row => row.ContainsKey(column.ColumnName) ? row[column.ColumnName] : null);
                }
                else
                {
                    ordered = column.Direction == OrderByDirection.Asc
                        ? ordered.ThenBy(row => row.ContainsKey(column.ColumnName) ? row[column.ColumnName] : null)
                        : ordered.ThenByDescending(row => row.ContainsKey(column.ColumnName) ? row[column.ColumnName] : null);
                }
            }

            // An empty column list leaves the rows in their original order.
            return ordered ?? data;
        }

        /// <summary>
        /// Maps a sample value to the .NET type that ConvertBsonValue produces for it; null and
        /// unlisted BSON types report object.
        /// </summary>
        private Type GetDotNetType(BsonValue value)
        {
            if (value == null || value.IsNull)
                return typeof(object);
            if (value.IsBoolean)
                return typeof(bool);
            if (value.IsInt32)
                return typeof(int);
            if (value.IsInt64)
                return typeof(long);
            if (value.IsDouble)
                return typeof(double);
            if (value.IsDecimal)
                return typeof(decimal);
            if (value.IsString)
                return typeof(string);
            if (value.IsDateTime)
                return typeof(DateTime);
            if (value.IsGuid)
                return typeof(Guid);
            if (value.IsArray)
                return typeof(List<object>);
            if (value.IsDocument)
                return typeof(Dictionary<string, object>);
            
            return typeof(object);
        }

        /// <summary>
        /// Gives the lowercase label used as the column's data type. Unlike GetDotNetType it names
        /// binary, and anything else is "unknown".
        /// </summary>
        private string GetBsonTypeName(BsonValue value)
        {
            if (value == null || value.IsNull)
                return "null";
            if (value.IsBoolean)
                return "boolean";
            if (value.IsInt32)
                return "int32";
            if (value.IsInt64)
                return "int64";
            if (value.IsDouble)
                return "double";
            if (value.IsDecimal)
                return "decimal";
            if (value.IsString)
                return "string";
            if (value.IsDateTime)
                return "datetime";
            if (value.IsGuid)
                return "guid";
            if (value.IsArray)
                return "array";
            if (value.IsDocument)
                return "document";
            if (value.IsBinary)
                return "binary";
            
            return "unknown";
        }

        /// <summary>
        /// Nothing is held open between calls, so disposal has nothing to release and completes
        /// synchronously.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            GC.SuppressFinalize(this);
            return ValueTask.CompletedTask;
        }
    }
}
