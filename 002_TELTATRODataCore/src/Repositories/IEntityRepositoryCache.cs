/*
 * Hands out a repository, or its data-store configuration as a dictionary, for a tenant code and
 * an optional tag that defaults to null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TELTATRO.Data.Core.Repositories
{
    public interface IEntityRepositoryCache<TEntity, TEntityIdentifier> where TEntity : IPersistableEntityMinimal
    {
        Task<IEntityRepository<TEntity, TEntityIdentifier>> GetRepositoryForTenant(string tenantCode, string tag = null);
        Task<IDictionary<string, object>> GetDataStoreConfigurationAsDictionary(string tenantCode, string tag = null);
    }
}
