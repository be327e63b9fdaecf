/*
 * Tests LiteDBDataSource through QueryRunner's text queries against a LiteDB file seeded with four
 * Product documents. The first test covers comparison operators, and/or with parentheses,
 * bracketed in-lists, null checks and a rejected operator; the second covers like patterns; the
 * third covers grouping, multi-key ordering, offset and fetch, column selection, a missing
 * collection and a scalar read. The last test checks column metadata taken from the documents and
 * the SQL-only members, which throw NotSupportedException. Each test calls NewProducts for a fresh
 * file, so no state is shared between tests.
 */
using TELTATRO.Data.Core;
using TELTATRO.Data.Core.FromExpressions;
using TELTATRO.Data.Core.WhereExpressions;
using TELTATRO.Data.LiteDB;
using TELTATRO.Data.LiteDB.Repositories;
using TELTATRO.Data.Tests.Core;
using Xunit;

namespace TELTATRO.Data.Tests.LiteDB;

public class LiteDBDataSourceTests
{
    /// <summary>
    /// The seed by price is 10 Widget Qty 5 Note "blue", 20 Gadget Qty 5 with no Note, 30 Gizmo Qty
    /// 1 Note "red" and 40 Widget Qty 2 Note "007"; the repository writes the file, and a separate
    /// LiteDBDataSource then opens the same path.
    /// </summary>
    private static async Task<(LiteDBDataSource Source, QueryRunner Runner)> NewProducts()
    {
        var path = TempPaths.NewFile();
        var repository = new LiteDBRepository<Product, Guid>(path);
        await repository.Create(new Product { _id = Guid.NewGuid(), Name = "Widget", Price = 10, Qty = 5, Note = "blue" });
        await repository.Create(new Product { _id = Guid.NewGuid(), Name = "Gadget", Price = 20, Qty = 5 });
        await repository.Create(new Product { _id = Guid.NewGuid(), Name = "Gizmo", Price = 30, Qty = 1, Note = "red" });
        await repository.Create(new Product { _id = Guid.NewGuid(), Name = "Widget", Price = 40, Qty = 2, Note = "007" });
        var source = new LiteDBDataSource(path);
        return (source, new QueryRunner(source));
    }

    [Fact]
    public async Task GetRecords_FiltersWithEachComparisonGroupAndIn()
    {
        var (source, runner) = await NewProducts();
        // Wraps a where clause in a full query ordered by Price, so each assertion compares prices
        // in ascending order; they come back as double, hence 10.0 and not 10.
        async Task<IEnumerable<object>> Prices(string where) =>
            (await runner.GetRecords("-select Price -from Product -where " + where + " -orderby Price", CancellationToken.None)).Select(r => r["Price"]);

        Assert.Equal(new object[] { 10.0, 40.0 }, await Prices("Name = 'Widget'"));
        Assert.Equal(new object[] { 20.0, 30.0 }, await Prices("Name != 'Widget'"));
        Assert.Equal(new object[] { 20.0, 30.0 }, await Prices("Name <> 'Widget'"));
        Assert.Equal(new object[] { 30.0, 40.0 }, await Prices("Price > 20"));
        Assert.Equal(new object[] { 20.0, 30.0, 40.0 }, await Prices("Price >= 20"));
        Assert.Equal(new object[] { 10.0 }, await Prices("Price < 20"));
        Assert.Equal(new object[] { 10.0, 20.0 }, await Prices("Price <= 20"));
        Assert.Equal(new object[] { 10.0, 20.0 }, await Prices("Qty = 5 and Price < 30"));
        // The parenthesised pair matches only Gizmo (Qty 1, Price 30), and the Widget rows add 10
        // and 40.
        Assert.Equal(new object[] { 10.0, 30.0, 40.0 }, await Prices("Name = 'Widget' or (Qty = 1 and Price > 20)"));
        // A bracketed list after = works as an in-list: Gadget gives 20 and Gizmo gives 30.
        Assert.Equal(new object[] { 20.0, 30.0 }, await Prices("Name = ['Gadget', 'Gizmo']"));
        // The quoted '007' is compared as text and matches only the 40 row.
        Assert.Equal(new object[] { 40.0 }, await Prices("Note = '007'"));
        // Only Gadget has no Note, so "is null" matches a document that lacks the field.
        Assert.Equal(new object[] { 20.0 }, await Prices("Note is null"));
        Assert.Equal(new object[] { 30.0, 40.0 }, await Prices("Price > 20 and Note is not null"));

        // Building the ComparisonExpression directly lets the test pass operator "~", which the
        // text parser is not asked to handle; GetData is expected to reject it with
        // ArgumentException.
        var unknownOperator = new QuerySpecification
        {
            SelectColumns = new[] { "Price" }, FromDataListExpression = new FromExpression { FromDataList = "Product" },
            WhereExpression = new ComparisonExpression("Price", "~", "1")
        };
        await Assert.ThrowsAsync<ArgumentException>(() => source.GetData(unknownOperator, CancellationToken.None));
    }

    [Fact]
    public async Task GetRecords_MatchesLikePatterns()
    {
        var (_, runner) = await NewProducts();
        // Distinct collapses the two Widget rows, so each expected list names a product once.
        async Task<IEnumerable<object>> Names(string pattern) =>
            (await runner.GetRecords($"-select Name -from Product -where Name like '{pattern}' -orderby Name", CancellationToken.None)).Select(r => r["Name"]).Distinct();

        // % matches any run of characters and _ exactly one: "%get" gives Gadget and Widget, and
        // "G_dget" gives only Gadget.
        Assert.Equal(new object[] { "Gadget", "Gizmo" }, await Names("G%"));
        Assert.Equal(new object[] { "Gadget", "Widget" }, await Names("%get"));
        Assert.Equal(new object[] { "Gizmo", "Widget" }, await Names("%i%"));
        Assert.Equal(new object[] { "Gadget" }, await Names("G_dget"));
        Assert.Equal(new object[] { "Widget" }, await Names("W%t"));
        Assert.Equal(new object[] { "Gizmo" }, await Names("Gizmo"));
        // A like test combines with or: "%get" gives Gadget and Widget, and Qty = 1 adds Gizmo.
        Assert.Equal(new object[] { "Gadget", "Gizmo", "Widget" },
            (await runner.GetRecords("-select Name -from Product -where Name like '%get' or Qty = 1 -orderby Name", CancellationToken.None)).Select(r => r["Name"]).Distinct());
    }

    [Fact]
    public async Task GetRecords_GroupsOrdersPagesAndSelects()
    {
        var (_, runner) = await NewProducts();

        // Grouping by Name folds the two Widget documents into one row, leaving three names sorted
        // descending.
        var grouped = await runner.GetRecords("-select Name -from Product -groupby Name -orderby Name desc", CancellationToken.None);
        Assert.Equal(new object[] { "Widget", "Gizmo", "Gadget" }, grouped.Select(r => r["Name"]));

        // Qty desc then Price desc orders the prices 20, 10, 40, 30; offset 1 skips 20 and fetch 2
        // keeps 10 and 40.
        var ordered = (await runner.GetRecords("-select Name, Price -from Product -orderby Qty desc, Price desc -offset 1 -fetch 2", CancellationToken.None)).ToList();
        Assert.Equal(new object[] { 10.0, 40.0 }, ordered.Select(r => r["Price"]));
        // The keys follow the select list, Name then Price, with no _id.
        Assert.Equal(new[] { "Name", "Price" }, ordered[0].Keys);

        Assert.Equal(new object[] { 40.0 }, (await runner.GetRecords("-select Price -from Product -where Name = 'Widget' -orderby Price desc -fetch 1", CancellationToken.None)).Select(r => r["Price"]));
        // A collection that does not exist yields an empty result, not an error.
        Assert.Empty(await runner.GetRecords("-select Name -from Missing", CancellationToken.None));
        // Only Gizmo has Note 'red', so the scalar is its price, 30.
        Assert.Equal(30.0, await runner.GetScalar<double>("-select Price -from Product -where Note = 'red'", CancellationToken.None));
    }

    [Fact]
    public async Task ColumnDefinitions_DescribeTheFirstDocument_AndSqlMembersAreNotSupported()
    {
        var (source, _) = await NewProducts();

        // The types come from the stored documents: Price is reported as nullable double and _id
        // as guid; a missing collection gives no columns.
        var columns = (await source.GetColumnDefinitions("Product")).ToDictionary(c => c.Name);

        Assert.Equal(("double", typeof(double), true), (columns["Price"].DataType, columns["Price"].DotNetType, columns["Price"].IsNullable));
        Assert.Equal(("guid", typeof(Guid)), (columns["_id"].DataType, columns["_id"].DotNetType));
        Assert.Equal(typeof(string), columns["Name"].DotNetType);
        Assert.Empty(await source.GetColumnDefinitions("Missing"));

        // Stored procedures and raw SQL are SQL-only members; each is expected to throw
        // NotSupportedException for LiteDB.
        await Assert.ThrowsAsync<NotSupportedException>(() => source.GetStoredProcedureColumnDefinitions("p"));
        await Assert.ThrowsAsync<NotSupportedException>(() => source.GetStoredProcedureColumnDefinitionsWithParameterDefaults("p", new Dictionary<string, object>()));
        await Assert.ThrowsAsync<NotSupportedException>(() => source.ExecuteStoredProcedure(new StoredProcedureQueryRequest("p"), CancellationToken.None));
        await Assert.ThrowsAsync<NotSupportedException>(() => source.ExecuteRawSQLNonQuery(new[] { "x" }, false, CancellationToken.None));
    }
}
