/*
 * Runs the same repository scenarios on LiteDBRepository<Note> and LiteDBRepository<Note, Guid>,
 * both used through IEntityRepository<Note, Guid> and each on a new temp file. The theories cover
 * create, update, upsert, save and delete; upsert matched on FriendlyID; deleting by one or two
 * field values; lookups by fields, trimmed values, AND/OR pairs and date ranges; and results
 * returned as dictionaries. A final fact checks that a bare file name is placed in a data folder
 * taken from XDG_DATA_HOME.
 */
using TELTATRO.Data.Core.Repositories;
using TELTATRO.Data.LiteDB.Repositories;
using Xunit;

namespace TELTATRO.Data.Tests.LiteDB;

/// <summary>
/// Both LiteDB repositories run the same repository jobs, each on a file of its own.
/// </summary>
public class LiteDBRepositoryTests
{
    public static TheoryData<string> Repositories => new() { "single", "pair" };

    /// <summary>
    /// "single" selects the one-type-parameter repository; any other value selects the pair.
    /// </summary>
    private static IEntityRepository<Note, Guid> NewRepository(string kind) => kind == "single"
        ? new LiteDBRepository<Note>(TempPaths.NewFile())
        : new LiteDBRepository<Note, Guid>(TempPaths.NewFile());

    /// <summary>
    /// Each note gets a fresh _id and a title and one tag derived from its friendly ID, so tests
    /// can check that lists round-trip.
    /// </summary>
    private static Note NewNote(string friendlyID, string category, int priority, DateTime created) => new()
    {
        _id = Guid.NewGuid(), FriendlyID = friendlyID, Title = "Title " + friendlyID, Category = category, Priority = priority,
        CreatedUTC = created, Tags = new List<string> { "t-" + friendlyID }
    };

    [Theory]
    [MemberData(nameof(Repositories))]
    public async Task CreateUpdateUpsertAndDelete_WriteDocuments(string kind)
    {
        var repository = NewRepository(kind);
        var note = NewNote("N-1", "work", 1, DateTime.UtcNow);

        await repository.Create(note);
        // The Tags list is read back intact from the stored document.
        Assert.Equal(new List<string> { "t-N-1" }, (await repository.GetByID(note._id)).Tags);

        note.Category = "home";
        await repository.Update(note);
        Assert.Equal("home", (await repository.GetByID(note._id)).Category);

        note.Priority = 4;
        await repository.Upsert(note);
        await repository.Save(NewNote("N-2", "work", 2, DateTime.UtcNow));
        // Upsert changed N-1's priority to 4 without adding a second N-1, and Save added N-2.
        Assert.Equal(new[] { ("N-1", 4), ("N-2", 2) }, (await repository.GetAll()).OrderBy(n => n.FriendlyID).Select(n => (n.FriendlyID, n.Priority)));

        await repository.Delete(note._id);
        Assert.Null(await repository.GetByID(note._id));
        // A Note left with Guid.Empty as _id makes Create and Save throw; ThrowsAsync<Exception>
        // requires the exact type Exception, not a subclass.
        await Assert.ThrowsAsync<Exception>(() => repository.Create(new Note { FriendlyID = "no-id" }));
        await Assert.ThrowsAsync<Exception>(() => repository.Save(new Note { FriendlyID = "no-id" }));
    }

    [Theory]
    [MemberData(nameof(Repositories))]
    public async Task UpsertMatchedOnFriendlyID_InsertsNewAndUpdatesExisting(string kind)
    {
        var repository = NewRepository(kind);

        var fresh = NewNote("N-9", "work", 1, DateTime.UtcNow);
        // With _id set to Guid.Empty, upsert finds no FriendlyID match, inserts and writes the new
        // ID back into the object.
        fresh._id = Guid.Empty;
        await repository.UpsertMatchedOnFriendlyID(fresh);
        Assert.NotEqual(Guid.Empty, fresh._id);

        var again = NewNote("N-9", "home", 3, DateTime.UtcNow);
        await repository.UpsertMatchedOnFriendlyID(again);

        // A second note with the same FriendlyID takes over the stored ID and replaces its fields,
        // leaving one document.
        Assert.Equal(fresh._id, again._id);
        Assert.Equal(("home", 3), (await repository.GetAll()).Select(n => (n.Category, n.Priority)).Single());
        // An empty FriendlyID is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => repository.UpsertMatchedOnFriendlyID(new Note { FriendlyID = "" }));
    }

    [Theory]
    [MemberData(nameof(Repositories))]
    public async Task DeleteBy_RemovesDocumentsMatchingOneOrTwoFields(string kind)
    {
        var repository = NewRepository(kind);
        await repository.Create(NewNote("A", "work", 1, DateTime.UtcNow));
        await repository.Create(NewNote("B", "work", 2, DateTime.UtcNow));
        await repository.Create(NewNote("C", "home", 2, DateTime.UtcNow));

        // The two-field form deletes only documents that match both: B (work, 2) goes, A (work, 1)
        // and C (home, 2) stay.
        await repository.DeleteBy("Category", "work", "Priority", 2);
        Assert.Equal(new[] { "A", "C" }, (await repository.GetAll()).Select(n => n.FriendlyID).OrderBy(x => x));

        // One field deletes A, the remaining work note.
        await repository.DeleteBy("Category", "work");
        Assert.Equal("C", Assert.Single(await repository.GetAll()).FriendlyID);
    }

    [Theory]
    [MemberData(nameof(Repositories))]
    public async Task GetBy_FindsDocumentsByFieldsAndDates(string kind)
    {
        var repository = NewRepository(kind);
        await repository.Create(NewNote("A", "work", 1, new DateTime(2024, 1, 5, 0, 0, 0, DateTimeKind.Utc)));
        await repository.Create(NewNote("B", "work", 2, new DateTime(2024, 2, 5, 0, 0, 0, DateTimeKind.Utc)));
        await repository.Create(NewNote("C", "home", 2, new DateTime(2024, 3, 5, 0, 0, 0, DateTimeKind.Utc)));

        static IEnumerable<string> Ids(IEnumerable<Note> notes) => notes.Select(n => n.FriendlyID.Trim()).OrderBy(x => x);

        Assert.Equal(new[] { "A", "B" }, Ids(await repository.GetBy("Category", "work")));
        // The untrimmed "B " matches nothing; with shouldTrimBeforeComparing the value is trimmed
        // and finds B.
        Assert.Empty(await repository.GetBy("FriendlyID", "B "));
        Assert.Equal(new[] { "B" }, Ids(await repository.GetBy("FriendlyID", "B ", shouldTrimBeforeComparing: true)));
        Assert.Equal("B", (await repository.GetByFriendlyID("B")).FriendlyID.Trim());

        var workOrPriorityTwo = new[] { Tuple.Create("Category", (object)"work"), Tuple.Create("Priority", (object)2) };
        // Pairs combine with AND by default, so only B is both work and priority 2; one pair gives
        // both work notes, and "OR" gives all three.
        Assert.Equal(new[] { "B" }, Ids(await repository.GetBy(workOrPriorityTwo)));
        Assert.Equal(new[] { "A", "B" }, Ids(await repository.GetBy(workOrPriorityTwo.Take(1).ToArray())));
        Assert.Equal(new[] { "A", "B", "C" }, Ids(await repository.GetBy(workOrPriorityTwo, "OR")));

        var from = new DateTime(2024, 1, 20, 0, 0, 0, DateTimeKind.Utc);
        var to = new DateTime(2024, 3, 10, 0, 0, 0, DateTimeKind.Utc);
        // The range starts after A was created and covers B and C.
        Assert.Equal(new[] { "B", "C" }, Ids(await repository.GetBy(from, to, "CreatedUTC")));
        // An empty filter list adds no condition; the Category work filter then narrows the range
        // to B.
        Assert.Equal(new[] { "B", "C" }, Ids(await repository.GetBy(Array.Empty<Tuple<string, object>>(), from, to, "CreatedUTC")));
        Assert.Equal(new[] { "B" }, Ids(await repository.GetBy(new[] { Tuple.Create("Category", (object)"work") }, from, to, "CreatedUTC")));
        // Default from and to values make the range lookup throw ArgumentException, and a null
        // field name throws ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentException>(() => repository.GetBy(default, default, "CreatedUTC"));
        await Assert.ThrowsAsync<ArgumentNullException>(() => repository.GetBy(from, to, null));
    }

    [Theory]
    [MemberData(nameof(Repositories))]
    public async Task AsDictionary_ReturnsDocumentsAsPropertyValues(string kind)
    {
        var repository = NewRepository(kind);
        var a = NewNote("A", "work", 1, DateTime.UtcNow);
        await repository.Create(a);
        await repository.Create(NewNote("B", "home", 2, DateTime.UtcNow));

        // Each row is keyed by property name, so "FriendlyID" and "Priority" read back B and 2.
        Assert.Equal(2, (await repository.GetAllAsDictionary()).Count());
        var row = Assert.Single(await repository.GetByAsDictionary("Category", "home"));
        Assert.Equal(("B", 2), (row["FriendlyID"], row["Priority"]));
        // Trimming is on by default, so " A" finds A; with it turned off the lookup returns null.
        Assert.Equal(a._id, (await repository.GetByFriendlyIDAsDictionary(" A"))["_id"]);
        Assert.Null(await repository.GetByFriendlyIDAsDictionary(" A", shouldTrimBeforeComparing: false));
    }

    [Fact]
    public async Task Repository_CreatesTheDefaultDataFolderWhenMissing()
    {
        // The variable is process-wide, so its previous value is kept and restored in finally to
        // avoid affecting other tests.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "teltatro-tests", Guid.NewGuid().ToString("N"))).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            // Given only a file name, the repository creates "B3Data" under XDG_DATA_HOME and
            // stores the file there, as the File.Exists check shows.
            var repository = new LiteDBRepository<Note>("notes.db");
            var note = NewNote("N-1", "work", 1, DateTime.UtcNow);
            await repository.Save(note);

            Assert.Equal("N-1", (await repository.GetByID(note._id)).FriendlyID);
            Assert.True(File.Exists(Path.Combine(home, "B3Data", "notes.db")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }
}
