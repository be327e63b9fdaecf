/*
 * Adds a reader extension that returns a column's value, with JSON-typed columns parsed by
 * Json.NET instead of left as text.
 */
using MySqlConnector;
using Newtonsoft.Json;
using System;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace TELTATRO.Data.MySQL
{
    internal static class Extensions
    {
        public static object GetTypedValue(this MySqlDataReader dr, int index)
        {
            string t = dr.GetDataTypeName(index);
            object v = dr.GetValue(index);

            // Only these two casings count as JSON; any other type name returns the raw value.
            if (t == "JSON" || t == "json")
            {
                v = JsonConvert.DeserializeObject(Convert.ToString(v));
            }
            return v;
        }
        private static readonly Regex MatchEscapedForeignKey = new Regex(@"(\[(\w+\[\w+\])\]\])", RegexOptions.Compiled);
    }
}
