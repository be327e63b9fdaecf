/*
 * Tests LiteDBManager against temporary LiteDB files: saving, bulk inserting, querying, counting
 * and deleting through ILiteDBManager; indexes, collections, size, shrinking, health and dropping
 * data; recovery when the file is damaged, with the recording logger collecting the messages; and
 * storing an ExplicitKey property as the document ID after ConfigureForIdentifierAttributes. Each
 * test works on its own new file path.
 */
using LiteDB;
using TELTATRO.Data.Core;
using TELTATRO.Data.Core.DapperContrib;
using TELTATRO.Data.LiteDB;
using TELTATRO.Data.Tests.Core;
using Xunit;

namespace TELTATRO.Data.Tests.LiteDB;

public class LiteDBManagerTests
{
    [Fact]
    public void Manager_SavesQueriesCountsAndDeletes()
    {
        var logger = new RecordingErrorLogger();
        ILiteDBManager manager = new LiteDBManager(logger, TempPaths.NewFile());
        var first = new Note { FriendlyID = "n-1", Category = "work", Priority = 1 };

        manager.Save(first);
        // Save is given a Note without an _id and leaves a non-empty Guid on the object, so the
        // caller can read back the assigned ID.
        Assert.NotEqual(Guid.Empty, first._id);
        Assert.Equal("n-1", manager.GetOne<Note>(first._id).FriendlyID);

        // BulkInsert returns the number of documents inserted, 2; the count by collection name
        // "Note" matches the typed count.
        var added = manager.BulkInsert(new[] { new Note { FriendlyID = "n-2", Category = "home", Priority = 2 }, new Note { FriendlyID = "n-3", Category = "home", Priority = 3 } });
        Assert.Equal(3, manager.GetCount<Note>());
        Assert.Equal(2, added);
        Assert.Equal(2, manager.GetCount<Note>(n => n.Category == "home"));
        Assert.Equal(3, manager.GetCount("Note"));
        Assert.Equal(new[] { "n-2", "n-3" }, manager.Query<Note>(n => n.Priority > 1).Select(n => n.FriendlyID).OrderBy(x => x));
        Assert.Equal(3, manager.GetMany<Note>().Count());

        Assert.True(manager.Delete(first));
        // After Delete succeeds, deleting the same ID again returns false instead of throwing.
        Assert.False(manager.DeleteByID<Note>(first._id));
        Assert.True(manager.DeleteByID<Note>(manager.GetMany<Note>().First()._id));
        Assert.Equal(1, manager.GetCount<Note>());
        // Convert.ToDateTime on an int throws InvalidCastException; the test expects it to reach
        // the caller, with the count unchanged and nothing logged.
        Assert.Throws<InvalidCastException>(() => manager.Query<Note>(n => Convert.ToDateTime(n.Priority) > DateTime.MinValue));
        Assert.Equal(1, manager.GetCount<Note>());
        Assert.Empty(logger.Messages);
    }

    [Fact]
    public void Manager_ManagesIndexesCollectionsAndTheFile()
    {
        var path = TempPaths.NewFile();
        var manager = new LiteDBManager(new RecordingErrorLogger(), path);
        Assert.Equal(path, manager.DatabaseFilePath);
        // Before any write the file does not exist and its size is reported as 0.
        Assert.False(manager.DatabaseExists());
        Assert.Equal(0, manager.GetDatabaseSize());

        Assert.False(manager.CollectionExists<Note>());
        manager.Save(new Note { FriendlyID = "n-1" });
        manager.Save(new Product { Name = "p" });
        // A unique index on FriendlyID makes a second Note with "n-1" fail with LiteException.
        Assert.True(manager.CreateIndex<Note>("FriendlyID", unique: true));
        Assert.Throws<LiteException>(() => manager.Save(new Note { FriendlyID = "n-1" }));
        Assert.True(manager.CollectionExists<Note>());
        // Collection names come from the type names Note and Product.
        Assert.Equal(new[] { "Note", "Product" }, manager.GetCollectionNames().OrderBy(x => x));
        Assert.True(manager.DatabaseExists());
        Assert.True(manager.GetDatabaseSize() > 0);

        Assert.True(manager.DropCollection<Note>());
        Assert.Equal(new[] { "Product" }, manager.GetCollectionNames());
        // Shrink runs after the drop; CheckHealth then reports one remaining collection.
        manager.Shrink();
        var health = manager.CheckHealth();
        Assert.True(health.IsHealthy);
        Assert.Equal(1, health.CollectionCount);

        manager.DropAllData();
        Assert.Empty(manager.GetCollectionNames());
    }

    [Fact]
    public void Manager_RecoversFromADamagedFileAndLogsIt()
    {
        var path = TempPaths.NewFile();
        // Twenty notes are written with a plain LiteDatabase, which is closed before the file is
        // damaged and before any manager opens it.
        using (var db = new LiteDatabase(new ConnectionString { Filename = path, Collation = new Collation("en-US/None") }))
        {
            db.GetCollection<Note>().InsertBulk(Enumerable.Range(0, 20).Select(i => new Note { _id = Guid.NewGuid(), FriendlyID = "before-" + i }));
        }
        using (var file = File.OpenWrite(path))
        {
            // Overwrites the start of the collection page that follows the header page.
            file.Seek(8192, SeekOrigin.Begin);
            file.Write(Enumerable.Repeat((byte)0x5A, 64).ToArray());
        }
        var logger = new RecordingErrorLogger();
        var manager = new LiteDBManager(logger, path);
        // A second manager on the same path must read the note the first one saves after
        // recovering.
        var other = new LiteDBManager(new RecordingErrorLogger(), path);

        var note = new Note { FriendlyID = "after-recovery" };
        // This save meets the damaged file; the messages asserted below expect the manager to
        // detect corruption in Note, delete the file and retry the operation.
        manager.Save(note);

        Assert.Equal("after-recovery", manager.GetOne<Note>(note._id).FriendlyID);
        Assert.Equal("after-recovery", other.GetOne<Note>(note._id).FriendlyID);
        Assert.Contains(logger.Messages, m => m.StartsWith("system: Database corruption detected in collection Note"));
        Assert.Contains(logger.Messages, m => m.StartsWith("system: Deleted corrupted database file at " + path));
        Assert.Contains("system: Database recovered successfully. Retrying operation for Note...", logger.Messages);
    }

    public class Badge
    {
        [ExplicitKey]
        public string Code { get; set; }
        public string Holder { get; set; }
    }

    [Fact]
    public async Task ConfigureForIdentifierAttributes_StoresTheExplicitKeyAsDocumentID()
    {
        // Called before the Badge is inserted, so the query below finds the ExplicitKey Code
        // stored as the document _id.
        LiteDBMapperExtensions.ConfigureForIdentifierAttributes();
        var path = TempPaths.NewFile();
        using (var db = new LiteDatabase(path))
        {
            db.GetCollection<Badge>().Insert(new Badge { Code = "B-7", Holder = "Ada" });
        }

        // The data source exposes the key under "_id", which reads back as "B-7".
        var row = Assert.Single(await new QueryRunner(new LiteDBDataSource(path)).GetRecords("-select _id, Holder -from Badge", CancellationToken.None));

        Assert.Equal(("B-7", "Ada"), (row["_id"], row["Holder"]));
    }
}
