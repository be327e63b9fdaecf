/*
 * Exercises InMemoryEntityRepository, the two FakeEntityRepositoryCache forms and
 * SerializableStoredProcedureQueryRequest, with no database. The repository test follows a few
 * notes through create, lookups and dictionary views, an upsert matched on FriendlyID, and
 * deletes. The cache test checks that only the configured tenant code gets a repository. The last
 * test turns a serializable request into a StoredProcedureQueryRequest.
 */
using TELTATRO.Data.Core;
using TELTATRO.Data.Core.Repositories;
using TELTATRO.Data.Core.Repositories.TestSupport;
using Xunit;

namespace TELTATRO.Data.Tests.Core;

public class TestSupportTests
{
    [Fact]
    public async Task InMemoryEntityRepository_StoresAndFindsEntities()
    {
        var repository = new InMemoryEntityRepository<Note>();
        var first = new Note { _id = Guid.NewGuid(), FriendlyID = "n-1", Category = "work", CreatedUTC = new DateTime(2024, 1, 5) };
        await repository.Create(first);
        await repository.Save(new Note { _id = Guid.NewGuid(), FriendlyID = "n-2", Category = "home", CreatedUTC = new DateTime(2024, 3, 5) });

        Assert.Same(first, await repository.GetByID(first._id));
        Assert.Equal("n-2", Assert.Single(await repository.GetBy("Category", "home")).FriendlyID);
        // Only n-1's CreatedUTC falls inside the range, since n-2's is later.
        Assert.Equal("n-1", Assert.Single(await repository.GetBy(new DateTime(2024, 1, 1), new DateTime(2024, 2, 1), "CreatedUTC")).FriendlyID);
        Assert.Equal("n-1", Assert.Single(await repository.GetBy(new[] { Tuple.Create("Category", (object)"work") })).FriendlyID);
        Assert.Equal(2, (await repository.GetAllAsDictionary()).Count());
        Assert.Equal("home", (await repository.GetByAsDictionary("FriendlyID", "n-2")).Single()["Category"]);
        Assert.Equal(first._id, (await repository.GetByFriendlyIDAsDictionary("n-1"))["_id"]);

        var replacement = new Note { _id = Guid.NewGuid(), FriendlyID = "n-1", Category = "moved" };
        // The upsert finds the stored note with the same FriendlyID, copies its _id onto the
        // replacement and stores the replacement. A FriendlyID that matches nothing throws
        // InvalidOperationException instead of inserting.
        await repository.UpsertMatchedOnFriendlyID(replacement);
        Assert.Equal(first._id, replacement._id);
        Assert.Equal("moved", (await repository.GetByFriendlyID("n-1")).Category);
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.UpsertMatchedOnFriendlyID(new Note { FriendlyID = "n-9" }));

        await repository.Delete(first._id);
        Assert.Null(await repository.GetByID(first._id));
        await repository.Create(new Note { _id = Guid.NewGuid(), FriendlyID = "n-3", Category = "home", Priority = 2 });
        // With two name/value pairs, only rows matching both are removed, so n-3 goes and n-2
        // stays. Deleting Category "work" then removes nothing, because n-1 was already deleted by
        // its _id.
        await repository.DeleteBy("Category", "home", "Priority", 2);
        Assert.Equal("n-2", Assert.Single(await repository.GetAll()).FriendlyID);
        await repository.DeleteBy("Category", "work");
        Assert.Equal("n-2", Assert.Single(await repository.GetAll()).FriendlyID);
    }

    [Fact]
    public async Task FakeEntityRepositoryCaches_HandOutTheTenantsRepository()
    {
        // The one-type cache serves a single InMemoryEntityRepository to the named tenant,
        // whatever the tag. Any other tenant throws KeyNotFoundException, and asking for
        // configuration throws NotSupportedException.
        var single = new FakeEntityRepositoryCache<Note>("acme");
        var repository = await single.GetRepositoryForTenant("acme");
        Assert.IsType<InMemoryEntityRepository<Note>>(repository);
        Assert.Same(repository, await single.GetRepositoryForTenant("acme", "any-tag"));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => single.GetRepositoryForTenant("other"));
        await Assert.ThrowsAsync<NotSupportedException>(() => single.GetDataStoreConfigurationAsDictionary("acme"));

        var given = new InMemoryEntityRepository<Customer>();
        // The two-type form hands back the repository it was given and keeps the same tenant and
        // configuration rules.
        IEntityRepositoryCache<Customer, Guid> pair = new FakeEntityRepositoryCache<Customer, Guid>(given, "acme");
        Assert.Same(given, await pair.GetRepositoryForTenant("acme"));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => pair.GetRepositoryForTenant("other"));
        await Assert.ThrowsAsync<NotSupportedException>(() => pair.GetDataStoreConfigurationAsDictionary("acme"));
    }

    private class Customer : PersistableEntity
    {
        /// <summary>
        /// A constant FriendlyID is enough here, since Customer serves only as the entity type of
        /// the given repository.
        /// </summary>
        protected override Func<string> FriendlyIDFunc => () => "c";
    }

    [Fact]
    public void SerializableStoredProcedureQueryRequest_BecomesARequest()
    {
        var parameters = new List<StoredProcedureInputParameter> { new("@qty", 3) };

        // Parameters made from a name and a value come out as input parameters; only
        // StoredProcedureOutputParameter sets IsOutputParameter.
        var request = new SerializableStoredProcedureQueryRequest("usp_items", parameters).ToStoredProcedureQueryRequest();

        Assert.Equal("usp_items", request.StoredProcedureName);
        var parameter = Assert.Single(request.Parameters);
        Assert.Equal(("@qty", (object)3, false), (parameter.Name, parameter.Value, parameter.IsOutputParameter));
        Assert.True(new StoredProcedureOutputParameter("@total").IsOutputParameter);
    }
}
