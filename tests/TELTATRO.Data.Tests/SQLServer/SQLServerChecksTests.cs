/*
 * Drives the SQL Server data source, repositories and tenant cache with a connection string that
 * cannot resolve, or with none at all. Each assertion fixes the exception type, or the result,
 * that one argument check produces. The cache test asserts the same per-tenant behaviour as the
 * MySQL cache test.
 */
using TELTATRO.Common.Tenancy;
using TELTATRO.Data.Core;
using TELTATRO.Data.SQLServer;
using TELTATRO.Data.SQLServer.Repositories;
using Xunit;

namespace TELTATRO.Data.Tests.SQLServer;

/// <summary>
/// No SQL Server runs here: these are the checks that run before any connection opens.
/// </summary>
public class SQLServerChecksTests
{
    /// <summary>
    /// The .invalid domain is reserved and never resolves, and the one-second timeout keeps any
    /// stray connection attempt short.
    /// </summary>
    private const string UnreachableServer = "Server=sqlserver.invalid;Database=nothing;Connect Timeout=1";

    [Fact]
    public async Task SQLDataSource_RejectsBadArgumentsBeforeConnecting()
    {
        var source = new SQLDataSource(UnreachableServer);
        var unconfigured = new SQLDataSource("");

        // Blank object names and an empty connection string are both reported as
        // ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentNullException>(() => source.GetColumnDefinitions(" "));
        await Assert.ThrowsAsync<ArgumentNullException>(() => unconfigured.GetColumnDefinitions("Orders"));
        await Assert.ThrowsAsync<ArgumentNullException>(() => source.GetStoredProcedureColumnDefinitions(""));
        await Assert.ThrowsAsync<ArgumentNullException>(() => unconfigured.GetStoredProcedureColumnDefinitions("usp_x"));
        // The parameter-defaults variant is expected to throw NotSupportedException even with
        // valid arguments.
        await Assert.ThrowsAsync<NotSupportedException>(() => source.GetStoredProcedureColumnDefinitionsWithParameterDefaults("usp_x", new Dictionary<string, object>()));
        await Assert.ThrowsAsync<ArgumentException>(() => source.GetData(new QuerySpecification(), CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentException>(() => source.GetData(new ScalarQuerySpecification(), CancellationToken.None));
        // A complete parsed query still fails on the empty connection string.
        await Assert.ThrowsAsync<ArgumentNullException>(() => unconfigured.GetData(new QuerySpecificationParser().Parse("-select a -from T"), CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentNullException>(() => source.ExecuteStoredProcedure(new StoredProcedureQueryRequest(" "), CancellationToken.None));
        // Enumeration is started with MoveNextAsync, so the check is reached even if the stream
        // runs its body only once iterated.
        await Assert.ThrowsAsync<ArgumentNullException>(() => unconfigured.ExecuteStoredProcedureStream(new StoredProcedureQueryRequest("usp_x"), CancellationToken.None).GetAsyncEnumerator().MoveNextAsync().AsTask());
        // An empty statement list returns null with no server involved.
        Assert.Null(await source.ExecuteRawSQLNonQuery(Array.Empty<string>(), true, CancellationToken.None));
    }

    /// <summary>
    /// Derives only from PersistableEntityMinimal; UpsertMatchedOnFriendlyID on it is expected to
    /// fail with InvalidOperationException.
    /// </summary>
    public class Plain : PersistableEntityMinimal
    {
    }

    [Fact]
    public async Task SQLRepositories_RejectEntitiesBeforeConnecting()
    {
        var repository = new SQLRepository<Note, Guid>(UnreachableServer, new RecordingErrorLogger(), true);

        // A Note with its default id is rejected with exactly System.Exception by Create, Update
        // and Save, and by the lite repository's Save below.
        await Assert.ThrowsAsync<Exception>(() => repository.Create(new Note()));
        await Assert.ThrowsAsync<Exception>(() => repository.Update(new Note()));
        await Assert.ThrowsAsync<Exception>(() => repository.Save(new Note()));
        await Assert.ThrowsAsync<ArgumentException>(() => repository.UpsertMatchedOnFriendlyID(new Note { FriendlyID = " " }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new SQLRepository<Plain, Guid>(UnreachableServer, new RecordingErrorLogger(), false).UpsertMatchedOnFriendlyID(new Plain()));
        await Assert.ThrowsAsync<ArgumentNullException>(() => repository.GetBy(DateTime.UtcNow, DateTime.UtcNow, ""));
        await Assert.ThrowsAsync<ArgumentException>(() => repository.GetBy(default, default, "CreatedUTC"));

        await Assert.ThrowsAsync<Exception>(() => new SQLRepositoryLite<Note, Guid>(UnreachableServer).Save(new Note()));
    }

    [Fact]
    public async Task SQLEntityRepositoryCache_BuildsOneRepositoryPerTenant()
    {
        var catalog = new DictionaryTenantCatalog(new() { { "acme", UnreachableServer } });
        var cache = new SQLEntityRepositoryCache<Note, Guid>(catalog, new RecordingErrorLogger(), false);

        var repository = await cache.GetRepositoryForTenant("acme");

        // Building the repository is expected not to contact the server, since the unreachable
        // string still yields a SQLRepository.
        Assert.IsType<SQLRepository<Note, Guid>>(repository);
        Assert.Same(repository, await cache.GetRepositoryForTenant("acme"));
        // As in the MySQL test, the same tenant gets its cached instance back, a named store gets
        // its own instance and an unknown tenant is a configuration error.
        Assert.NotSame(repository, await cache.GetRepositoryForTenant("acme", "reports"));
        await Assert.ThrowsAsync<MalformedTenantConfigurationException>(() => cache.GetRepositoryForTenant("unknown"));
        var configuration = await cache.GetDataStoreConfigurationAsDictionary("acme", "reports");
        Assert.Equal(("acme-store", "reports", "test"), (configuration["Name"], configuration["Tags"], configuration["Type"]));
    }
}
