/*
 * Unit tests for the T-SQL generator. Query specifications, either parsed from a dash-keyword
 * pseudo-query or built directly, are turned into SQL strings and compared exactly. The tests
 * cover locking hints, bracket quoting, IN lists, guarded division, paging, LIKE escaping,
 * try/catch scalars and the argument checks.
 */
using TELTATRO.Data.Core;
using TELTATRO.Data.Core.FromExpressions;
using TELTATRO.Data.Core.WhereExpressions;
using TELTATRO.Data.SQLServer;
using Xunit;

namespace TELTATRO.Data.Tests.SQLServer;

public class SQLGeneratorTests
{
    private readonly SQLGenerator _generator = new();

    [Fact]
    public void GetSQL_WritesTSqlForAPseudoQuery()
    {
        // The parsed spec does not lock its source, which the expected SQL shows as "with
        // (nolock)" after the table name.
        var spec = new QuerySpecificationParser().Parse(
            "-select Name, a[b], sum(Amount/Qty) as Ratio -from Orders -where Status = 'open' and (Region = ['EU', 'US'] or Note is null) and Code is not null " +
            "-groupby Name, a[b] -orderby a[b] desc, Name -offset 10 -fetch 5");

        // Division by a plain column becomes a CASE that yields NULL when Qty is 0, and the list
        // literal becomes in (...). Order by brackets a[b] with its closing bracket doubled, while
        // group by leaves it bare.
        Assert.Equal("select Name, a[b], sum(CASE WHEN Qty != 0 THEN Amount/Qty ELSE NULL END) as Ratio from Orders with (nolock) " +
                     "where Status = 'open' and (Region in ('EU','US') or Note is null) and Code is not null " +
                     "group by Name,a[b] order by [a[b]]] desc,Name offset 10 rows fetch next 5 rows only", _generator.GetSQL(spec));

        spec.FromDataListExpression.ShouldLockDataSource = true;
        spec.WhereExpression = null;
        spec.MaxResultsCount = null;
        // With MaxResultsCount null the offset/fetch clause is dropped, even though offset 10 is
        // still set.
        Assert.EndsWith("from Orders group by Name,a[b] order by [a[b]]] desc,Name", _generator.GetSQL(spec));

        // An aggregate divided by an aggregate is not wrapped in CASE. Paging with no order-by
        // columns gets order by (select null), since T-SQL offset needs an order by.
        spec.SelectColumns = new[] { "sum(Amount)/sum(Qty) as Ratio" };
        spec.OrderByColumns = null;
        spec.MaxResultsCount = 5;
        Assert.Equal("select sum(Amount)/sum(Qty) as Ratio from Orders group by Name,a[b] order by (select null) offset 10 rows fetch next 5 rows only",
            _generator.GetSQL(spec));
    }

    [Fact]
    public void GetSQL_DoublesQuotesInLikePatterns()
    {
        var spec = new QuerySpecification
        {
            SelectColumns = new[] { "Name" },
            FromDataListExpression = new FromExpression { FromDataList = "People", ShouldLockDataSource = true },
            WhereExpression = new WhereExpressionGroup("OR")
            {
                Expressions = new WhereExpression[] { new LikeExpression("Name", "O'Brien%"), new LikeExpression("Code", "50!%%", '!') }
            }
        };

        // The quote in O'Brien is doubled, OR joins the group's members, and a custom escape
        // character adds an escape clause.
        Assert.Equal("select Name from People where Name like 'O''Brien%' or Code like '50!%%' escape '!'", _generator.GetSQL(spec));
    }

    [Fact]
    public void GetSQL_WrapsAScalarThatDividesAnAggregateInTryCatch()
    {
        var scalar = new ScalarQuerySpecification
        {
            SelectColumn = "sum(Amount)/sum(Qty) as Ratio",
            FromDataListExpression = new FromExpression { FromDataList = "Orders" },
            WhereExpression = new ComparisonExpression("Region", "=", "'EU'")
        };

        // Dividing two aggregates in a scalar wraps the select in begin try/end try; the catch
        // returns 0 under the same alias when ERROR_NUMBER() is 8134.
        var sql = _generator.GetSQL(scalar);

        Assert.StartsWith("begin try\n    select sum(Amount)/sum(Qty) as Ratio from Orders with (nolock) where Region = 'EU'\nend try", sql.ReplaceLineEndings("\n"));
        Assert.Contains("if ERROR_NUMBER() = 8134 select 0 as Ratio", sql);
        Assert.EndsWith("end catch", sql);

        // An upper-case AS is still found and written back as "as". With no alias the catch
        // selects a bare 0, and count(Id), which has no division, is left unwrapped.
        scalar.SelectColumn = "sum(Amount)/sum(Qty) AS Ratio";
        Assert.Contains("if ERROR_NUMBER() = 8134 select 0 as Ratio", _generator.GetSQL(scalar));
        scalar.SelectColumn = "sum(Amount)/sum(Qty)";
        Assert.Contains("if ERROR_NUMBER() = 8134 select 0\n", _generator.GetSQL(scalar).ReplaceLineEndings("\n"));

        scalar.SelectColumn = "count(Id)";
        Assert.Equal("select count(Id) from Orders with (nolock) where Region = 'EU'", _generator.GetSQL(scalar));
    }

    [Fact]
    public void GetSQL_RejectsIncompleteSpecifications()
    {
        // Each spec lacks one required part (the spec itself, the select columns, the from
        // expression, the scalar column or the table name) and is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => _generator.GetSQL((QuerySpecification)null));
        Assert.Throws<ArgumentException>(() => _generator.GetSQL(new QuerySpecification { FromDataListExpression = new FromExpression { FromDataList = "T" } }));
        Assert.Throws<ArgumentException>(() => _generator.GetSQL(new QuerySpecification { SelectColumns = new[] { "a" } }));
        Assert.Throws<ArgumentException>(() => _generator.GetSQL(new ScalarQuerySpecification { FromDataListExpression = new FromExpression { FromDataList = "T" } }));
        Assert.Throws<ArgumentException>(() => _generator.GetSQL(new ScalarQuerySpecification { SelectColumn = "a", FromDataListExpression = new FromExpression() }));
    }
}
