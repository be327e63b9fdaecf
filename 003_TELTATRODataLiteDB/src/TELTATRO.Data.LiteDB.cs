using TELTATRO.Common.Logging;
using TELTATRO.Data.Core;
using TELTATRO.Data.Core.DapperContrib;
using LiteDB;
using LiteDB.Engine;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;

namespace TELTATRO.Data.LiteDB
{
    class AboutMe
    {
        public AboutMe()
        {
            // Notes: 
            // To have an entity work with LiteDB, they need ...
            // to implement IPersistableEntityMinimal 
            // to have an _id member with BsonAutoId attribute
        }
    }

    /// <summary>
    /// Default configuration matching original LiteDB implementation for backward compatibility
    /// </summary>
    public static class DefaultConfiguration
    {
        /// <summary>
        /// Default database file name - maintained for backward compatibility
        /// </summary>
        public const string DEFAULT_DATABASE_NAME = "b3_offline.db";

        /// <summary>
        /// Default collection name max length - LiteDB limitation
        /// </summary>
        public const int COLLECTION_NAME_MAX_LENGTH = 30;

        /// <summary>
        /// Default database file path - maintained for backward compatibility
        /// </summary>
        /// <returns></returns>
        public static string GetDefaultDatabasePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "B3Data");
        }
    }

    public static class LiteDBMapperExtensions
    {
        /// <summary>
        /// Configures LiteDB mapper to work with Dapper/Core identifier attributes
        /// </summary>
        public static void ConfigureForIdentifierAttributes()
        {
            // Assigning ResolveMember replaces any previous handler on the global mapper. It must
            // run before the first mapping of an entity type, because the mapper caches entity
            // mappings once built.
            BsonMapper.Global.ResolveMember = (Type type, MemberInfo memberInfo, MemberMapper member) =>
            {
                if (memberInfo is PropertyInfo property)
                {
                    // Check for ExplicitKey attribute (manual ID assignment)
                    if (property.GetCustomAttribute<ExplicitKeyAttribute>() != null)
                    {
                        // A property marked with ExplicitKey is stored as the document id and
                        // keeps the value supplied by the caller.
                        member.FieldName = "_id";
                        member.AutoId = false;
                    }
                    // Check for Key attribute (auto ID generation)
                    else if (property.GetCustomAttribute<KeyAttribute>() != null)
                    {
                        // Key maps to the id as well but lets LiteDB generate the value when it is
                        // empty.
                        member.FieldName = "_id";
                        member.AutoId = true;
                    }
                }
            };
        }
    }

    /// <summary>
    /// LiteDB implementation of ILiteDBManager with thread-safe connection management and database corruption recovery
    /// </summary>
    public class LiteDBManager : ILiteDBManager, IDisposable
    {
        private readonly IErrorLogger _errorLogger;

        // Static shared database connections per database file path
        // Each database uses Lazy<T> for thread-safe one-time initialization
        private static readonly ConcurrentDictionary<string, Lazy<ILiteDatabase>> _sharedDatabases = new ConcurrentDictionary<string, Lazy<ILiteDatabase>>();
        /// <summary>
        /// Counts collection drops per "filePath_collectionName" key; entries persist until a
        /// database reset or an explicit clear.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> _collectionRecoveryAttempts = new ConcurrentDictionary<string, int>();
        private static readonly object _lock = new object();
        /// <summary>
        /// Plain static int updated without interlocking; it counts full file resets across all
        /// instances.
        /// </summary>
        private static int _databaseResetCount = 0;
        private const int MAX_RECOVERY_ATTEMPTS_PER_COLLECTION = 2;
        private const int MAX_DATABASE_RESETS = 3;

        private readonly string _collationName;
        private readonly string _databasePath;
        private readonly string _databaseFilePath;
        private Lazy<ILiteDatabase> _lazyDatabase;

        /// <summary>
        /// Alternative databases are not used by this implementation; this method does nothing.
        /// </summary>
        /// <param name="keepMostRecent">Ignored - kept for interface compatibility</param>
        public void CleanupOldAlternativeDatabases(int keepMostRecent = 1)
        {
        }

        public string DatabasePath => _databasePath;
        public string DatabaseFilePath => _databaseFilePath;

        public LiteDBManager(IErrorLogger errorLogger, string? databaseName = null, string collationName = "en-US/None")
        {
            _errorLogger = errorLogger;
            _collationName = collationName;

            // Generate default path matching original LiteDB implementation
            _databasePath = DefaultConfiguration.GetDefaultDatabasePath();
            string finalDatabaseName = databaseName ?? DefaultConfiguration.DEFAULT_DATABASE_NAME;
            _databaseFilePath = Path.Combine(_databasePath, finalDatabaseName);

            // Ensure database directory exists
            if (!Directory.Exists(_databasePath))
            {
                Directory.CreateDirectory(_databasePath);
            }

            // Initialize Lazy database for this database file path
            InitializeLazyDatabase();
        }

        /// <summary>
        /// Initializes the Lazy database for the current database file path
        /// </summary>
        private void InitializeLazyDatabase()
        {
            // One Lazy per file path is shared by all instances in the process, so the collation
            // of whichever instance first calls Value is used; later instances with a different
            // collation get the existing connection unchanged.
            _lazyDatabase = _sharedDatabases.GetOrAdd(_databaseFilePath, key => new Lazy<ILiteDatabase>(() =>
            {
                // Thread-safe one-time database creation
                lock (_lock)
                {
                    // Creation runs under the same static lock used by reset and shutdown, so a
                    // connection is never opened while those are disposing or deleting the file.
                    return new LiteDatabase(
                        new ConnectionString
                        {
                            Filename = key,
                            Collation = new Collation(_collationName)
                        },
                        null // No custom mapper - use global configuration
                    );
                }
            }, LazyThreadSafetyMode.ExecutionAndPublication));
        }

        /// <summary>
        /// Gets the thread-safe database connection for this database file path
        /// </summary>
        private ILiteDatabase GetDatabase()
        {
            // Another instance on the same file may have reset it and shared a new Lazy.
            if (_sharedDatabases.TryGetValue(_databaseFilePath, out var current)) _lazyDatabase = current;
            return _lazyDatabase.Value;
        }

        #region Core Database Operations

        public void Save<T>(T entity) where T : IPersistableEntityMinimal
        {
            // On corruption the whole lambda runs again after recovery; the id assigned here is
            // kept on the entity, so a retry upserts the same id.
            ExecuteWithRecovery(() =>
            {
                ILiteDatabase db = GetDatabase();
                var collection = db.GetCollection<T>();

                // Generate GUID if not set
                if (entity._id == Guid.Empty)
                    entity._id = Guid.NewGuid();

                collection.Upsert(entity);
            }, typeof(T).Name);
        }

        public T? GetOne<T>(Guid id) where T : IPersistableEntityMinimal
        {
            return this.ExecuteWithRecovery(() =>
            {
                ILiteDatabase db = GetDatabase();
                var collection = db.GetCollection<T>();
                return collection.FindById(id);
            }, typeof(T).Name);
        }

        public IEnumerable<T> GetMany<T>() where T : IPersistableEntityMinimal
        {
            return this.ExecuteWithRecovery(() =>
            {
                ILiteDatabase db = GetDatabase();
                var collection = db.GetCollection<T>();
                return collection.FindAll().ToList();
            }, typeof(T).Name);
        }

        public int GetCount<T>() where T : IPersistableEntityMinimal
        {
            return this.ExecuteWithRecovery(() =>
            {
                ILiteDatabase db = GetDatabase();
                var collection = db.GetCollection<T>();
                return collection.Count();
            }, typeof(T).Name);
        }

        public int GetCount<T>(Expression<Func<T, bool>> predicate) where T : IPersistableEntityMinimal
        {
            return this.ExecuteWithRecovery(() =>
            {
                ILiteDatabase db = GetDatabase();
                var collection = db.GetCollection<T>();
                return collection.Count(predicate);
            }, typeof(T).Name);
        }

        public int GetCount(string collectionName)
        {
            return this.ExecuteWithRecovery(() =>
            {
                ILiteDatabase db = GetDatabase();
                var collection = db.GetCollection(collectionName);
                return collection.Count();
            }, collectionName);
        }

        public bool Delete<T>(T entity) where T : IPersistableEntityMinimal
        {
            return this.ExecuteWithRecovery(() =>
            {
                ILiteDatabase db = GetDatabase();
                var collection = db.GetCollection<T>();
                return collection.Delete(entity._id);
            }, typeof(T).Name);
        }

        public bool DeleteByID<T>(Guid id) where T : IPersistableEntityMinimal
        {
            return this.ExecuteWithRecovery(() =>
            {
                ILiteDatabase db = GetDatabase();
                var collection = db.GetCollection<T>();
                return collection.Delete(id);
            }, typeof(T).Name);
        }

        public IEnumerable<T> Query<T>(Func<T, bool> predicate) where T : IPersistableEntityMinimal
        {
            return this.ExecuteWithRecovery(() =>
            {
                ILiteDatabase db = GetDatabase();
                var collection = db.GetCollection<T>();
                // The predicate is a delegate, not an expression, so every document is loaded and
                // filtered in memory.
                return collection.FindAll().Where(predicate).ToList();
            }, typeof(T).Name);
        }

        public int BulkInsert<T>(IEnumerable<T> entities) where T : IPersistableEntityMinimal
        {
            return this.ExecuteWithRecovery(() =>
            {
                ILiteDatabase db = GetDatabase();
                var collection = db.GetCollection<T>();

                // Prepare entities for insert by generating GUIDs where needed
                foreach (var entity in entities)
                {
                    if (entity._id == Guid.Empty)
                        entity._id = Guid.NewGuid();
                }

                // Insert rather than upsert: an entity whose id already exists makes the bulk call
                // fail.
                return collection.InsertBulk(entities);
            }, typeof(T).Name);
        }

        #endregion

        #region Database Management Operations

        public bool DropCollection<T>() where T : IPersistableEntityMinimal
        {
            // The management operations below bypass ExecuteWithRecovery, so their corruption
            // errors reach the caller without recovery.
            ILiteDatabase db = GetDatabase();
            var collectionName = typeof(T).Name;
            return db.DropCollection(collectionName);
        }

        public void DropAllData()
        {
            ILiteDatabase db = GetDatabase();
            // Names are copied into an array first so the collection list is not enumerated while
            // it is being changed.
            var collectionNames = db.GetCollectionNames().ToArray();
            foreach (var collectionName in collectionNames)
                db.DropCollection(collectionName);
        }

        public bool DatabaseExists()
        {
            return File.Exists(_databaseFilePath);
        }

        public long GetDatabaseSize()
        {
            // A missing file reports size 0, which is also what an unopened database on a new path
            // yields.
            if (!DatabaseExists()) return 0;

            var fileInfo = new FileInfo(_databaseFilePath);
            return fileInfo.Length;
        }

        public long Shrink()
        {
            ILiteDatabase db = GetDatabase();
            // Rebuild is passed the instance collation, so the rebuilt file uses it even if the
            // shared connection was opened with another.
            return db.Rebuild(new RebuildOptions
            {
                Collation = new Collation(_collationName)
            });
        }

        public bool CreateIndex<T>(string fieldName, bool unique = false) where T : IPersistableEntityMinimal
        {
            ILiteDatabase db = GetDatabase();
            var collection = db.GetCollection<T>();
            return collection.EnsureIndex(fieldName, unique);
        }

        public IEnumerable<string> GetCollectionNames()
        {
            ILiteDatabase db = GetDatabase();
            return db.GetCollectionNames().ToList();
        }

        public bool CollectionExists<T>() where T : IPersistableEntityMinimal
        {
            ILiteDatabase db = GetDatabase();
            var collectionName = typeof(T).Name;
            return db.CollectionExists(collectionName);
        }

        /// <summary>
        /// Validates database health and attempts recovery on corruption
        /// </summary>
        public DatabaseHealthStatus CheckHealth()
        {
            try
            {
                ILiteDatabase db = GetDatabase();
                // Listing collection names is the only probe, so a file that opens but has
                // corrupted data pages can still report healthy.
                var collections = db.GetCollectionNames().ToList();

                return new DatabaseHealthStatus
                {
                    IsHealthy = true,
                    CollectionCount = collections.Count,
                    DatabaseSizeBytes = GetDatabaseSize(),
                    Message = "Database is healthy"
                };
            }
            catch (Exception ex)
            {
                _errorLogger.AddToErrorLog(ex, "Database health check failed");
                return new DatabaseHealthStatus
                {
                    IsHealthy = false,
                    Message = $"Database health check failed: {ex.Message}"
                };
            }
        }

        public void Dispose()
        {
            // Shared database connections should not be disposed here
            // They will be disposed when the application shuts down
            // This prevents closing connections used by other instances

            // Suppress garbage collection warning since no cleanup is needed
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes all shared database connections - call this only during application shutdown
        /// </summary>
        public static void DisposeAllSharedDatabases()
        {
            lock (_lock)
            {
                foreach (var kvp in _sharedDatabases)
                {
                    // Only created connections are disposed; touching Value on an uncreated Lazy
                    // would open the file just to close it.
                    if (kvp.Value.IsValueCreated)
                    {
                        try
                        {
                            kvp.Value.Value.Dispose();
                        }
                        catch
                        {
                            // Ignore disposal errors during shutdown
                        }
                    }
                }
                _sharedDatabases.Clear();
                _collectionRecoveryAttempts.Clear();
            }
        }

        /// <summary>
        /// Resets database reset counter - call this when starting fresh or after successful operations
        /// </summary>
        public static void ResetRecoveryCounters()
        {
            // Not synchronized with a reset in progress; a concurrent reset can increment after
            // this sets zero.
            _databaseResetCount = 0;
            _collectionRecoveryAttempts.Clear();
        }

        #endregion

        #region Database Corruption Recovery

        /// <summary>
        /// Executes an operation with automatic corruption detection and recovery
        /// </summary>
        private TResult ExecuteWithRecovery<TResult>(Func<TResult> operation, string collectionName)
        {
            try
            {
                return operation();
            }
            catch (Exception ex) when (IsCorruptionError(ex))
            {
                _errorLogger.AddToSystemLog($"Database corruption detected in collection {collectionName}. Attempting recovery...");

                // Try collection-level recovery first
                if (TryRecoverCollection(collectionName))
                {
                    _errorLogger.AddToSystemLog($"Collection {collectionName} recovered successfully. Retrying operation...");
                    try
                    {
                        return operation();
                    }
                    catch (Exception retryEx) when (IsCorruptionError(retryEx))
                    {
                        _errorLogger.AddToErrorLog(retryEx, $"Operation failed after collection recovery for {collectionName}");
                    }
                }

                // Try database-level recovery
                if (TryRecoverDatabase())
                {
                    _errorLogger.AddToSystemLog($"Database recovered successfully. Retrying operation for {collectionName}...");
                    // The retry reads the new Lazy assigned during reset, so it runs against the
                    // freshly created file, which holds no data.
                    return operation(); // This will recreate the connection with the new database
                }

                // If all recovery attempts fail, throw comprehensive error
                _errorLogger.AddToErrorLog(ex, $"All recovery attempts failed for collection {collectionName}");
                throw new DatabaseCorruptionException(
                    "The local database has encountered an error and could not be automatically repaired. " +
                    "Please restart the application. If the problem persists, you may need to clear app data.",
                    ex);
            }
        }

        /// <summary>
        /// Executes an operation that doesn't return a value with automatic corruption recovery
        /// </summary>
        private void ExecuteWithRecovery(Action operation, string collectionName)
        {
            this.ExecuteWithRecovery(() =>
            {
                operation();
                return true;
            }, collectionName);
        }

        /// <summary>
        /// Determines if an exception indicates database corruption
        /// </summary>
        private bool IsCorruptionError(Exception ex)
        {
            // Matching is by lowercase substring, so any exception whose message contains
            // "page type" is treated as corruption and can lead to dropping the collection or
            // deleting the whole file.
            string message = ex.Message.ToLowerInvariant();

            // Common LiteDB corruption indicators
            return message.Contains("page type") ||
                   message.Contains("corrupt") ||
                   message.Contains("invalid data block") ||
                   message.Contains("not a valid litedb database") ||
                   message.Contains("unexpected file size") ||
                   message.Contains("database disk image is malformed");
        }

        /// <summary>
        /// Attempts to recover a corrupted collection by dropping and recreating it
        /// </summary>
        private bool TryRecoverCollection(string collectionName)
        {
            // The key joins file path and collection name so two database files with a same-named
            // collection keep separate attempt counts.
            string recoveryKey = $"{_databaseFilePath}_{collectionName}";
            // Check and increment are two separate steps, so concurrent callers can read the same
            // count and each proceed; the limit of 2 holds per caller sequence, not strictly
            // across threads.
            int currentAttempts = _collectionRecoveryAttempts.GetOrAdd(recoveryKey, 0);

            if (currentAttempts >= MAX_RECOVERY_ATTEMPTS_PER_COLLECTION)
            {
                _errorLogger.AddToSystemLog($"Collection {collectionName} has exceeded max recovery attempts ({MAX_RECOVERY_ATTEMPTS_PER_COLLECTION})");
                return false; // Exceeded max attempts
            }

            try
            {
                // Increment attempt counter
                _collectionRecoveryAttempts[recoveryKey] = currentAttempts + 1;

                _errorLogger.AddToSystemLog($"Attempting to recover collection {collectionName} (attempt {currentAttempts + 1}/{MAX_RECOVERY_ATTEMPTS_PER_COLLECTION})");

                ILiteDatabase db = GetDatabase();

                // Drop the corrupted collection - it will be recreated with the next access
                try
                {
                    // The collection is recreated empty on next GetCollection, so recovery at this
                    // level discards every record of that type.
                    db.DropCollection(collectionName);
                    _errorLogger.AddToSystemLog($"Dropped corrupted collection {collectionName}");
                }
                catch (Exception dropEx)
                {
                    // If dropping fails, the database might be too corrupted
                    _errorLogger.AddToSystemLog($"Could not drop collection {collectionName}, will try database reset: {dropEx.Message}");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _errorLogger.AddToErrorLog(ex, $"Failed to recover collection {collectionName}");
                return false;
            }
        }

        /// <summary>
        /// Attempts full database recovery by creating a new database connection
        /// </summary>
        private bool TryRecoverDatabase()
        {
            // This counter is static and shared by every instance and every database file, so
            // three resets anywhere in the process block further resets for all files until
            // ResetRecoveryCounters is called.
            if (_databaseResetCount >= MAX_DATABASE_RESETS)
            {
                _errorLogger.AddToErrorLog(
                    $"Database has been reset {_databaseResetCount} times, which exceeds the maximum ({MAX_DATABASE_RESETS}). Manual intervention required.");
                return false; // Prevent infinite reset loops
            }

            try
            {
                _databaseResetCount++;
                _errorLogger.AddToSystemLog($"Attempting full database recovery (reset {_databaseResetCount}/{MAX_DATABASE_RESETS})");

                // Holding the shared lock keeps a concurrent first-time Lazy creation from opening
                // the file while it is being disposed and deleted.
                lock (_lock)
                {
                    // Close and remove the corrupted database connection
                    if (_sharedDatabases.TryRemove(_databaseFilePath, out Lazy<ILiteDatabase>? corruptedLazy))
                    {
                        if (corruptedLazy.IsValueCreated)
                        {
                            try
                            {
                                corruptedLazy.Value.Dispose();
                                _errorLogger.AddToSystemLog("Disposed corrupted database connection");
                            }
                            catch (Exception disposeEx)
                            {
                                // Ignore errors when disposing corrupted connection, but log them
                                _errorLogger.AddToSystemLog($"Error disposing database, continuing with recovery: {disposeEx.Message}");
                            }
                        }
                    }

                    // Wait a moment to ensure file handles are released
                    Thread.Sleep(500);

                    // Delete the corrupted file and start fresh
                    if (File.Exists(_databaseFilePath))
                    {
                        try
                        {
                            File.Delete(_databaseFilePath);
                            _errorLogger.AddToSystemLog($"Deleted corrupted database file at {_databaseFilePath}");
                        }
                        catch (Exception deleteEx)
                        {
                            _errorLogger.AddToErrorLog(deleteEx, $"Could not delete corrupted database file at {_databaseFilePath}");
                            return false;
                        }
                    }

                    // Recreate Lazy database - this WILL recreate the database file
                    InitializeLazyDatabase();
                    // Forces the Lazy to create the new database now, so a creation failure is
                    // caught below and reported as a failed recovery instead of surfacing on the
                    // retried operation.
                    GetDatabase();
                    _errorLogger.AddToSystemLog("Successfully created new database");

                    // Reset collection recovery attempts for this database file
                    _collectionRecoveryAttempts.Clear();

                    return true;
                }
            }
            catch (Exception ex)
            {
                _errorLogger.AddToErrorLog(ex, "Failed to recover database");
                return false;
            }
        }

        #endregion
    }

    /// <summary>
    /// Exception thrown when database corruption cannot be recovered
    /// </summary>
    public class DatabaseCorruptionException : Exception
    {
        public DatabaseCorruptionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Simple status class for database health information
    /// </summary>
    public class DatabaseHealthStatus
    {
        public bool IsHealthy { get; set; }
        public int CollectionCount { get; set; }
        public long DatabaseSizeBytes { get; set; }
        public string Message { get; set; } = string.Empty;
    }
}

namespace TELTATRO.Data.LiteDB.Repositories
{
    /// <summary>
    /// Helper class for converting values to BsonValue for proper LiteDB querying
    /// </summary>
    internal static class BsonValueConverter
    {
        /// <summary>
        /// Converts a .NET value to the appropriate BsonValue type for LiteDB queries
        /// </summary>
        public static BsonValue ToBsonValue(object fieldValue)
        {
            if (fieldValue == null)
                return BsonValue.Null;

            Type valueType = fieldValue.GetType();

            if (valueType.IsEnum)
            {
                // Enums are compared by name, matching how they are stored as strings in
                // documents.
                fieldValue = fieldValue.ToString();
                valueType = typeof(string);
			}

			// Empty strings are queried as null, so an equality query with "" matches null fields,
			// not stored empty strings.
			if (valueType == typeof(string) && string.IsNullOrEmpty(fieldValue as string))
				return BsonValue.Null;

			return fieldValue switch
            {
                int intVal => new BsonValue(intVal),
                long longVal => new BsonValue(longVal),
                double doubleVal => new BsonValue(doubleVal),
                decimal decimalVal => new BsonValue(decimalVal),
                float floatVal => new BsonValue(floatVal),
                bool boolVal => new BsonValue(boolVal),
                DateTime dateTimeVal => new BsonValue(dateTimeVal),
                Guid guidVal => new BsonValue(guidVal),
                _ => new BsonValue(fieldValue)
            };
        }

        /// <summary>
        /// Creates a proper LiteDB query expression with correctly typed BsonValue
        /// </summary>
        public static BsonExpression CreateEqualityQuery(string fieldName, object fieldValue)
        {
            var bsonValue = ToBsonValue(fieldValue);
            return Query.EQ(fieldName, bsonValue);
        }
    }
}
