/*
 * Hands out one MySQL repository per tenant, built from the connection string the tenant catalog
 * gives back. Only requests without a tag are cached, keyed by tenant code in a concurrent
 * dictionary. Tagged requests look up the catalog and build a new repository on every call.
 */
using TELTATRO.Common.Logging;
using TELTATRO.Common.Tenancy;
using TELTATRO.Data.Core;
using TELTATRO.Data.Core.Repositories;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace TELTATRO.Data.MySQL.Repositories
{
    /// <summary>
    /// The repository cache is shared between threads, so it uses a ConcurrentDictionary keyed by
    /// tenant code.
    /// </summary>
    public class MySQLEntityRepositoryCache<TEntity, TEntityIdentifier> : IEntityRepositoryCache<TEntity, TEntityIdentifier>
        where TEntity : PersistableEntityMinimal
    {
        private readonly ITenantCatalog _tenantCatalog;
        private readonly IErrorLogger _errorLogger;
        private readonly bool _registerAllCommonSqlMappers;

        private readonly ConcurrentDictionary<string, IEntityRepository<TEntity, TEntityIdentifier>> _entityRepositories;

        public MySQLEntityRepositoryCache(ITenantCatalog tenantCatalog, IErrorLogger errorLogger, bool registerAllCommonSqlMappers)
        {
            _tenantCatalog = tenantCatalog;
            _errorLogger = errorLogger;
            _registerAllCommonSqlMappers = registerAllCommonSqlMappers;
            _entityRepositories = new ConcurrentDictionary<string, IEntityRepository<TEntity, TEntityIdentifier>>();
        }

        public async Task<IEntityRepository<TEntity, TEntityIdentifier>> GetRepositoryForTenant(string tenantCode, string tag = null)
        {
            // The cache is keyed only by tenant code, so a request with a tag skips it and always
            // builds its own repository.
            if (_entityRepositories.ContainsKey(tenantCode) && tag == null)
            {
                return _entityRepositories[tenantCode];
            }

            // A missing configuration for the tenant and tag is reported as a malformed tenant
            // configuration.
            var dataStoreConfiguration = await _tenantCatalog.GetDataStoreConfiguration(tenantCode, tag);
            if (dataStoreConfiguration == null)
                throw new MalformedTenantConfigurationException($"Tenant '{tenantCode}' does not have a data store for tag '{tag}'");

            var newEntityRepository = new MySQLRepository<TEntity, TEntityIdentifier>(
                connectionString: dataStoreConfiguration.ConnectionString,
                errorLogger: _errorLogger,
                registerAllCommonSqlMappers: _registerAllCommonSqlMappers);

            try
            {
                if (tag == null)
                {
                    // If another caller has already added a repository for this tenant, TryAdd
                    // returns false. That stored one stays in place while this new instance is
                    // still returned.
                    var added = _entityRepositories.TryAdd(tenantCode, newEntityRepository);
                    if (!added)
                    {
                        Debug.WriteLine($"Repository was not added to EntityRepositoryCache for '{typeof(TEntity).Name}'");
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }

            return newEntityRepository;
        }
        /// <summary>
        /// Returns only the name, tags and type of the tenant's data store; the connection string
        /// is not included.
        /// </summary>
        public async Task<IDictionary<string, object>> GetDataStoreConfigurationAsDictionary(string tenantCode, string tag = null)
        {
            var dataStoreConfiguration = await _tenantCatalog.GetDataStoreConfiguration(tenantCode, tag);
            if (dataStoreConfiguration == null) throw new MalformedTenantConfigurationException($"Tenant '{tenantCode}' does not have a data store for tag '{tag}'");
            return new Dictionary<string, object>()
            {
                { nameof(DataStoreConfiguration.Name), dataStoreConfiguration.Name },
                { nameof(DataStoreConfiguration.Tags), dataStoreConfiguration.Tags },
                { nameof(DataStoreConfiguration.Type), dataStoreConfiguration.Type }
            };
        }
    }
}
