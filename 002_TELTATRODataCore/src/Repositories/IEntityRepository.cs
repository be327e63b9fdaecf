/*
 * Full repository contract for entities that carry a Guid _id. Beyond the lite operations, it adds
 * create, update, upsert matched on FriendlyID, and deletes by one or two field values. It also
 * adds lookups by several field-value pairs, by a UTC date range on a named field, or by both, and
 * lookups that return dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TELTATRO.Data.Core.OrderByClauses;

namespace TELTATRO.Data.Core.Repositories
{
    public interface IEntityRepository<TEntity, TIdentifier> : IEntityRepositoryLite<TEntity, TIdentifier> where TEntity : IPersistableEntityMinimal
    {
        Task Create(TEntity entity);
        Task Update(TEntity entity);
        Task UpsertMatchedOnFriendlyID(TEntity entity);

        Task DeleteBy(string fieldName, object fieldValue);
        Task DeleteBy(string fieldName1, object fieldValue1, string fieldName2, object fieldValue2);



        /// <summary>
        /// comparisonOperator is a plain string defaulting to "AND", so callers pass the keyword
        /// text themselves.
        /// </summary>
        Task<IEnumerable<TEntity>> GetBy(Tuple<string, object>[] fieldNamesAndValues, string comparisonOperator = "AND");

        Task<IEnumerable<TEntity>> GetBy(Tuple<string, object>[] fieldNamesAndValues, DateTime filterFromDateUTC, DateTime filterToDateUTC, string dateFilterFieldName, string comparisonOperator = "AND");

        Task<IEnumerable<TEntity>> GetBy(DateTime filterFromDateUTC, DateTime filterToDateUTC, string dateFilterFieldName);

        /// <summary>
        /// shouldTrimBeforeComparing defaults to true for FriendlyID lookups but to false in GetBy
        /// and GetByAsDictionary.
        /// </summary>
        Task<TEntity> GetByFriendlyID(string friendlyID, bool shouldTrimBeforeComparing = true);


        //Convenience overrides for the generic methods
        Task<IEnumerable<IDictionary<string, object>>> GetAllAsDictionary();
        Task<Dictionary<string, object>> GetByFriendlyIDAsDictionary(string friendlyID, bool shouldTrimBeforeComparing = true);
        Task<IEnumerable<IDictionary<string, object>>> GetByAsDictionary(string fieldName, object fieldValue, bool shouldTrimBeforeComparing = false);
    }
}
