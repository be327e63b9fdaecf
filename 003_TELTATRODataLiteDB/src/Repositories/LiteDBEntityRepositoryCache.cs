using TELTATRO.Data.LiteDB.Entity;
using System.Collections.Concurrent;

namespace TELTATRO.Data.LiteDB.Repositories
{
    /// <summary>
    /// Cache for LiteDB-based entity repositories, organized by tenant.
    /// </summary>
    /// <typeparam name="TEntity"> The LiteDB-Persistable entity type for the repositories contained in this cache. </typeparam>
    public class LiteDBEntityRepositoryCache<TEntity>
    where TEntity : LiteDBPersistableEntity
    {
        #region Constructors

        public LiteDBEntityRepositoryCache(string baseDatabasePath = null)
        {
            _baseDatabasePath = baseDatabasePath ?? GetDefaultDatabasePath();
            _entityRepositories = new ConcurrentDictionary<string, LiteDBRepository<TEntity>>();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets a retrieval and persistence repository instance for the provided tenant and tag.
        /// </summary>
        public LiteDBRepository<TEntity> GetRepositoryForTenant(string tenantCode, string tag = null)
        {
            // Repositories are keyed by tenant alone when there is no tag, and by tenant and tag
            // otherwise. Tenant "a_b" with no tag and tenant "a" with tag "b" share the key, and
            // therefore the same file.
            var key = string.IsNullOrEmpty(tag) ? tenantCode : $"{tenantCode}_{tag}";

            // Checking and then adding is not atomic. Two callers can each build a repository for
            // the same key; only one is cached, and both callers get that one.
            if (_entityRepositories.ContainsKey(key))
            {
                return _entityRepositories[key];
            }

            // Create a database file for this tenant/tag combination
            var databaseFileName = $"{key}.db";
            // The key becomes part of the file name, so it must be valid as a file name. Path
            // separators in it would put the file elsewhere.
            var databasePath = Path.Combine(_baseDatabasePath, databaseFileName);

            // Ensure directory exists
            var directory = Path.GetDirectoryName(databasePath);
            if (!Directory.Exists(directory))
            {
                // CreateDirectory also creates any missing parent folders under the base path.
                Directory.CreateDirectory(directory);
            }

            var repository = new LiteDBRepository<TEntity>(databasePath);

            try
            {
                // A failed add means another caller cached this key first; its instance is
                // returned.
                if (!_entityRepositories.TryAdd(key, repository))
                {
                    System.Diagnostics.Debug.WriteLine($"Repository was not added to EntityRepositoryCache for '{typeof(TEntity).Name}' with key '{key}'");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error adding repository to cache: {ex}");
            }

            return _entityRepositories[key];
        }

        /// <summary>
        /// Gets configuration information for the repository cache.
        /// </summary>
        public IDictionary<string, object> GetDataStoreConfigurationAsDictionary(string tenantCode, string tag = null)
        {
            // Builds the path the same way as GetRepositoryForTenant, so both must stay in step
            // for the two to report the same file.
            var key = string.IsNullOrEmpty(tag) ? tenantCode : $"{tenantCode}_{tag}";
            var databaseFileName = $"{key}.db";
            var databasePath = Path.Combine(_baseDatabasePath, databaseFileName);

            return new Dictionary<string, object>
            {
                { "Name", $"LiteDB-{key}" },
                { "Tags", tag ?? string.Empty },
                { "Type", "LiteDB" },
                { "DatabasePath", databasePath },
                { "DatabaseExists", File.Exists(databasePath) }
            };
        }

        #endregion

        #region Private Methods

        private string GetDefaultDatabasePath()
        {
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appDataPath, "B3Data");
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Concurrent dictionary representing the tenant-aware LiteDB repository instances.
        /// </summary>
        private readonly ConcurrentDictionary<string, LiteDBRepository<TEntity>> _entityRepositories;

        /// <summary>
        /// Base path for LiteDB database files
        /// </summary>
        private readonly string _baseDatabasePath;

        #endregion
    }
}
