/*
 * Runs QueryRunner against a LiteDB file holding two Product rows, so each query goes through text
 * parsing, the data source and result shaping together. GetRecords must apply column formats and
 * accept either text or a parsed specification. GetScalar must convert the single value to T and
 * apply ValueFormat and the null and zero replacements. When the shaped value no longer fits T,
 * the exception must name the option that produced it.
 */
using TELTATRO.Data.Core;
using TELTATRO.Data.LiteDB;
using TELTATRO.Data.LiteDB.Repositories;
using Xunit;

namespace TELTATRO.Data.Tests.Core;

/// <summary>
/// The properties are the columns the queries name. Note is never set in the rows below, so it
/// reads back as null.
/// </summary>
public class Product : PersistableEntityMinimal
{
    public string Name { get; set; }
    public double Price { get; set; }
    public int Qty { get; set; }
    public string Note { get; set; }
}

/// <summary>
/// QueryRunner over a real data source: a LiteDB file the test makes.
/// </summary>
public class QueryRunnerTests
{
    /// <summary>
    /// Each call makes a new file from TempPaths and writes Widget (Price 1234.5, Qty 7) and Gadget
    /// (Price 3, Qty 0), so every test starts from the same two rows.
    /// </summary>
    private static async Task<QueryRunner> RunnerOverProducts()
    {
        var path = TempPaths.NewFile();
        var repository = new LiteDBRepository<Product, Guid>(path);
        await repository.Create(new Product { _id = Guid.NewGuid(), Name = "Widget", Price = 1234.5, Qty = 7 });
        await repository.Create(new Product { _id = Guid.NewGuid(), Name = "Gadget", Price = 3, Qty = 0 });
        return new QueryRunner(new LiteDBDataSource(path));
    }

    [Fact]
    public async Task GetRecords_RunsTextAndAppliesColumnFormats()
    {
        var runner = await RunnerOverProducts();

        // format=000 pads Qty to three digits and yields text, so 0 becomes "000" and 7 becomes
        // "007"; ordering by Name puts Gadget first.
        var rows = (await runner.GetRecords("-select Name, Qty(format=000) -from Product -orderby Name", CancellationToken.None)).ToList();

        Assert.Equal(new[] { "Gadget", "Widget" }, rows.Select(r => r["Name"]));
        Assert.Equal(new[] { "000", "007" }, rows.Select(r => r["Qty"]));

        // Only Widget has a Qty above 1, so exactly one row comes back.
        var fromSpecification = await runner.GetRecords(new QuerySpecificationParser().Parse("-select Name -from Product -where Qty > 1"), CancellationToken.None);
        Assert.Equal("Widget", Assert.Single(fromSpecification)["Name"]);
    }

    [Fact]
    public async Task GetScalar_ConvertsAndFormatsTheValue()
    {
        var runner = await RunnerOverProducts();

        Assert.Equal(7, await runner.GetScalar<int>("-select Qty -from Product -where Name = 'Widget'", CancellationToken.None));
        // Widget's Note is null, which comes back as 0 for int. The int? call then shows that a
        // present value converts normally.
        Assert.Equal(0, await runner.GetScalar<int>("-select Note -from Product -where Name = 'Widget'", CancellationToken.None));
        Assert.Equal(7, await runner.GetScalar<int?>("-select Qty -from Product -where Name = 'Widget'", CancellationToken.None));
        Assert.NotEqual(Guid.Empty, await runner.GetScalar<Guid>("-select _id -from Product -where Name = 'Widget'", CancellationToken.None));

        var formatted = new ScalarQuerySpecificationParser().Parse("-select Price -from Product -where Name = 'Widget'");
        // N2 in de-DE uses a dot to group thousands and a comma for decimals, so 1234.5 becomes
        // "1.234,50".
        formatted.ValueFormat = "N2";
        formatted.ValueFormatCultureName = "de-DE";
        Assert.Equal("1.234,50", await runner.GetScalar<string>(formatted, CancellationToken.None));

        var nullReplaced = new ScalarQuerySpecificationParser().Parse("-select Note -from Product -where Name = 'Widget'");
        nullReplaced.ReplaceNullWithText = "n/a";
        Assert.Equal("n/a", await runner.GetScalar<string>(nullReplaced, CancellationToken.None));

        var zeroReplaced = new ScalarQuerySpecificationParser().Parse("-select Qty -from Product -where Name = 'Gadget'");
        // Gadget's Qty is 0, so Replace0WithText swaps in "none"; reading as string lets the text
        // through.
        zeroReplaced.Replace0WithText = "none";
        Assert.Equal("none", await runner.GetScalar<string>(zeroReplaced, CancellationToken.None));
    }

    [Fact]
    public async Task GetScalar_NamesTheOptionThatMadeTheValueNotFitT()
    {
        var runner = await RunnerOverProducts();

        var formatted = new ScalarQuerySpecificationParser().Parse("-select Price -from Product -where Name = 'Widget'");
        formatted.ValueFormat = "N2";
        // Each option turns the value into text that double or int cannot take, and the
        // exception's message begins with the option that did it.
        Assert.StartsWith("ValueFormat was activated", (await Assert.ThrowsAsync<Exception>(() => runner.GetScalar<double>(formatted, CancellationToken.None))).Message);

        var nullReplaced = new ScalarQuerySpecificationParser().Parse("-select Note -from Product -where Name = 'Widget'");
        nullReplaced.ReplaceNullWithText = "n/a";
        Assert.StartsWith("ReplaceWithNullText was activated", (await Assert.ThrowsAsync<Exception>(() => runner.GetScalar<int>(nullReplaced, CancellationToken.None))).Message);

        var zeroReplaced = new ScalarQuerySpecificationParser().Parse("-select Qty -from Product -where Name = 'Gadget'");
        zeroReplaced.Replace0WithText = "none";
        Assert.StartsWith("Replace0WithText was activated", (await Assert.ThrowsAsync<Exception>(() => runner.GetScalar<int>(zeroReplaced, CancellationToken.None))).Message);

        // With no option set, a Name string that cannot become int gives the "[CAUSE UNKNOWN]"
        // prefix instead.
        Assert.StartsWith("[CAUSE UNKNOWN]", (await Assert.ThrowsAsync<Exception>(() => runner.GetScalar<int>("-select Name -from Product -where Qty = 7", CancellationToken.None))).Message);
    }
}
