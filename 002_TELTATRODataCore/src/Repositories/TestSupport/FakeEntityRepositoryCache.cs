using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TELTATRO.Data.Core.Repositories.TestSupport
{
    public class FakeEntityRepositoryCache<TEntity> : IEntityRepositoryCache<TEntity, System.Guid> where TEntity : PersistableEntityMinimal
    {
        private readonly IDictionary<string, IEntityRepository<TEntity, System.Guid>> _entityRepositories;

        /// <summary>
        /// Registers a new, empty in-memory repository for the tenant.
        /// </summary>
        public FakeEntityRepositoryCache(string testTenantCode)
        {
            _entityRepositories = new Dictionary<string, IEntityRepository<TEntity,System.Guid>>
            {
                { testTenantCode, new InMemoryEntityRepository<TEntity>() }
            };
        }

        /// <summary>
        /// Lets a test supply its own prepared repository.
        /// </summary>
        public FakeEntityRepositoryCache(IEntityRepository<TEntity, System.Guid> testEntityRepository, string testTenantCode)
        {
            _entityRepositories = new Dictionary<string, IEntityRepository<TEntity,System.Guid>>
            {
                { testTenantCode, testEntityRepository }
            };
        }

        public Task<IEntityRepository<TEntity, System.Guid>> GetRepositoryForTenant(string tenantCode, string tag = null)
        {
            return Task.FromResult(_entityRepositories[tenantCode]);
        }

        public Task<IDictionary<string, object>> GetDataStoreConfigurationAsDictionary(string tenantCode, string tag = null)
        {
            throw new System.NotSupportedException();
        }
    }
}
