/*
 * Keeps TEntity records in memory in a dictionary keyed by each entity's _id, with completed tasks
 * standing in for asynchronous storage. Writes put or remove entries by id. Field queries convert
 * each stored entity with ToDictionary and compare the named value with Equals, optionally
 * narrowed by an inclusive date range. FriendlyID lookups read a PropertyInfo cached once per
 * entity type, or fall back to the dictionary conversion.
 */
using System.Reflection;
using TELTATRO.Data.Core.Dictionaries;
using TELTATRO.Data.Core.OrderByClauses;

namespace TELTATRO.Data.Core.Repositories.TestSupport;

public class InMemoryEntityRepository<TEntity> : IEntityRepository<TEntity, Guid>, IEntityRepositoryLite<TEntity, Guid>
    where TEntity : PersistableEntityMinimal
{
    /// <summary>
    /// Holds one entry per _id; a write for an existing id replaces the stored entity reference.
    /// </summary>
    private readonly Dictionary<Guid, TEntity> _records = new();
    private static readonly PropertyInfo? _friendlyIDProperty;
    private static readonly bool _hasFriendlyIDProperty;

    static InMemoryEntityRepository()
    {
        // GetProperty without binding flags finds only a public property named exactly FriendlyID.
        _friendlyIDProperty = typeof(TEntity).GetProperty("FriendlyID");
        _hasFriendlyIDProperty = _friendlyIDProperty != null;
    }

    public void Clear()
    {
        _records.Clear();
    }

    public Task Create(TEntity entity)
    {
        // The indexer overwrites an existing id instead of rejecting it, so Create, Update and the
        // one-argument Upsert leave the same state.
        _records[entity._id] = entity;
        return Task.CompletedTask;
    }

    public async Task Save(TEntity entity, bool isDebugMode = false)
    {
        await Upsert(entity, isDebugMode);
    }

    public async Task Upsert(TEntity entity, bool isDebugMode = false)
    {
        // Removing and then creating leaves the same single entry per id as a direct overwrite.
        await Delete(entity._id);
        await Create(entity);
    }

    public Task Delete(Guid id)
    {
        // An id that is not stored is ignored.
        if (_records.ContainsKey(id))
            _records.Remove(id);
        return Task.CompletedTask;
    }

    public Task<IEnumerable<TEntity>> GetAll()
    {
        // The projection is lazy, so it reflects _records at the time the caller enumerates it.
        return Task.FromResult(_records.Select(x => x.Value));
    }

    public async Task DeleteBy(string fieldName1, object fieldValue1, string fieldName2, object fieldValue2)
    {
        // Both pairs must match. GetBy filters over a copied list, so removing from _records
        // inside this loop does not disturb the enumeration.
        foreach (var record in await GetBy(new[] { Tuple.Create(fieldName1, fieldValue1), Tuple.Create(fieldName2, fieldValue2) }))
            _records.Remove(record._id);
    }

    public Task<IEnumerable<TEntity>> GetBy(
        Tuple<string, object>[] fieldNamesAndValues,
        string comparisonOperator = "AND"
    )
    {
        var records = _records.Select(x => x.Value);
        IEnumerable<TEntity> query = records.ToList();

        // Each pair adds another Where, so every pair must match. Matching uses Equals on the
        // stored value, so a boxed int 5 does not equal a long 5, and a field that reads as null
        // never matches.
        foreach (var fieldNamesAndValue in fieldNamesAndValues)
        {
            query = query
                .Where(
                    x =>
                        x.ToDictionary()
                            .GetSafeObjectValue(fieldNamesAndValue.Item1)
                            ?.Equals(fieldNamesAndValue.Item2)
                        == true
                );
        }

        return Task.FromResult(query.AsEnumerable());
    }

    public Task<IEnumerable<TEntity>> GetBy(
        Tuple<string, object>[] fieldNamesAndValues,
        DateTime filterFromDateUTC,
        DateTime filterToDateUTC,
        string dateFilterFieldName,
        string comparisonOperator = "AND"
    )
    {
        var records = _records.Select(x => x.Value);
        IEnumerable<TEntity> query = records.ToList();

        foreach (var fieldNamesAndValue in fieldNamesAndValues)
        {
            // Unlike the overload above, a null search value matches entities whose field reads as
            // null.
            if (fieldNamesAndValue.Item2 == null)
                query = query
                    .Where(x => x.ToDictionary().GetSafeObjectValue(fieldNamesAndValue.Item1) == null);
            else
                query = query
                    .Where(
                        x =>
                            x.ToDictionary()
                                .GetSafeObjectValue(fieldNamesAndValue.Item1)
                                ?.Equals(fieldNamesAndValue.Item2)
                            == true
                    );
        }

        // Both ends are inclusive. A date that reads as null becomes DateTime.MinValue through
        // GetValueOrDefault, so it passes only when filterFromDateUTC is MinValue. An empty field
        // name skips the range.
        if (!string.IsNullOrEmpty(dateFilterFieldName))
            query = query
                .Where(
                    x =>
                        x.ToDictionary().GetSafeDateTimeValue(dateFilterFieldName).GetValueOrDefault() >= filterFromDateUTC
                        && filterToDateUTC
                            >= x.ToDictionary().GetSafeDateTimeValue(dateFilterFieldName).GetValueOrDefault()
                );
        return Task.FromResult(query.AsEnumerable());
    }

    public Task<IEnumerable<TEntity>> GetBy(
        DateTime filterFromDateUTC,
        DateTime filterToDateUTC,
        string dateFilterFieldName
    )
    {
        var records = _records.Select(x => x.Value);
        IEnumerable<TEntity> query = records.ToList();

        // This uses the same inclusive range test; an empty field name returns every record.
        if (!string.IsNullOrEmpty(dateFilterFieldName))
            query = query
                .Where(
                    x =>
                        x.ToDictionary().GetSafeDateTimeValue(dateFilterFieldName).GetValueOrDefault() >= filterFromDateUTC
                        && filterToDateUTC
                            >= x.ToDictionary().GetSafeDateTimeValue(dateFilterFieldName).GetValueOrDefault()
                );
        return Task.FromResult(query.AsEnumerable());
    }

    public async Task<TEntity> GetByFriendlyID(string friendlyID, bool shouldTrimBeforeComparing = true)
    {
        // The name match uses Equals, so a non-string FriendlyID never equals the string argument;
        // the argument is trimmed when asked.
        var results = await GetBy("FriendlyID", shouldTrimBeforeComparing ? friendlyID?.Trim() : friendlyID, false);
        // When nothing matches, the result is null despite the non-nullable return type.
        return results.FirstOrDefault()!;
    }

    public Task<TEntity?> GetByID(Guid id)
    {
        // An unknown id yields null rather than throwing.
        if (_records.TryGetValue(id, out var result))
            return Task.FromResult<TEntity?>(result);
        else
            return Task.FromResult<TEntity?>(null);
    }

    public Task<IEnumerable<TEntity>> GetBy(
        string fieldName,
        object fieldValue,
        bool shouldTrimBeforeComparing = false
    )
    {
        // This overload filters lazily over _records itself and compares fieldValue as given,
        // whatever shouldTrimBeforeComparing says.
        return Task.FromResult(
            _records
                .Select(x => x.Value)
                .Where(x => x.ToDictionary().GetSafeObjectValue(fieldName)?.Equals(fieldValue) == true)
        );
    }

    public Task<IEnumerable<IDictionary<string, object>>> GetAllAsDictionary()
    {
        // ToList takes the snapshot now, so later writes do not change the returned sequence.
        return Task.FromResult<IEnumerable<IDictionary<string, object>>>(_records.Values.Select(x => x.ToDictionary()).ToList());
    }

    public async Task<IEnumerable<IDictionary<string, object>>> GetByAsDictionary(string fieldName, object fieldValue, bool shouldTrimBeforeComparing = false)
    {
        var results = await GetBy(fieldName, fieldValue, shouldTrimBeforeComparing);
        return results.Select(x => x.ToDictionary()).ToList();
    }

    public async Task<Dictionary<string, object>> GetByFriendlyIDAsDictionary(string friendlyID, bool shouldTrimBeforeComparing = true)
    {
        var results = await GetByAsDictionary("FriendlyID", friendlyID, shouldTrimBeforeComparing);
        // The as cast gives null when nothing matches.
        return results.FirstOrDefault() as Dictionary<string, object>;
    }

    public Task HardDelete(Guid id)
    {
        // HardDelete and SoftDelete both remove the entry outright.
        return Delete(id);
    }

    public Task SoftDelete(Guid id)
    {
        return Delete(id);
    }

    public Task Update(TEntity entity)
    {
        _records[entity._id] = entity;
        return Task.CompletedTask;
    }

    public Task UpsertMatchedOnFriendlyID(TEntity entity)
    {
        // The first stored entity whose FriendlyID equals the incoming one is chosen; two null
        // FriendlyIDs also count as equal.
        var entityFriendlyID = GetFriendlyID(entity);
        var existing = _records.Values.FirstOrDefault(x => GetFriendlyID(x) == entityFriendlyID);
        if (existing != null)
        {
            // The incoming entity is given the existing _id and takes over that slot. With no
            // match the call throws instead of inserting.
            entity._id = existing._id;
            _records[existing._id] = entity;
        }
        else
        {
            throw new InvalidOperationException($"Entity with FriendlyID '{entityFriendlyID}' not found.");
        }

        return Task.CompletedTask;
    }

    public async Task DeleteBy(string fieldName, object fieldValue)
    {
        // ToList copies the lazy GetBy result before removing, because removing from _records
        // while enumerating it would throw.
        foreach (var record in (await GetBy(fieldName, fieldValue)).ToList())
            _records.Remove(record._id);
    }

    public Task Upsert(TEntity entity)
    {
        _records[entity._id] = entity;
        return Task.CompletedTask;
    }

    private string? GetFriendlyID(TEntity entity)
    {
        // A FriendlyID property that is not a string reads as null through the as cast.
        if (_hasFriendlyIDProperty)
        {
            // Use reflection for entities with FriendlyID property
            return _friendlyIDProperty!.GetValue(entity) as string;
        }
        else
        {
            // Fall back to dictionary conversion for entities without FriendlyID property
            return entity.ToDictionary().GetSafeStringValue("FriendlyID");
        }
    }
}
