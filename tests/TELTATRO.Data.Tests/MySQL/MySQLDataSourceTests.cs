/*
 * Integration tests of MySQLDataSource against the MariaDB server. They cover pseudo-queries run
 * through QueryRunner, scalar reads with formatting and with null and zero replaced by text,
 * column metadata, describing and running a stored procedure with an output parameter, raw SQL
 * with and without a transaction, and the SQL text MySQLGenerator emits. Each test rebuilds the
 * Sale table through NewSalesSource, and the "MariaDB" collection keeps them serial because they
 * share that table.
 */
using MySqlConnector;
using TELTATRO.Data.Core;
using TELTATRO.Data.MySQL;
using Xunit;

namespace TELTATRO.Data.Tests.MySQL;

[Collection("MariaDB")]
public class MySQLDataSourceTests
{
    private static async Task<MySQLDataSource> NewSalesSource()
    {
        // Four rows: EU 1000.50 and 20.00, US 300.25 and APAC 5.00; only row 2 has a Note, and row
        // 4's product "Wid_get" holds a literal underscore for the like tests.
        await MariaDb.Run("DROP TABLE IF EXISTS Sale",
            "CREATE TABLE Sale (Id INT NOT NULL PRIMARY KEY, Region VARCHAR(10) NOT NULL, Product VARCHAR(50), Amount DECIMAL(10,2), Qty INT, Note VARCHAR(100) NULL)",
            "INSERT INTO Sale VALUES (1, 'EU', 'Widget', 1000.50, 3, NULL), (2, 'EU', 'Gadget', 20.00, 1, 'gift'), " +
            "(3, 'US', 'Widget', 300.25, 2, NULL), (4, 'APAC', 'Wid_get', 5.00, 0, NULL)");
        return new MySQLDataSource(MariaDb.ConnectionString);
    }

    [Fact]
    public async Task GetRecords_RunsPseudoQueriesOnMariaDB()
    {
        var runner = new QueryRunner(await NewSalesSource());

        // EU or US with no Note leaves rows 1 and 3; format=0.0 turns Amount into the string
        // "1000.5".
        var rows = (await runner.GetRecords("-select Id, Amount(format=0.0) -from Sale -where Region = ['EU', 'US'] and Note is null -orderby Amount desc", CancellationToken.None)).ToList();
        Assert.Equal(new object[] { 1, 3 }, rows.Select(r => r["Id"]));
        Assert.Equal("1000.5", rows[0]["Amount"]);

        async Task<IEnumerable<object>> Ids(string query) => (await runner.GetRecords(query, CancellationToken.None)).Select(r => r["Id"]);
        Assert.Equal(new object[] { 2, 3 }, await Ids("-select Id -from Sale -orderby Id -offset 1 -fetch 2"));
        // 'Wid%' matches Widget and Wid_get, and the <> drops row 4, leaving 1 and 3.
        Assert.Equal(new object[] { 1, 3 }, await Ids("-select Id -from Sale -where Product like 'Wid%' and Product <> 'Wid_get' -orderby Id"));
        // and binds tighter than or: "Note is not null" gives row 2, while no US row has Qty > 2.
        Assert.Equal(new object[] { 2 }, await Ids("-select Id -from Sale -where Note is not null or Qty > 2 and Region = 'US'"));

        var totals = await runner.GetRecords("-select Region, sum(Amount) -from Sale -groupby Region -orderby Region", CancellationToken.None);
        // A sum column is named "SumOfAmount"; regions sort APAC, EU, US, giving 5.00, 1020.50
        // (1000.50 + 20.00) and 300.25.
        Assert.Equal(new object[] { 5.00m, 1020.50m, 300.25m }, totals.Select(r => r["SumOfAmount"]));
    }

    [Fact]
    public async Task GetScalar_CountsSumsAndFormats()
    {
        var runner = new QueryRunner(await NewSalesSource());

        // count(*) is read back as long.
        Assert.Equal(4L, await runner.GetScalar<long>("-select count(*) -from Sale", CancellationToken.None));
        Assert.Equal(1020.50m, await runner.GetScalar<decimal>("-select sum(Amount) -from Sale -where Region = 'EU'", CancellationToken.None));

        var parser = new ScalarQuerySpecificationParser();
        var formatted = parser.Parse("-select sum(Amount) -from Sale -where Region = 'EU'");
        // Format "N2" with culture "en-US" turns 1020.50 into "1,020.50".
        formatted.ValueFormat = "N2";
        formatted.ValueFormatCultureName = "en-US";
        Assert.Equal("1,020.50", await runner.GetScalar<string>(formatted, CancellationToken.None));

        var none = parser.Parse("-select sum(Amount) -from Sale -where Region = 'XX'");
        // A sum over no rows is null, which comes back as the replacement text.
        none.ReplaceNullWithText = "no sales";
        Assert.Equal("no sales", await runner.GetScalar<string>(none, CancellationToken.None));

        var zero = parser.Parse("-select count(*) -from Sale -where Region = 'XX'");
        // A count over no rows is 0, which Replace0WithText turns into "zero".
        zero.Replace0WithText = "zero";
        Assert.Equal("zero", await runner.GetScalar<string>(zero, CancellationToken.None));
    }

    [Fact]
    public async Task GetColumnDefinitions_DescribesTheTable()
    {
        var source = await NewSalesSource();

        var columns = (await source.GetColumnDefinitions("Sale")).ToDictionary(c => c.Name);

        // Columns come back in table order.
        Assert.Equal(new[] { "Id", "Region", "Product", "Amount", "Qty", "Note" }, columns.Keys);
        // DataTypeDeclaration keeps length and precision; a NOT NULL varchar maps to string, a
        // nullable decimal to decimal? and a NOT NULL INT to int.
        Assert.Equal(("varchar(10)", false, typeof(string)), (columns["Region"].DataTypeDeclaration, columns["Region"].IsNullable, columns["Region"].DotNetType));
        Assert.Equal(("decimal(10,2)", typeof(decimal?)), (columns["Amount"].DataTypeDeclaration, columns["Amount"].DotNetType));
        Assert.Equal(typeof(int), columns["Id"].DotNetType);

        await MariaDb.Run("DROP TABLE IF EXISTS Stamp", "CREATE TABLE Stamp (At TIMESTAMP NULL, Body LONGTEXT)");
        var stamp = (await source.GetColumnDefinitions("Stamp")).ToDictionary(c => c.Name);
        Assert.Equal(typeof(DateTime?), stamp["At"].DotNetType);
        // A LONGTEXT column reports CharMaxLength as int.MaxValue, and a blank table name throws
        // ArgumentNullException.
        Assert.Equal(int.MaxValue, stamp["Body"].CharMaxLength);
        await Assert.ThrowsAsync<ArgumentNullException>(() => source.GetColumnDefinitions(" "));
    }

    [Fact]
    public async Task StoredProcedures_DescribeAndRunWithOutputParameters()
    {
        var source = await NewSalesSource();
        await MariaDb.Run("DROP PROCEDURE IF EXISTS sales_for_region",
            "CREATE PROCEDURE sales_for_region(IN p_region VARCHAR(10), OUT p_count INT) BEGIN " +
            "SELECT Product, Amount FROM Sale WHERE Region = p_region ORDER BY Id; " +
            "SELECT COUNT(*) INTO p_count FROM Sale WHERE Region = p_region; END");

        // Only the SELECT that returns rows is described, Product and Amount; the SELECT ... INTO
        // only sets p_count.
        var described = await source.GetStoredProcedureColumnDefinitions("sales_for_region");
        Assert.Equal(new[] { ("Product", typeof(string)), ("Amount", typeof(decimal?)) }, described.Select(c => (c.Name, c.DotNetType)));
        await MariaDb.Run("DROP PROCEDURE IF EXISTS teltatro_other.sales_for_region",
            "CREATE PROCEDURE teltatro_other.sales_for_region(IN p_region VARCHAR(10)) SELECT p_region AS Region");
        // A schema-qualified name reaches the procedure in teltatro_other, whose single column is
        // Region.
        Assert.Equal("Region", Assert.Single(await source.GetStoredProcedureColumnDefinitions("teltatro_other.sales_for_region")).Name);
        var withDefaults = await source.GetStoredProcedureColumnDefinitionsWithParameterDefaults("sales_for_region", new Dictionary<string, object> { { "p_region", "EU" } });
        Assert.Equal(new[] { "Product", "Amount" }, withDefaults.Select(c => c.Name));

        var count = new StoredProcedureOutputParameter("p_count");
        var rows = await source.ExecuteStoredProcedure(new StoredProcedureQueryRequest("sales_for_region", new StoredProcedureParameter[] { new StoredProcedureInputParameter("p_region", "EU"), count }), CancellationToken.None);

        Assert.Equal(new object[] { "Widget", "Gadget" }, rows.Select(r => r["Product"]));
        // After execution the output parameter's Value holds the EU count, 2; Convert.ToInt32 is
        // used because the test does not fix the value's type.
        Assert.Equal(2, Convert.ToInt32(count.Value));
    }

    [Fact]
    public async Task ExecuteRawSQLNonQuery_CountsRowsAndRollsBackAFailedTransaction()
    {
        var source = await NewSalesSource();

        // The update touches the two EU rows and the delete one row, so the counts are 2 and 1 in
        // statement order.
        var counts = await source.ExecuteRawSQLNonQuery(new[] { "UPDATE Sale SET Qty = Qty + 1 WHERE Region = 'EU'", "DELETE FROM Sale WHERE Id = 4" }, true, CancellationToken.None);
        Assert.Equal(new[] { 2, 1 }, counts);

        var failing = new[] { "DELETE FROM Sale WHERE Id = 1", "INSERT INTO NoSuchTable VALUES (1)" };
        await Assert.ThrowsAsync<MySqlException>(() => source.ExecuteRawSQLNonQuery(failing, true, CancellationToken.None));
        // With a transaction, the failing insert rolls back the delete of Id 1, so three rows
        // remain.
        Assert.Equal(3L, await new QueryRunner(source).GetScalar<long>("-select count(*) -from Sale", CancellationToken.None));

        await Assert.ThrowsAsync<MySqlException>(() => source.ExecuteRawSQLNonQuery(failing, false, CancellationToken.None));
        // Without a transaction the delete stays after the insert fails, leaving two rows.
        Assert.Equal(2L, await new QueryRunner(source).GetScalar<long>("-select count(*) -from Sale", CancellationToken.None));
        // An empty statement list returns an empty array.
        Assert.Empty(await source.ExecuteRawSQLNonQuery(Array.Empty<string>(), true, CancellationToken.None));
    }

    [Fact]
    public void MySQLGenerator_WritesMySQLText()
    {
        var spec = new QuerySpecificationParser().Parse("-select Name, [Price] -from Orders -where Name like 'A\\%%' escape '\\' and Path = 'C:\\dir' -groupby Name -orderby Price desc -fetch 5");

        var sql = new MySQLGenerator().GetSQL(spec);

        // The select is wrapped in a read-uncommitted isolation prefix and a commit; column and
        // table names are backquoted, the backslash escape becomes '#', the backslash in 'C:\dir'
        // is doubled, group by stays unquoted, and fetch 5 becomes limit 5 offset 0.
        Assert.Equal("set transaction isolation level read uncommitted; select `Name`,`Price` from `Orders` where `Name` like 'A#%%' escape '#' and `Path` = 'C:\\\\dir' group by Name order by `Price` desc limit 5 offset 0; commit;", sql);
        spec.FromDataListExpression.ShouldLockDataSource = true;
        // With ShouldLockDataSource set, the isolation prefix is dropped and the text starts at
        // select.
        Assert.StartsWith("select ", new MySQLGenerator().GetSQL(spec));
        // An empty specification is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => new MySQLGenerator().GetSQL(new QuerySpecification()));
        // Dotted names are quoted part by part; splitting on "; " picks the select out of the
        // wrapped text.
        Assert.Equal("select `Orders`.`Name` from `shop`.`Orders`", new MySQLGenerator().GetSQL(new QuerySpecificationParser().Parse("-select Orders.Name -from shop.Orders")).Split("; ")[1]);
    }
}
