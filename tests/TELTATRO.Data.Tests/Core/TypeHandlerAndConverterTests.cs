/*
 * Calls the Dapper type handlers and JSON converters directly. Each handler's SetValue writes into
 * a MySqlParameter whose Value is then checked, and Parse is given a stored form to read back. The
 * JSON tests run Newtonsoft.Json over a class whose properties carry the converters. The last test
 * checks how SqlMapperExtensions picks a table name.
 */
using MySqlConnector;
using Newtonsoft.Json;
using NodaTime;
using TELTATRO.Data.Core.Adapters;
using TELTATRO.Data.Core.DapperContrib;
using TELTATRO.Data.Core.DapperContrib.TypeHandlers;
using Xunit;

namespace TELTATRO.Data.Tests.Core;

public class TypeHandlerAndConverterTests
{
    [Fact]
    public void TypeHandlers_WriteAndReadTheirStoredForms()
    {
        // One parameter is reused, and each SetValue replaces Value, so each assertion sees only
        // the latest handler's write.
        var parameter = new MySqlParameter();

        // The UTC handler writes the DateTime unchanged and marks values it reads as Utc.
        new DapperDateTimeAsUTCTypeHandler().SetValue(parameter, new DateTime(2024, 1, 2, 3, 4, 5));
        Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), parameter.Value);
        Assert.Equal(DateTimeKind.Utc, new DapperDateTimeAsUTCTypeHandler().Parse(new DateTime(2024, 1, 2)).Kind);

        var guid = Guid.NewGuid();
        // A Guid is stored as its string form and parsed back from that form.
        new DapperGuidTypeHandler().SetValue(parameter, guid);
        Assert.Equal(guid.ToString(), parameter.Value);
        Assert.Equal(guid, new DapperGuidTypeHandler().Parse(guid.ToString()));

        // A LocalDate is written as a DateTime at midnight, and reading drops the time of day
        // (13:00 here).
        new DapperLocalDateTypeHandler().SetValue(parameter, new LocalDate(2024, 2, 29));
        Assert.Equal(new DateTime(2024, 2, 29), parameter.Value);
        Assert.Equal(new LocalDate(2024, 2, 29), new DapperLocalDateTypeHandler().Parse(new DateTime(2024, 2, 29, 13, 0, 0)));

        var list = new DapperFlexStringListTypeHandler();
        // The flex list handler writes a JSON array. Reading keeps string items and puts "???" in
        // place of others, and text that isn't a JSON array, even "{}", becomes a one-item list.
        list.SetValue(parameter, new List<string> { "a", "b" });
        Assert.Equal("[\"a\",\"b\"]", parameter.Value);
        Assert.Equal(new List<string> { "a", "???" }, list.Parse("[\"a\",1]"));
        Assert.Equal(new List<string> { "abc" }, list.Parse("abc"));
        Assert.Equal(new List<string> { "{}" }, list.Parse("{}"));

        var array = new DapperFlexStringArrayTypeHandler();
        array.SetValue(parameter, new[] { "x" });
        Assert.Equal("[\"x\"]", parameter.Value);
        Assert.Equal(new[] { "x", "???" }, array.Parse("[\"x\",null]"));
        Assert.Equal(new[] { "42" }, array.Parse("42"));
        // The array handler reads the same way and also takes a List<string> as it is.
        Assert.Equal(new[] { "p", "q" }, array.Parse(new List<string> { "p", "q" }));

        new JsonTypeHandler().SetValue(parameter, new List<int> { 1, 2 });
        Assert.Equal("[1,2]", parameter.Value);
        Assert.Equal(new List<int> { 1, 2 }, new JsonTypeHandler().Parse(typeof(List<int>), "[1,2]"));
    }

    public class Settings
    {
        public int Size { get; set; }
    }

    [Fact]
    public void ObjectToJsonHandler_NamesTheTypeOfNamedObjectsOnly()
    {
        var parameter = new MySqlParameter();

        // A named type is written with a "$type" property so that Parse can rebuild a Settings,
        // whereas an anonymous value written through the object form carries no "$type".
        new DapperObjectToJsonStringTypeHandler<Settings>().SetValue(parameter, new Settings { Size = 3 });
        Assert.Contains("\"$type\":", (string)parameter.Value);
        Assert.Equal(3, new DapperObjectToJsonStringTypeHandler<Settings>().Parse(parameter.Value).Size);

        new DapperObjectToJsonStringTypeHandler<object>().SetValue(parameter, new { Size = 4 });
        Assert.Equal("{\"Size\":4}", parameter.Value);
    }

    public class Holder
    {
        /// <summary>
        /// With this converter, Numbers can be read either from JSON text held in a string or from
        /// plain JSON.
        /// </summary>
        [JsonConverter(typeof(JsonStringToTypeConverter<List<int>>))]
        public List<int> Numbers { get; set; }

        [JsonConverter(typeof(JsonStringToNullableTypeConverter<Settings>))]
        public Settings Settings { get; set; }
    }

    [Fact]
    public void JsonStringConverters_ReadJsonHeldAsTextAndWriteKeys()
    {
        var fromText = JsonConvert.DeserializeObject<Holder>("{\"Numbers\":\"[1,2]\",\"Settings\":\"{\\\"Size\\\":5}\"}");
        Assert.Equal(new List<int> { 1, 2 }, fromText.Numbers);
        Assert.Equal(5, fromText.Settings.Size);

        var fromJson = JsonConvert.DeserializeObject<Holder>("{\"Numbers\":[3],\"Settings\":{\"Size\":6}}");
        Assert.Equal(new List<int> { 3 }, fromJson.Numbers);
        Assert.Equal(6, fromJson.Settings.Size);
        Assert.Empty(JsonConvert.DeserializeObject<Holder>("{\"Numbers\":[]}").Numbers);

        // An empty string gives null with the nullable converter but throws with the other one.
        Assert.Null(JsonConvert.DeserializeObject<Holder>("{\"Settings\":\"\"}").Settings);
        Assert.Throws<Exception>(() => JsonConvert.DeserializeObject<Holder>("{\"Numbers\":\"\"}"));

        // Writing puts a "Keys" array naming Settings' properties ahead of the properties
        // themselves, while Numbers is written as plain JSON.
        Assert.Equal("{\"Numbers\":[1],\"Settings\":{\"Keys\":[\"Size\"],\"Size\":7}}",
            JsonConvert.SerializeObject(new Holder { Numbers = new List<int> { 1 }, Settings = new Settings { Size = 7 } }));
    }

    [Table("note_rows")]
    private class Tabled
    {
    }

    [Fact]
    public void GetTableName_UsesTheTableAttributeElseTheTypeName()
    {
        // The Table attribute's name wins, and without one the type's name is used, "Note".
        Assert.Equal("note_rows", SqlMapperExtensions.GetTableName(typeof(Tabled)));
        Assert.Equal("Note", SqlMapperExtensions.GetTableName(typeof(Note), null));
    }
}
