/*
 * Checks the filter and where-expression models and two entity helpers without any data source.
 * Validate must accept good operators, column names and values and throw ArgumentException on bad
 * ones. An expression must turn into a filter, and a date filter must wrap that filter. A
 * PersistableEntity must work out FriendlyID from its FriendlyIDFunc on every read, and
 * ColumnInformation must write a type declaration with or without length and precision.
 */
using TELTATRO.Data.Core;
using TELTATRO.Data.Core.DataSource;
using TELTATRO.Data.Core.QueryParameters;
using TELTATRO.Data.Core.WhereExpressions;
using Xunit;

namespace TELTATRO.Data.Tests.Core;

public class FilterModelTests
{
    [Fact]
    public void QueryParameters_ValidateAndBuildFilters()
    {
        // "=" (through EqualExpression) and "!=" both pass, but "==" is not an accepted operator.
        ConstantValueExpression.EqualExpression("Qty", 3).Validate();
        new ConstantValueExpression<int>("Qty", "!=", 3).Validate();
        Assert.Throws<ArgumentException>(() => new ConstantValueExpression<int>("Qty", "==", 3).Validate());
        // A null value to compare is rejected even with a valid operator, and the next line shows
        // that a blank column name fails too.
        Assert.Throws<ArgumentException>(() => new ConstantValueExpression<string>("Qty", "=", null).Validate());
        Assert.Throws<ArgumentException>(() => new ConstantValueExpression<int>(" ", "=", 3).Validate());
        new ColumnValueExpression<int>("Qty", "<", "Max").Validate();
        Assert.Throws<ArgumentException>(() => new ColumnValueExpression<int>("Qty", "<", "").Validate());
        // Group operators are matched in capitals: "OR" passes while lowercase "and" throws.
        new ExpressionGroup("OR").Validate();
        Assert.Throws<ArgumentException>(() => new ExpressionGroup("and").Validate());

        var equal = ConstantValueExpression.EqualExpression("Name", "a");
        // ToFilter wraps the one expression in a group using the operator given. The filter's
        // sampling defaults to every 1st record ordered by "_id".
        var filter = equal.ToFilter("OR");
        Assert.Equal("OR", filter.ExpressionGroup.Operator);
        Assert.Same(equal, Assert.Single(filter.ExpressionGroup.Expressions));
        Assert.Equal((1, "_id"), (filter.GetEveryNthRecord, filter.GetEveryNthRecordOrderingColumnName));

        var from = new DateTime(2024, 1, 1);
        var to = new DateTime(2024, 1, 31);
        // SetDateFilter makes a new AND group. Its first two members are the >= and <= bounds on
        // Created, and its third is the previous OR group. On a fresh DataListItemsFilter there is
        // no earlier group, so only the two bounds are left.
        var dated = filter.SetDateFilter("Created", from, to).ExpressionGroup;
        Assert.Equal("AND", dated.Operator);
        var bounds = dated.Expressions.Take(2).Cast<ConstantValueExpression<DateTime>>().Select(e => (e.ColumnName, e.Operator, e.ValueToCompare));
        Assert.Equal(new[] { ("Created", ">=", from), ("Created", "<=", to) }, bounds);
        Assert.Equal("OR", Assert.IsType<ExpressionGroup>(dated.Expressions[2]).Operator);
        Assert.Equal(2, new DataListItemsFilter().SetDateFilter("Created", from, to).ExpressionGroup.Expressions.Length);
    }

    [Fact]
    public void WhereExpressions_Validate()
    {
        new ComparisonExpression("a", "<>", "1").Validate();
        Assert.Throws<ArgumentException>(() => new ComparisonExpression("a", "=~", "1").Validate());
        Assert.Throws<ArgumentException>(() => new ComparisonExpression("a", "=", " ").Validate());
        Assert.Throws<ArgumentException>(() => new ComparisonExpression("", "=", "1").Validate());
        Assert.Throws<ArgumentException>(() => new InExpression("a", Array.Empty<string>()).Validate());
        Assert.Throws<ArgumentException>(() => new LikeExpression("a", "").Validate());
        Assert.Throws<ArgumentException>(() => new IsNullExpression(" ").Validate());
        Assert.Throws<ArgumentException>(() => new IsNotNullExpression(null).Validate());
        new WhereExpressionGroup("OR").Validate();
        Assert.Throws<ArgumentException>(() => new WhereExpressionGroup("XOR").Validate());
    }

    private class Customer : PersistableEntity
    {
        public string Code { get; set; }
        /// <summary>
        /// When Code is null the func itself is null, so the entity can be tested both with no
        /// FriendlyIDFunc and with one that returns blank text.
        /// </summary>
        protected override Func<string> FriendlyIDFunc => Code == null ? null : () => Code;
    }

    [Fact]
    public void PersistableEntity_ComputesFriendlyIDEachRead()
    {
        var customer = new Customer { Code = "C-1" };
        // FriendlyID is worked out again on each read, so changing Code changes it. A blank result
        // and a missing func throw InvalidOperationException with different messages.
        Assert.Equal("C-1", customer.FriendlyID);
        customer.Code = "C-2";
        Assert.Equal("C-2", customer.FriendlyID);

        customer.Code = " ";
        Assert.Contains("FriendlyIDFunc returned null/empty FriendlyID", Assert.Throws<InvalidOperationException>(() => customer.FriendlyID).Message);
        customer.Code = null;
        Assert.Equal("FriendlyIDFunc not implemented.", Assert.Throws<InvalidOperationException>(() => customer.FriendlyID).Message);
    }

    [Fact]
    public void ColumnInformation_DeclaresLengthOrPrecision()
    {
        // A length of -1 is written as "max" and a length of 50 goes in brackets. Precision 18 and
        // scale 2 give decimal(18,2), yet int keeps no brackets even with precision 10 and scale
        // 0, so the type decides whether the numbers appear.
        Assert.Equal("nvarchar(max)", new ColumnInformation("a", "nvarchar", true, -1, null, null, typeof(string)).DataTypeDeclaration);
        Assert.Equal("nvarchar(50)", new ColumnInformation("a", "nvarchar", true, 50, null, null, typeof(string)).DataTypeDeclaration);
        Assert.Equal("decimal(18,2)", new ColumnInformation("a", "decimal", false, null, 18, 2, typeof(decimal)).DataTypeDeclaration);
        Assert.Equal("int", new ColumnInformation("a", "int", false, null, 10, 0, typeof(int)).DataTypeDeclaration);
    }
}
