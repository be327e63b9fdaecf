// The README's example: plays the caller of the four libraries. Argument: a MySQL/MariaDB
// connection string.
using TELTATRO.Common.Logging;
using TELTATRO.Common.Tenancy;
using TELTATRO.Data.Core;
using TELTATRO.Data.LiteDB;
using TELTATRO.Data.LiteDB.Repositories;
using TELTATRO.Data.MySQL;
using TELTATRO.Data.MySQL.Repositories;
using TELTATRO.Data.SQLServer;

// Pseudo-query clauses each start with a dash. The same text runs against LiteDB and MySQL, and is
// also turned into T-SQL at the end.
const string query = "-select FriendlyID, Text -from Note -where Text like '%milk%' -orderby FriendlyID";

// LiteDB: a file in the temp folder.
var liteDBFile = Path.Combine(Path.GetTempPath(), "teltatro-example.db");
// Start from an empty file so a rerun does not find last run's notes. File.Delete does not throw
// when the file is absent, so the first run works too.
File.Delete(liteDBFile);
var liteDBNotes = new LiteDBRepository<Note, Guid>(liteDBFile);
await liteDBNotes.Save(new Note { _id = Guid.NewGuid(), FriendlyID = "shopping", Text = "milk and bread" });
await liteDBNotes.Save(new Note { _id = Guid.NewGuid(), FriendlyID = "work", Text = "send the report" });
Console.WriteLine($"LiteDB by FriendlyID: {(await liteDBNotes.GetByFriendlyID("shopping")).Text}, {(await liteDBNotes.GetByFriendlyID("work")).Text}");
foreach (var row in await new QueryRunner(new LiteDBDataSource(liteDBFile)).GetRecords(query, CancellationToken.None))
    Console.WriteLine($"LiteDB query: {row["FriendlyID"]} = {row["Text"]}");

// MySQL: the tenant's repository comes from the cache through the catalog below.
var connectionString = args[0];
var mySQL = new MySQLDataSource(connectionString);
// Recreate the table on each run so the saves below start from no rows. Its columns match Note's
// properties.
await mySQL.ExecuteRawSQLNonQuery(new[] { "DROP TABLE IF EXISTS Note", "CREATE TABLE Note (_id CHAR(36) PRIMARY KEY, FriendlyID VARCHAR(50), Text VARCHAR(200))" }, true, CancellationToken.None);
// The cache gets the tenant's connection through the catalog, which here gives every tenant the
// same connection string.
var cache = new MySQLEntityRepositoryCache<Note, Guid>(new SingleTenantCatalog(connectionString), new ConsoleErrorLogger(), true);
var mySQLNotes = await cache.GetRepositoryForTenant("demo");
await mySQLNotes.Save(new Note { _id = Guid.NewGuid(), FriendlyID = "shopping", Text = "milk and eggs" });
await mySQLNotes.Save(new Note { _id = Guid.NewGuid(), FriendlyID = "garden", Text = "water the roses" });
Console.WriteLine($"MySQL by FriendlyID: {(await mySQLNotes.GetByFriendlyID("shopping")).Text}, {(await mySQLNotes.GetByFriendlyID("garden")).Text}");
var mySQLRunner = new QueryRunner(mySQL);
foreach (var row in await mySQLRunner.GetRecords(query, CancellationToken.None))
    Console.WriteLine($"MySQL query: {row["FriendlyID"]} = {row["Text"]}");
Console.WriteLine($"MySQL count: {await mySQLRunner.GetScalar<long>("-select count(*) -from Note", CancellationToken.None)}");

// SQL Server: no server here, only the T-SQL for the same query.
Console.WriteLine("SQL Server: " + new SQLGenerator().GetSQL(new QuerySpecificationParser().Parse(query)));

/// <summary>
/// FriendlyID is set by the caller rather than computed, and GetByFriendlyID finds rows by it.
/// </summary>
public class Note : PersistableEntityWithAssignedFriendlyID
{
    public string Text { get; set; }
}

/// <summary>
/// Every tenant code maps to the one connection string with Type MySQL. The tag is ignored.
/// </summary>
public class SingleTenantCatalog(string connectionString) : ITenantCatalog
{
    public Task<DataStoreConfiguration> GetDataStoreConfiguration(string tenantCode, string tag) =>
        Task.FromResult(new DataStoreConfiguration { ConnectionString = connectionString, Name = tenantCode, Type = "MySQL" });
}

/// <summary>
/// Errors go to standard error and system messages to standard output, and metadata is dropped. The
/// overload taking an exception and a message prints only the message.
/// </summary>
public class ConsoleErrorLogger : IErrorLogger
{
    public void AddToErrorLog(Exception exception, LogMetaData logMetaData) => Console.Error.WriteLine(exception.Message);
    public void AddToErrorLog(Exception exception, string message) => Console.Error.WriteLine(message);
    public void AddToErrorLog(string message) => Console.Error.WriteLine(message);
    public void AddToSystemLog(string message) => Console.WriteLine(message);
    public void AddToSystemLog(string message, LogMetaData logMetaData) => Console.WriteLine(message);
}
