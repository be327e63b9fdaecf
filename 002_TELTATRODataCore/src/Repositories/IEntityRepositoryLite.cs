/*
 * Minimal repository contract with no constraint on TEntity: save, upsert, delete by id, and fetch
 * all, by id or by one field value.
 */
using TELTATRO.Data.Core.OrderByClauses;

using System.Collections.Generic;
using System.Threading.Tasks;

namespace TELTATRO.Data.Core.Repositories
{
    public interface IEntityRepositoryLite<TEntity, TIdentifier>
    {
        /// <summary>
        /// isDebugMode defaults to false for both Save and Upsert.
        /// </summary>
        Task Save(TEntity entity, bool isDebugMode = false);
        Task Upsert(TEntity entity, bool isDebugMode = false);
        Task Delete(TIdentifier id);

        Task<IEnumerable<TEntity>> GetAll();

        Task<TEntity> GetByID(TIdentifier id);
        Task<IEnumerable<TEntity>> GetBy(string fieldName, object fieldValue, bool shouldTrimBeforeComparing = false);
    }
}
