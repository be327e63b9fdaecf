/*
 * Tests that LiteDBEntityRepositoryCache hands out one repository per tenant and tag, each on its
 * own file under a base folder, and describes each store as a configuration dictionary. The
 * single-type cache is called directly and synchronously; the cache keyed by entity and ID type is
 * used through IEntityRepositoryCache, whose calls are awaited.
 */
using TELTATRO.Data.Core.Repositories;
using TELTATRO.Data.LiteDB.Entity;
using TELTATRO.Data.LiteDB.Repositories;
using Xunit;

namespace TELTATRO.Data.Tests.LiteDB;

public class Memo : LiteDBPersistableEntity
{
    public string Text { get; set; }
}

public class LiteDBEntityRepositoryCacheTests
{
    [Fact]
    public async Task Cache_GivesEachTenantAndTagItsOwnFile()
    {
        // NewFile is called only to create the shared temp folder; a new GUID-named subfolder of
        // it keeps each test's database files apart.
        var basePath = Path.Combine(Path.GetDirectoryName(TempPaths.NewFile()), Guid.NewGuid().ToString("N"));
        var cache = new LiteDBEntityRepositoryCache<Memo>(basePath);

        var acme = cache.GetRepositoryForTenant("acme");
        await acme.Save(new Memo { _id = Guid.NewGuid(), Text = "hello" });

        // The same tenant with no tag gives back the same instance, while the tag "archive" gets a
        // separate store that starts empty.
        Assert.Same(acme, cache.GetRepositoryForTenant("acme"));
        Assert.Empty(await cache.GetRepositoryForTenant("acme", "archive").GetAll());
        Assert.Equal("hello", Assert.Single(await acme.GetAll()).Text);
        var configuration = cache.GetDataStoreConfigurationAsDictionary("acme");
        // Without a tag the file is "<tenant>.db", the name is "LiteDB-<tenant>" and Tags is
        // empty; DatabaseExists is true because the save wrote the file.
        Assert.Equal(("LiteDB-acme", "", "LiteDB", Path.Combine(basePath, "acme.db"), true),
            (configuration["Name"], configuration["Tags"], configuration["Type"], configuration["DatabasePath"], configuration["DatabaseExists"]));
        // Tenant "other" was never used, so no file exists for it.
        Assert.False((bool)cache.GetDataStoreConfigurationAsDictionary("other")["DatabaseExists"]);
    }

    [Fact]
    public async Task CacheOfPairs_HandsOutRepositoriesThroughTheInterface()
    {
        var basePath = Path.Combine(Path.GetDirectoryName(TempPaths.NewFile()), Guid.NewGuid().ToString("N"));
        IEntityRepositoryCache<Note, Guid> cache = new LiteDBEntityRepositoryCache<Note, Guid>(basePath);

        var acme = await cache.GetRepositoryForTenant("acme", "v2");
        await acme.Save(new Note { _id = Guid.NewGuid(), FriendlyID = "n-1" });

        Assert.Same(acme, await cache.GetRepositoryForTenant("acme", "v2"));
        Assert.Empty(await (await cache.GetRepositoryForTenant("acme")).GetAll());
        // With tag "v2" the file becomes "acme_v2.db" and the name "LiteDB-acme_v2".
        Assert.True(File.Exists(Path.Combine(basePath, "acme_v2.db")));
        var configuration = await cache.GetDataStoreConfigurationAsDictionary("acme", "v2");
        Assert.Equal(("LiteDB-acme_v2", "v2", true), (configuration["Name"], configuration["Tags"], configuration["DatabaseExists"]));
    }
}
