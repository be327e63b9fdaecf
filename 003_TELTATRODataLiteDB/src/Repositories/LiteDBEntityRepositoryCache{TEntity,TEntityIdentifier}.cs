using TELTATRO.Data.Core.Repositories;
using TELTATRO.Data.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace TELTATRO.Data.LiteDB.Repositories
{
    /// <summary>
    /// Implementation of IEntityRepositoryCache using LiteDB.
    /// Creates tenant-specific database files in a local path.
    /// </summary>
    public class LiteDBEntityRepositoryCache<TEntity, TEntityIdentifier>
        : IEntityRepositoryCache<TEntity, TEntityIdentifier>
        where TEntity : PersistableEntityMinimal
    {
        private readonly string _baseDatabasePath;
        /// <summary>
        /// Keyed by tenant code, or by "tenantCode_tag" when a tag is given, so each key maps to
        /// one database file.
        /// </summary>
        private readonly ConcurrentDictionary<string, IEntityRepository<TEntity, TEntityIdentifier>> _entityRepositories;

        /// <summary>
        /// Creates a new LiteDB repository cache using the specified base path.
        /// Each tenant will get its own database file within this path.
        /// </summary>
        /// <param name="baseDatabasePath">Base directory path where tenant database files will be stored</param>
        public LiteDBEntityRepositoryCache(string baseDatabasePath = null)
        {
            // Set default path if not provided
            _baseDatabasePath = baseDatabasePath ?? GetDefaultDatabasePath();
            _entityRepositories = new ConcurrentDictionary<string, IEntityRepository<TEntity, TEntityIdentifier>>();
        }

        /// <summary>
        /// Gets a default database path in the user's local app data folder
        /// </summary>
        private string GetDefaultDatabasePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "B3Data");
        }

        /// <summary>
        /// Gets a repository instance for the specified tenant
        /// </summary>
        public Task<IEntityRepository<TEntity, TEntityIdentifier>> GetRepositoryForTenant(string tenantCode, string tag = null)
        {
            // An empty or null tag gives the bare tenant code, so "acme" and "acme" with an empty
            // tag share one file.
            var mergedTenantCode = string.IsNullOrEmpty(tag) ? tenantCode : $"{tenantCode}_{tag}";

            // First check if we already have this repository
            if (_entityRepositories.ContainsKey(mergedTenantCode))
            {
                // The check and the read are two separate steps, so two threads can both miss and
                // each build a repository for the same file.
                return Task.FromResult(_entityRepositories[mergedTenantCode]);
            }

            // Create a database file path for this tenant
            string databaseFileName = $"{mergedTenantCode}.db";
            // The merged code is used as a file name with no escaping, so path separators or
            // invalid file name characters in tenant code or tag change or break the path.
            string databaseFilePath = Path.Combine(_baseDatabasePath, databaseFileName);

            // Ensure directory exists
            string directory = Path.GetDirectoryName(databaseFilePath);
            if (!Directory.Exists(directory))
            {
                // CreateDirectory does nothing when the directory already exists, so a second
                // thread creating it at the same time does no harm.
                Directory.CreateDirectory(directory);
            }

            // Create the repository
            var newRepository = new LiteDBRepository<TEntity, TEntityIdentifier>(databaseFilePath);

            // Try to add repository to cache
            try
            {
                // TryAdd returns false when another thread has already cached this key; the cached
                // instance is returned, so callers hold one instance for one file.
                if (!_entityRepositories.TryAdd(mergedTenantCode, newRepository))
                {
                    Debug.WriteLine($"Repository was not added to EntityRepositoryCache for '{typeof(TEntity).Name}' with key '{mergedTenantCode}'");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error adding repository to cache: {ex}");
            }

            return Task.FromResult(_entityRepositories[mergedTenantCode]);
        }

        public Task<IDictionary<string, object>> GetDataStoreConfigurationAsDictionary(string tenantCode, string tag = null)
        {
            // This must build the same key and path as GetRepositoryForTenant so the reported path
            // matches the file the repository uses.
            var mergedTenantCode = string.IsNullOrEmpty(tag) ? tenantCode : $"{tenantCode}_{tag}";
            string databaseFileName = $"{mergedTenantCode}.db";
            string databaseFilePath = Path.Combine(_baseDatabasePath, databaseFileName);
            
            var result = new Dictionary<string, object>
            {
                { "Name", "LiteDB-" + mergedTenantCode },
                { "Tags", tag ?? string.Empty },
                { "Type", "LiteDB" },
                { "DatabasePath", databaseFilePath },
                { "DatabaseExists", File.Exists(databaseFilePath) }
            };

            return Task.FromResult<IDictionary<string, object>>(result);
        }
    }
}
