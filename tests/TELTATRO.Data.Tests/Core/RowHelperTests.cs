/*
 * Checks the helpers in TELTATRO.Data.Core.Dictionaries on rows built by hand. The GetSafe readers
 * turn a row's loosely typed values into typed ones, with defaults. The converters turn objects
 * into plain or flattened dictionaries, and a NameValueCollection into a dictionary. A comparer
 * matches rows on one column. Each assertion traces one value through one helper.
 */
using System.Collections.Specialized;
using NodaTime;
using TELTATRO.Data.Core.Dictionaries;
using Xunit;

namespace TELTATRO.Data.Tests.Core;

public class RowHelperTests
{
    private enum Colour { Red, Green }

    [Fact]
    public void SafeDictionaryValues_ReadTypedValuesAndDefaultWhenMissing()
    {
        var guid = Guid.NewGuid();
        // Values come in mixed forms: numbers as text, a Guid as a string, a list, plain null and
        // DBNull.Value, so each reader has to convert or default.
        IDictionary<string, object> row = new Dictionary<string, object>
        {
            { "Flag", 1 }, { "Answer", "yes" }, { "Count", "42" }, { "Big", 5_000_000_000L }, { "Amount", "2.345" },
            { "Id", guid.ToString() }, { "When", new DateTime(2024, 5, 6, 7, 8, 9) }, { "Colour", "green" },
            { "Tags", new List<string> { "a", "b" } }, { "Csv", "a, b,,c" }, { "Nothing", null }, { "Null", DBNull.Value }
        };

        // Both 1 and "yes" read as true, and a missing key gives null rather than false.
        Assert.True(row.GetSafeBooleanValue("Flag"));
        Assert.True(row.GetSafeBooleanValue("Answer"));
        Assert.Null(row.GetSafeBooleanValue("Missing"));
        Assert.Null(row.GetSafeBooleanValueNullable("Null"));
        // Key lookup ignores case only when the second argument is true: "count" finds "Count"
        // then, and otherwise falls back to 0.
        Assert.Equal(42, row.GetSafeIntValue("count", true));
        Assert.Equal(0, row.GetSafeIntValue("count"));
        Assert.Null(row.GetSafeIntValueNullable("Missing"));
        Assert.Equal(5_000_000_000L, row.GetSafeLongValue("Big"));
        // The plain decimal reader gives 2.34 from "2.345", while the nullable one called with -1
        // keeps all three places.
        Assert.Equal(2.34m, row.GetSafeDecimalValue("Amount"));
        Assert.Equal(2.345m, row.GetSafeDecimalValueNullable("Amount", -1));
        Assert.Equal(guid, row.GetSafeGuidValue("Id"));
        Assert.Equal(guid, row.GetSafeObjectValue<Guid>("Id"));
        // A null value read as string comes back as "" rather than null.
        Assert.Equal("", row.GetSafeObjectValue<string>("Nothing"));
        // The DateTime returned carries the kind passed in, and a null value gives null.
        Assert.Equal(DateTimeKind.Utc, row.GetSafeDateTimeValue("When", DateTimeKind.Utc).Kind);
        Assert.Null(row.GetSafeDateTimeValue("Nothing"));
        // Both date readers keep the date and drop the time of day.
        Assert.Equal(new LocalDate(2024, 5, 6), row.GetSafeLocalDateValue("When"));
        Assert.Equal(new DateOnly(2024, 5, 6), row.GetSafeDateOnlyValueNullable("When"));
        Assert.Equal(Colour.Green, row.GetSafeEnumValue<Colour>("Colour"));
        Assert.Equal(new List<string> { "a", "b" }, row.GetSafeListOfString("Tags"));
        Assert.Equal("a,b", row.GetSafeListOfStringAsCsvString("Tags"));
        // The csv reader trims spaces and drops the empty item, so "a, b,,c" gives a, b, c.
        Assert.Equal(new List<string> { "a", "b", "c" }, row.GetSafeCsvStringAsList("Csv"));
        // Keys are tried in order and the first one present wins: "Missing" is absent, so the "42"
        // under Count is converted to 42.
        Assert.Equal(42, row.GetItemValueFromFirstOf<int>("Missing", "Count"));
        Assert.Equal(guid, row.GetItemValueFromFirstOf<Guid>("Id"));
        // A null dictionary gives null rather than throwing.
        Assert.Null(((IDictionary<string, object>)null).GetSafeStringValue("Any"));

        // Upsert with true matches keys without regard to case, so it overwrites "Count" instead
        // of adding "count".
        row.Upsert("count", 7, true);
        Assert.Equal(7, row["Count"]);
    }

    private class Line
    {
        public int Qty { get; set; }
        public string Sku { get; set; }
    }

    private class Order
    {
        public string Number { get; set; }
        public Line Main { get; set; }
        public List<Line> Lines { get; set; }
        public List<string> Tags { get; set; }
    }

    [Fact]
    public void ObjectToDictionaryConverters_ListPropertiesAndFlattenNestedOnes()
    {
        var order = new Order
        {
            Number = "A1",
            Main = new Line { Qty = 1, Sku = "m" },
            Lines = new List<Line> { new() { Qty = 2, Sku = "x" } },
            Tags = new List<string> { "t1", "t2" }
        };

        // ToDictionary puts the same nested instance under "Main", skipNestedChildObjects puts
        // null there instead, and a dictionary passed in comes back as itself.
        var plain = order.ToDictionary();
        Assert.Equal("A1", plain["Number"]);
        Assert.Same(order.Main, plain["Main"]);
        Assert.Null(order.ToDictionary(skipNestedChildObjects: true)["Main"]);
        var alreadyDictionary = new Dictionary<string, object> { { "a", 1 } };
        Assert.Same(alreadyDictionary, alreadyDictionary.ToDictionary<object>());

        // Flattening walks nested objects and lists, joining names with "." and indexing list
        // items as [n]. A prefix and separator can be given, as in "Order/Main/Sku".
        var flat = order.ToFlattenedDictionary();
        Assert.Equal("A1", flat["Number"]);
        Assert.Equal(1, flat["Main.Qty"]);
        Assert.Equal("x", flat["Lines[0].Sku"]);
        Assert.Equal("t2", flat["Tags[1]"]);
        Assert.Equal("m", order.ToFlattenedDictionary("Order", "/")["Order/Main/Sku"]);

        // Null values, at the top level or inside a nested dictionary, keep their flattened key
        // with a null value.
        var withNulls = new Dictionary<string, object> { { "Gone", null }, { "Nested", new Dictionary<string, object> { { "Empty", null } } } };
        Assert.Null(withNulls.ToFlattenedDictionary()["Gone"]);
        Assert.Null(new { Extra = withNulls["Nested"] }.ToFlattenedDictionary()["Extra.Empty"]);
    }

    [Fact]
    public void CollectionExtensions_KeepsRepeatedValuesJoinedOrApart()
    {
        var collection = new NameValueCollection { { "a", "1" }, { "a", "2" }, { "b", "3" } };

        // A repeated key's values are joined with a comma by default, giving "1,2". With
        // handleMultipleValuesPerKey they stay apart as an array, while a key with one value stays
        // a plain string.
        Assert.Equal("1,2", collection.ToDictionary()["a"]);
        Assert.Equal(new[] { "1", "2" }, collection.ToDictionary(handleMultipleValuesPerKey: true)["a"]);
        Assert.Equal("3", collection.ToDictionary(handleMultipleValuesPerKey: true)["b"]);
    }

    [Fact]
    public void DataListDictionaryComparer_MatchesRowsOnOneColumn()
    {
        var rows = new List<IDictionary<string, object>>
        {
            new Dictionary<string, object> { { "Code", "A" }, { "Qty", 1 } },
            new Dictionary<string, object> { { "Code", "A" }, { "Qty", 2 } },
            new Dictionary<string, object> { { "Code", "B" }, { "Qty", 3 } },
            new Dictionary<string, object> { { "Code", null }, { "Qty", 4 } }
        };

        // Distinct with this comparer keeps the first row for each Code, so the row with Qty 2 is
        // dropped. The row with a null Code counts as its own value and stays.
        var distinct = rows.Distinct(new DataListDictionaryComparer("Code")).ToList();

        Assert.Equal(new object[] { 1, 3, 4 }, distinct.Select(r => r["Qty"]));
    }
}
