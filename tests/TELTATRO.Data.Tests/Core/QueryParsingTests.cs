/*
 * Feeds pseudo-query text of the form "-select … -from … -where … -groupby … -orderby … -offset …
 * -fetch" to QuerySpecificationParser, ScalarQuerySpecificationParser and PseudoQueryGenerator,
 * and checks the QuerySpecification that comes out. The tests pin how select columns get aliases
 * and formats, and how where text becomes a tree of expression objects. They also fix which clause
 * combinations are rejected and with what exact message, and that text generated from a parsed
 * specification matches the query that was parsed.
 */
using TELTATRO.Data.Core;
using TELTATRO.Data.Core.OrderByClauses;
using TELTATRO.Data.Core.WhereExpressions;
using Xunit;

namespace TELTATRO.Data.Tests.Core;

public class QueryParsingTests
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own parser.
    /// </summary>
    private readonly QuerySpecificationParser _parser = new();

    [Fact]
    public void Parse_ReadsEveryClauseOfAPseudoQuery()
    {
        // An aggregate with no alias gets one built from function and column, so sum(Amount)
        // becomes "as SumOfAmount", while an explicit alias is kept. A "(format=000)" suffix is
        // taken off the column and stored in ColumnStringFormats under the column's name.
        var spec = _parser.Parse("-select Name, sum(Amount), avg(Price) as AveragePrice, Qty(format=000) -from Orders " +
                                 "-where Status = 'open' and (Region = 'EU' or Region = 'US') -groupby Name, Qty -orderby Name desc, Qty -offset 5 -fetch 10");

        Assert.Equal(new[] { "Name", "sum(Amount) as SumOfAmount", "avg(Price) as AveragePrice", "Qty" }, spec.SelectColumns);
        Assert.Equal("000", spec.ColumnStringFormats["Qty"]);
        Assert.Equal("Orders", spec.FromDataListExpression.FromDataList);
        Assert.Equal(new[] { "Name", "Qty" }, spec.GroupByColumns);
        // A column given without a direction is read as ascending.
        Assert.Equal(new[] { ("Name", OrderByDirection.Desc), ("Qty", OrderByDirection.Asc) }, spec.OrderByColumns.Select(o => (o.ColumnName, o.Direction)));
        Assert.Equal(5, spec.OffsetRowCount);
        Assert.Equal(10, spec.MaxResultsCount);

        // The where text becomes a tree: the top AND group holds the Status comparison and, for
        // the bracketed part, a nested OR group. Quoted values keep their quotes in
        // RightHandClause.
        var and = Assert.IsType<WhereExpressionGroup>(spec.WhereExpression);
        Assert.Equal("AND", and.Operator);
        var status = Assert.IsType<ComparisonExpression>(and.Expressions[0]);
        Assert.Equal(("Status", "=", "'open'"), (status.LeftHandClause, status.Operator, status.RightHandClause));
        var or = Assert.IsType<WhereExpressionGroup>(and.Expressions[1]);
        Assert.Equal("OR", or.Operator);
        Assert.Equal(new[] { "'EU'", "'US'" }, or.Expressions.Cast<ComparisonExpression>().Select(c => c.RightHandClause));
    }

    [Fact]
    public void Parse_ReadsEachKindOfWhereExpression()
    {
        // "= [ … ]" becomes an InExpression. Unquoted items come through as written, and the
        // quoted item with a space keeps its quotes.
        var inExpression = Assert.IsType<InExpression>(_parser.Parse("-select a -from T -where Region = [EU, US, 'A B']").WhereExpression);
        Assert.Equal("Region", inExpression.ColumnName);
        Assert.Equal(new[] { "EU", "US", "'A B'" }, inExpression.Choices);

        var like = Assert.IsType<LikeExpression>(_parser.Parse("-select a -from T -where Name like 'A%'").WhereExpression);
        Assert.Equal(("Name", "A%", (char?)null), (like.ColumnName, like.Pattern, like.EscapeCharacter));

        // The escape character goes into EscapeCharacter, and the pattern keeps it as written,
        // "50!%%".
        var escaped = Assert.IsType<LikeExpression>(_parser.Parse("-select a -from T -where Name like '50!%%' escape '!'").WhereExpression);
        Assert.Equal(("50!%%", (char?)'!'), (escaped.Pattern, escaped.EscapeCharacter));

        Assert.Equal("Note", Assert.IsType<IsNullExpression>(_parser.Parse("-select a -from T -where Note is null").WhereExpression).ColumnName);
        Assert.Equal("Note", Assert.IsType<IsNotNullExpression>(_parser.Parse("-select a -from T -where Note is not null").WhereExpression).ColumnName);
        // "= null" and "<> null" are read as "is null" and "is not null". Other operators with
        // null are rejected, as the bad-query cases below show.
        Assert.IsType<IsNullExpression>(_parser.Parse("-select a -from T -where Note = null").WhereExpression);
        Assert.IsType<IsNotNullExpression>(_parser.Parse("-select a -from T -where Note <> null").WhereExpression);

        var greater = Assert.IsType<ComparisonExpression>(_parser.Parse("-select a -from T -where Qty >= 3").WhereExpression);
        Assert.Equal(">=", greater.Operator);

        // An and/or inside quotes is part of the value, not a logical operator.
        var quoted = Assert.IsType<ComparisonExpression>(_parser.Parse("-select a -from T -where Name = 'salt and pepper'").WhereExpression);
        Assert.Equal("'salt and pepper'", quoted.RightHandClause);
    }

    [Fact]
    public void Parse_RewritesLastAndCsvColumns()
    {
        // last(Price:Date) selects Price alone, orders by Date descending and fetches one row,
        // which yields the Price of the latest Date. The LastName:LastSeen case checks that column
        // names containing "Last" are split at the colon in the same way.
        var last = _parser.Parse("-select last(Price:Date) -from T");
        Assert.Equal(new[] { "Price" }, last.SelectColumns);
        Assert.Equal(1, last.MaxResultsCount);
        var order = Assert.Single(last.OrderByColumns);
        Assert.Equal(("Date", OrderByDirection.Desc), (order.ColumnName, order.Direction));
        var lastName = _parser.Parse("-select last(LastName:LastSeen) -from T");
        Assert.Equal(new[] { "LastName" }, lastName.SelectColumns);
        Assert.Equal("LastSeen", Assert.Single(lastName.OrderByColumns).ColumnName);

        var csv = _parser.Parse("-select csv(Tag) as Tags -from T");
        // csv(Tag) becomes a string_agg over the non-empty text values joined with char(44), and
        // the explicit alias is kept.
        Assert.Equal("string_agg(nullif(convert(nvarchar(max), Tag), ''), char(44)) as Tags", Assert.Single(csv.SelectColumns));

        // count(distinct Name) gets the alias CountOfName, with "distinct" left out of the alias.
        Assert.Equal("count(distinct Name) as CountOfName", Assert.Single(_parser.Parse("-select count(distinct Name) -from T").SelectColumns));
    }

    [Theory]
    [InlineData("-select a", "'-from' clause is required.")]
    [InlineData("-from T", "'-select' clause is required.")]
    [InlineData("-select a -from T -fetch 5", "-fetch cannot be used without -orderby")]
    [InlineData("-select a -from T -orderby a -offset 5", "-offset cannot be used without -fetch")]
    [InlineData("-select a -from T -orderby a -fetch 0", "Could not parse query.  Fetch argument must be greater than 1.  Query: -select a -from T -orderby a ")]
    [InlineData("-select a -from T -where Qty > null", "Operator '>' cannot be used with a null right hand clause. Use 'is null' or 'is not null' instead.")]
    public void Parse_RejectsBadQueries(string query, string message)
    {
        // Messages must match exactly. The fetch-0 case shows that its message carries the query
        // text cut off before "-fetch".
        Assert.Equal(message, Assert.ThrowsAny<Exception>(() => _parser.Parse(query)).Message);
    }

    [Fact]
    public void ScalarParse_KeepsOneNamedColumnAndRejectsOthers()
    {
        var parser = new ScalarQuerySpecificationParser();

        // The scalar parser keeps its one column in SelectColumn and reads the other clauses as
        // the full parser does; here -orderby is present, so -fetch is allowed. "*" or more than
        // one column throws ArgumentException.
        var spec = parser.Parse("-select sum(Amount) -from Orders -where Qty > 1 -orderby Name -fetch 3");
        Assert.Equal("sum(Amount) as SumOfAmount", spec.SelectColumn);
        Assert.Equal("Orders", spec.FromDataListExpression.FromDataList);
        Assert.IsType<ComparisonExpression>(spec.WhereExpression);
        Assert.Equal(3, spec.MaxResultsCount);
        Assert.True(spec.IsValid());

        Assert.Throws<ArgumentException>(() => parser.Parse("-select * -from Orders"));
        Assert.Throws<ArgumentException>(() => parser.Parse("-select a, b -from Orders"));
    }

    [Fact]
    public void PseudoQueryGenerator_WritesASpecificationBackAsText()
    {
        var text = "-select Name, Qty -from Orders -where Status = 'open' and (Region = [EU, US] or Name like 'A%') and Note is null -groupby Name -orderby Name desc, Qty -offset 2 -fetch 4";
        var spec = _parser.Parse(text);

        // Generation puts the table name in square brackets but otherwise reproduces the parsed
        // text, including the in-list, like pattern, null test and nested brackets. A null
        // specification throws ArgumentNullException, and an empty one throws as well.
        var generated = new PseudoQueryGenerator().GeneratePseudoQuery(spec);

        Assert.Equal("-select Name, Qty -from [Orders] -where Status = 'open' and (Region = [EU, US] or Name like 'A%') and Note is null -groupby Name -orderby Name desc, Qty -offset 2 -fetch 4", generated);
        Assert.Throws<ArgumentNullException>(() => new PseudoQueryGenerator().GeneratePseudoQuery(null));
        Assert.ThrowsAny<Exception>(() => new PseudoQueryGenerator().GeneratePseudoQuery(new QuerySpecification()));
    }
}
