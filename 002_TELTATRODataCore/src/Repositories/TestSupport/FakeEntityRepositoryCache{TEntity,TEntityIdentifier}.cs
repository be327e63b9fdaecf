/*
 * Serves one ready-made repository under one tenant code, so code that depends on the repository
 * cache can run against a test repository. Data store configuration is not supported.
 */
using System.Collections.Generic;
using TELTATRO.Data.Core;
using TELTATRO.Data.Core.Repositories;

namespace TELTATRO.Data.Core.Repositories.TestSupport
{
    public class FakeEntityRepositoryCache<TEntity, TEntityIdentifier> : IEntityRepositoryCache<TEntity, TEntityIdentifier>
        where TEntity : PersistableEntity
    {
        private readonly IDictionary<string, IEntityRepository<TEntity, TEntityIdentifier>> _entityRepositories;

        public FakeEntityRepositoryCache(IEntityRepository<TEntity, TEntityIdentifier> testEntityRepository,
            string testTenantCode)
        {
            // A null tenant code makes the dictionary's Add throw ArgumentNullException during
            // construction.
            _entityRepositories = new Dictionary<string, IEntityRepository<TEntity, TEntityIdentifier>>
            {
                { testTenantCode, testEntityRepository }
            };
        }

        public Task<IEntityRepository<TEntity, TEntityIdentifier>> GetRepositoryForTenant(string tenantCode, string tag = null)
        {
            // The tag is ignored. An unregistered tenant code throws KeyNotFoundException straight
            // away rather than returning a faulted task.
            return Task.FromResult(_entityRepositories[tenantCode]);
        }

        public Task<IDictionary<string, object>> GetDataStoreConfigurationAsDictionary(string tenantCode, string tag = null)
        {
            throw new System.NotSupportedException();
        }
    }
}
