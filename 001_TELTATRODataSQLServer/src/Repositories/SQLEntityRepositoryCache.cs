/*
 * Provides SQL Server repositories for an entity type, one per tenant, and caches them.
 * GetRepositoryForTenant looks up the tenant's data store through the tenant catalog and builds a
 * SQLRepository from its connection string. Only repositories requested without a tag are kept in
 * the shared concurrent dictionary, keyed by tenant code. GetDataStoreConfigurationAsDictionary
 * reads the same catalog entry and returns a few of its descriptive fields.
 */
using System.Collections.Concurrent;
using TELTATRO.Common.Logging;
using TELTATRO.Common.Tenancy;
using TELTATRO.Data.Core;
using TELTATRO.Data.Core.Repositories;

#pragma warning disable 162

namespace TELTATRO.Data.SQLServer.Repositories;

public class SQLEntityRepositoryCache<TEntity, TEntityIdentifier>(ITenantCatalog tenantCatalog
    , IErrorLogger errorLogger, bool registerAllCommonSqlMappers)
    : IEntityRepositoryCache<TEntity, TEntityIdentifier>
    where TEntity : PersistableEntityMinimal
{

    /// <summary>
    /// Keyed by tenant code alone, so it holds only untagged repositories.
    /// </summary>
    private readonly ConcurrentDictionary<string, IEntityRepository<TEntity, TEntityIdentifier>> _entityRepositories = new();

    public async Task<IEntityRepository<TEntity, TEntityIdentifier>> GetRepositoryForTenant(string tenantCode, string tag = null)
    {
        // The cached entry is used only when no tag is given; any tagged request goes to the
        // catalog every time.
        if (_entityRepositories.ContainsKey(tenantCode) && tag == null)
        {
            return _entityRepositories[tenantCode];
        }
        var dataStoreConfiguration = await tenantCatalog.GetDataStoreConfiguration(tenantCode, tag);
        if (dataStoreConfiguration == null) throw new MalformedTenantConfigurationException($"Tenant '{tenantCode}' does not have a data store for tag '{tag}'");
        // Building the repository happens before any cache check, so every call that misses the
        // cache gets a new instance.
        var newEntityRepository = new SQLRepository<TEntity, TEntityIdentifier>(dataStoreConfiguration.ConnectionString, errorLogger, registerAllCommonSqlMappers);


        try
        {
            if (tag == null)
            {
                // TryAdd fails when another caller has stored the same tenant first; the freshly
                // built repository is still returned, not the cached one.
                if (!_entityRepositories.TryAdd(tenantCode, newEntityRepository))
                {
                    System.Diagnostics.Debug.WriteLine("Repository was not added to EntityRepositoryCache for '" + typeof(TEntity).Name + "'");
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(ex);
        }
        return newEntityRepository;
    }

    /// <summary>
    /// Returns only Name, Tags and Type, leaving the connection string out; a missing configuration
    /// throws just as in GetRepositoryForTenant.
    /// </summary>
    public async Task<IDictionary<string, object>> GetDataStoreConfigurationAsDictionary(string tenantCode, string tag = null)
    {
        var dataStoreConfiguration = await tenantCatalog.GetDataStoreConfiguration(tenantCode, tag);
        if (dataStoreConfiguration == null) throw new MalformedTenantConfigurationException($"Tenant '{tenantCode}' does not have a data store for tag '{tag}'");
        return new Dictionary<string, object>()
        {
            { "Name", dataStoreConfiguration.Name },
            { "Tags", dataStoreConfiguration.Tags },
            { "Type", dataStoreConfiguration.Type }
        };
    }
}
