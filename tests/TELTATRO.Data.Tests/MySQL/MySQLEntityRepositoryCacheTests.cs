/*
 * Exercises the MySQL repository cache against a live MariaDB table. A dictionary-backed tenant
 * catalog supplies the connection string, and repositories are built per tenant and store name.
 * The test checks that a built repository writes and reads, that lookups are reused, how often the
 * catalog is called, how unknown tenants are handled and what configuration is returned.
 */
using TELTATRO.Common.Tenancy;
using TELTATRO.Data.MySQL.Repositories;
using Xunit;

namespace TELTATRO.Data.Tests.MySQL;

[Collection("MariaDB")]
public class MySQLEntityRepositoryCacheTests
{
    [Fact]
    public async Task GetRepositoryForTenant_BuildsOnePerTenantFromTheCatalog()
    {
        await MariaDb.Run("DROP TABLE IF EXISTS Ticket",
            "CREATE TABLE Ticket (_id CHAR(36) NOT NULL PRIMARY KEY, FriendlyID VARCHAR(100), Title VARCHAR(200), Category VARCHAR(50), Priority INT, CreatedUTC DATETIME, Tags TEXT, Labels TEXT)");
        var catalog = new DictionaryTenantCatalog(new() { { "acme", MariaDb.ConnectionString } });
        var cache = new MySQLEntityRepositoryCache<Ticket, Guid>(catalog, new RecordingErrorLogger(), true);

        var repository = await cache.GetRepositoryForTenant("acme");
        await repository.Create(new Ticket { _id = Guid.NewGuid(), FriendlyID = "from-cache", CreatedUTC = DateTime.UtcNow });

        Assert.Equal("from-cache", Assert.Single(await repository.GetAll()).FriendlyID);
        Assert.Same(repository, await cache.GetRepositoryForTenant("acme"));
        Assert.NotSame(repository, await cache.GetRepositoryForTenant("acme", "reports"));
        // There are three lookups but only two catalog calls: the repeated plain "acme" lookup is
        // expected to come from the cache, while the "reports" store counts as a separate entry.
        Assert.Equal(2, catalog.Calls);
        await Assert.ThrowsAsync<MalformedTenantConfigurationException>(() => cache.GetRepositoryForTenant("unknown"));

        var configuration = await cache.GetDataStoreConfigurationAsDictionary("acme", "reports");
        Assert.Equal(("acme-store", "reports", "test"), (configuration["Name"], configuration["Tags"], configuration["Type"]));
    }
}
