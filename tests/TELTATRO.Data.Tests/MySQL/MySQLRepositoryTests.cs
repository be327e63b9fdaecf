/*
 * Integration tests for the generic MySQL repository over a MariaDB Ticket table, plus the
 * connection-level insert, update, get and delete extensions. Each test rebuilds its table through
 * NewRepository or MariaDb.Run and writes rows built by NewTicket. It then reads them back through
 * the repository's query methods to check matching, trimming, date-range and column-mapping rules.
 * A per-test logger records messages, so tests can assert that nothing or nothing error-like was
 * logged.
 */
using MySqlConnector;
using TELTATRO.Data.Core.DapperContrib;
using TELTATRO.Data.MySQL.Repositories;
using Xunit;

namespace TELTATRO.Data.Tests.MySQL;

/// <summary>
/// Tests in one xUnit collection run one at a time, which these tests need because they drop and
/// recreate the same tables.
/// </summary>
[Collection("MariaDB")]
public class MySQLRepositoryTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test starts with an empty logger.
    /// </summary>
    private readonly RecordingErrorLogger _logger = new();

    /// <summary>
    /// Dropping and recreating Ticket gives each test an empty table; the two TEXT columns receive
    /// the list and array properties.
    /// </summary>
    private async Task<MySQLRepository<Ticket, Guid>> NewRepository()
    {
        await MariaDb.Run("DROP TABLE IF EXISTS Ticket",
            "CREATE TABLE Ticket (_id CHAR(36) NOT NULL PRIMARY KEY, FriendlyID VARCHAR(100), Title VARCHAR(200), Category VARCHAR(50), " +
            "Priority INT, CreatedUTC DATETIME, Tags TEXT, Labels TEXT)");
        return new MySQLRepository<Ticket, Guid>(MariaDb.ConnectionString, _logger, registerAllCommonSqlMappers: true);
    }

    /// <summary>
    /// Fills every mapped column with values derived from friendlyID, e.g. "T-1" gives Title "Title
    /// T-1" and Tags ["t-T-1"]; Transient is set only to show that it is not persisted.
    /// </summary>
    private static Ticket NewTicket(string friendlyID, string category, int priority, DateTime created) => new()
    {
        _id = Guid.NewGuid(), FriendlyID = friendlyID, Title = "Title " + friendlyID, Category = category, Priority = priority,
        CreatedUTC = created, Tags = new List<string> { "t-" + friendlyID }, Labels = new[] { "l1", "l2" }, Transient = "not stored"
    };

    [Fact]
    public async Task CreateUpdateUpsertAndDelete_WriteRows()
    {
        var repository = await NewRepository();
        var ticket = NewTicket("T-1", "bug", 1, new DateTime(2024, 1, 10, 8, 0, 0, DateTimeKind.Utc));

        await repository.Create(ticket);
        var stored = await repository.GetByID(ticket._id);
        // DateTime equality ignores Kind, so the next line checks separately that the value read
        // back is marked UTC.
        Assert.Equal(("T-1", "bug", new DateTime(2024, 1, 10, 8, 0, 0)), (stored.FriendlyID, stored.Category, stored.CreatedUTC));
        Assert.Equal(DateTimeKind.Utc, stored.CreatedUTC.Kind);
        Assert.Equal(new List<string> { "t-T-1" }, stored.Tags);
        Assert.Equal(new[] { "l1", "l2" }, stored.Labels);
        Assert.Null(stored.Transient);

        ticket.Category = "feature";
        await repository.Update(ticket);
        Assert.Equal("feature", (await repository.GetByID(ticket._id)).Category);

        ticket.Priority = 5;
        await repository.Upsert(ticket);
        var second = NewTicket("T-2", "bug", 2, DateTime.UtcNow);
        await repository.Save(second);
        // Upsert on the existing id updates Priority to 5 and Save on a new id inserts, leaving
        // exactly two rows.
        Assert.Equal(new[] { ("T-1", 5), ("T-2", 2) }, (await repository.GetAll()).OrderBy(t => t.FriendlyID).Select(t => (t.FriendlyID, t.Priority)));
        Assert.DoesNotContain(_logger.Messages, m => m.StartsWith("error"));

        await repository.Delete(ticket._id);
        Assert.Null(await repository.GetByID(ticket._id));
        // A ticket left with the default Guid id is rejected; ThrowsAsync<Exception> requires
        // exactly System.Exception, not a subtype.
        await Assert.ThrowsAsync<Exception>(() => repository.Create(new Ticket { FriendlyID = "no-id" }));
        await Assert.ThrowsAsync<Exception>(() => repository.Upsert(new Ticket { FriendlyID = "no-id" }));
    }

    [Fact]
    public async Task UpsertMatchedOnFriendlyID_InsertsNewAndUpdatesExisting()
    {
        var repository = await NewRepository();

        var fresh = NewTicket("T-9", "bug", 1, DateTime.UtcNow);
        // An empty id makes the upsert insert, and the generated id is expected back on the
        // object.
        fresh._id = Guid.Empty;
        await repository.UpsertMatchedOnFriendlyID(fresh);
        Assert.NotEqual(Guid.Empty, fresh._id);

        var again = NewTicket("T-9", "ops", 3, DateTime.UtcNow);
        // This ticket has the same FriendlyID but its own fresh id, so the existing row is updated
        // and again is expected to end up with fresh's id; a whitespace-only FriendlyID is an
        // argument error.
        await repository.UpsertMatchedOnFriendlyID(again);

        Assert.Equal(fresh._id, again._id);
        var only = Assert.Single(await repository.GetAll());
        Assert.Equal(("ops", 3), (only.Category, only.Priority));
        Assert.Empty(_logger.Messages);
        await Assert.ThrowsAsync<ArgumentException>(() => repository.UpsertMatchedOnFriendlyID(new Ticket { FriendlyID = " " }));
    }

    [Fact]
    public async Task DeleteBy_RemovesRowsMatchingOneOrTwoFields()
    {
        var repository = await NewRepository();
        await repository.Create(NewTicket("A", "bug", 1, DateTime.UtcNow));
        await repository.Create(NewTicket("B", "bug", 2, DateTime.UtcNow));
        await repository.Create(NewTicket("C", "ops", 2, DateTime.UtcNow));

        // Two field pairs are combined with AND: only B is both "bug" and priority 2, so A
        // (priority 1) and C ("ops") remain.
        await repository.DeleteBy("Category", "bug", "Priority", 2);
        Assert.Equal(new[] { "A", "C" }, (await repository.GetAll()).Select(t => t.FriendlyID).OrderBy(x => x));

        await repository.DeleteBy("Category", "bug");
        Assert.Equal("C", Assert.Single(await repository.GetAll()).FriendlyID);
    }

    [Fact]
    public async Task GetBy_FindsRowsByFieldsAndDates()
    {
        var repository = await NewRepository();
        await repository.Create(NewTicket("A", "bug", 1, new DateTime(2024, 1, 5, 0, 0, 0, DateTimeKind.Utc)));
        await repository.Create(NewTicket(" B ", "bug", 2, new DateTime(2024, 2, 5, 0, 0, 0, DateTimeKind.Utc)));
        await repository.Create(NewTicket("C", "ops", 2, new DateTime(2024, 3, 5, 0, 0, 0, DateTimeKind.Utc)));

        static IEnumerable<string> Ids(IEnumerable<Ticket> tickets) => tickets.Select(t => t.FriendlyID.Trim()).OrderBy(x => x);

        Assert.Equal(new[] { "A", "B" }, Ids(await repository.GetBy("Category", "bug")));
        // Without trimming, "B" does not match the stored " B "; with shouldTrimBeforeComparing
        // both sides compare as "B", and GetByFriendlyID trims by default.
        Assert.Empty(await repository.GetBy("FriendlyID", "B"));
        Assert.Equal(new[] { "B" }, Ids(await repository.GetBy("FriendlyID", "B ", shouldTrimBeforeComparing: true)));
        Assert.Equal("B", (await repository.GetByFriendlyID("B")).FriendlyID.Trim());

        var bugOrPriorityTwo = new[] { Tuple.Create("Category", (object)"bug"), Tuple.Create("Priority", (object)2) };
        // The tuple list defaults to AND, so only B is both bug and priority 2; with "OR", A
        // matches on category and C on priority.
        Assert.Equal(new[] { "B" }, Ids(await repository.GetBy(bugOrPriorityTwo)));
        Assert.Equal(new[] { "A", "B", "C" }, Ids(await repository.GetBy(bugOrPriorityTwo, "OR")));

        var from = new DateTime(2024, 1, 20, 0, 0, 0, DateTimeKind.Utc);
        var to = new DateTime(2024, 3, 10, 0, 0, 0, DateTimeKind.Utc);
        // The range from 20 Jan to 10 Mar takes B (5 Feb) and C (5 Mar) but not A (5 Jan); adding
        // the category filter leaves only B.
        Assert.Equal(new[] { "B", "C" }, Ids(await repository.GetBy(from, to, "CreatedUTC")));
        Assert.Equal(new[] { "B" }, Ids(await repository.GetBy(new[] { Tuple.Create("Category", (object)"bug") }, from, to, "CreatedUTC")));
        await Assert.ThrowsAsync<ArgumentException>(() => repository.GetBy(default, default, "CreatedUTC"));
        await Assert.ThrowsAsync<ArgumentNullException>(() => repository.GetBy(from, to, ""));
    }

    [Fact]
    public async Task AsDictionary_ReturnsRowsAsColumnValues()
    {
        var repository = await NewRepository();
        // The leading space shows how the lookups below trim: "A" and "A\r\n" both find " A", but
        // "A" finds nothing once trimming is turned off.
        var a = NewTicket(" A", "bug", 1, DateTime.UtcNow);
        await repository.Create(a);
        await repository.Create(NewTicket("B", "ops", 2, DateTime.UtcNow));

        Assert.Equal(2, (await repository.GetAllAsDictionary()).Count());
        var row = Assert.Single(await repository.GetByAsDictionary("Category", "ops"));
        Assert.Equal(("B", 2), (row["FriendlyID"], row["Priority"]));
        // Dictionary rows are keyed by column name, and _id comes back as the string form of the
        // CHAR(36) value.
        Assert.Equal(a._id.ToString(), (await repository.GetByFriendlyIDAsDictionary("A"))["_id"]);
        Assert.Equal(a._id.ToString(), (await repository.GetByFriendlyIDAsDictionary("A\r\n"))["_id"]);
        Assert.Null(await repository.GetByFriendlyIDAsDictionary("A", shouldTrimBeforeComparing: false));
    }

    [Fact]
    public async Task ColumnMap_FillsPropertiesFromDifferentlyNamedColumns()
    {
        // Registers column-to-property maps for the assembly holding Contact, so contact_name and
        // email_address are expected to fill Name and Email.
        DapperColumnMapper.EnsureTypeMapsRegistered(typeof(Contact).Assembly);
        var id = Guid.NewGuid();
        await MariaDb.Run("DROP TABLE IF EXISTS legacy_contacts",
            "CREATE TABLE legacy_contacts (_id CHAR(36) NOT NULL PRIMARY KEY, FriendlyID VARCHAR(100), contact_name VARCHAR(100), email_address VARCHAR(100))",
            $"INSERT INTO legacy_contacts VALUES ('{id}', 'c-1', 'Ada', 'ada@example.org')");
        var repository = new MySQLRepository<Contact, Guid>(MariaDb.ConnectionString, _logger, registerAllCommonSqlMappers: true);

        var contact = await repository.GetByFriendlyID("c-1");

        Assert.Equal((id, "Ada", "ada@example.org"), (contact._id, contact.Name, contact.Email));
        Assert.Equal("Ada", Assert.Single(await repository.GetAll()).Name);
    }

    /// <summary>
    /// Id carries [Key]; the test below expects InsertAsync to return the database's AUTO_INCREMENT
    /// value and write it into Id.
    /// </summary>
    public class Counter
    {
        [Key]
        public int Id { get; set; }
        public string Name { get; set; }
    }

    [Fact]
    public async Task SqlMapperExtensions_LetTheDatabaseGenerateAKeyProperty()
    {
        await MariaDb.Run("DROP TABLE IF EXISTS Counter", "CREATE TABLE Counter (Id INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(20))");
        await using var connection = new MySqlConnection(MariaDb.ConnectionString);

        var first = new Counter { Name = "a" };
        var second = new Counter { Name = "b" };
        // The freshly created table numbers from 1, so the two inserts return 1 and 2.
        Assert.Equal(1, await connection.InsertAsync(first));
        Assert.Equal(2, await connection.InsertAsync(second));
        Assert.Equal(2, second.Id);

        second.Name = "b2";
        Assert.True(await connection.UpdateAsync(second));
        Assert.Equal("b2", (await connection.GetAsync<Counter>(2)).Name);
        // Update and Delete report false when no row matches, e.g. Id 99 or a row already deleted.
        Assert.False(await connection.UpdateAsync(new Counter { Id = 99, Name = "x" }));
        Assert.True(await connection.DeleteAsync(first));
        Assert.False(await connection.DeleteAsync(first));
        Assert.Equal(new[] { "b2" }, (await connection.GetAllAsync<Counter>()).Select(c => c.Name));
    }
}
