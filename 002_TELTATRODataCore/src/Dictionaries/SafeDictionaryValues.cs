/*
 * Converts loosely typed values in string-keyed object dictionaries, such as database rows, into
 * typed results, mostly returning null, zero or default instead of throwing for a null dictionary,
 * a missing key or text that will not parse. Nearly every getter runs the same steps: resolve the
 * key, look it up, turn the value into text with Convert.ToString, then TryParse it. Nullable
 * variants return null where their plain twins return zero. GetSafeObjectValue<T>, GetSafeValue on
 * object dictionaries and the Convert.ToDateTime-based date getters convert directly and can
 * throw.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Humanizer;
using NodaTime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELTATRO.Data.Core.Dictionaries
{
    public static class SafeDictionaryValues
    {
        /// <summary>
        /// Reads int and long numbers directly and everything else as text. Other numeric types
        /// such as short or byte take the text path, where "1" does not parse, so they give null.
        /// </summary>
        public static bool? GetSafeBooleanValue(this IDictionary<string, object> dic, string keyName,
            bool useCaseInsensitiveKeySearch = false)
        {
            if (dic == null) return null;

            // With case-insensitive search, the first key in enumeration order that equals keyName
            // ignoring case is used. If none matches, keyName itself is looked up and simply
            // misses. The same resolution is repeated in the methods below.
            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (dic.ContainsKey(key))
            {
                //Capture bools stored as numbers, e.g. in SQL databases as TINYINT(1)
                if (dic[key] is int)
                {
                    return (int) dic[key] != 0;
                }

                if (dic[key] is long)
                {
                    return (long) dic[key] != 0;
                }

                // Only these four exact spellings are mapped, so "YES" or "y" still fail.
                // bool.TryParse accepts "true" or "false" in any letter case. A null or DBNull
                // value becomes empty text and ends in null.
                var boolAsString = Convert.ToString(dic[key]);
                if (boolAsString == "Yes") boolAsString = "True";
                if (boolAsString == "yes") boolAsString = "True";
                if (boolAsString == "No") boolAsString = "False";
                if (boolAsString == "no") boolAsString = "False";
                if (bool.TryParse(boolAsString, out bool convertedBool))
                {
                    return convertedBool;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks bool and every built-in integer type directly and treats null and DBNull as
        /// missing, but does not map "Yes" or "No": "yes" gives null here and true in
        /// GetSafeBooleanValue.
        /// </summary>
        public static bool? GetSafeBooleanValueNullable(this IDictionary<string, object> dic, string keyName,
            bool useCaseInsensitiveKeySearch = false)
        {
            if (dic == null) return null;

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (!dic.TryGetValue(key, out var raw) || raw is null || raw is DBNull)
                return null;

            // Numbers are true when nonzero, so a byte 1 gives true. Any other type, such as a
            // decimal 1, is parsed as text and gives null.
            return raw switch
            {
                bool b => b,
                byte by => (by != 0),
                sbyte sb => (sb != 0),
                short s => (s != 0),
                ushort us => (us != 0),
                int i => (i != 0),
                uint ui => (ui != 0),
                long l => (l != 0),
                ulong ul => (ul != 0),
                _ => (bool.TryParse(Convert.ToString(raw), out var ok) ? ok : null)
            };
        }

        public static string GetSafeStringValue(this IDictionary<string, object> dic, string keyName)
        {
            return GetSafeStringValue(dic, keyName, false);
        }

        /// <summary>
        /// A missing key or a null value gives null, but a DBNull value becomes an empty string
        /// through Convert.ToString. Other values use their default text, so a bool gives "True".
        /// </summary>
        public static string GetSafeStringValue(this IDictionary<string, object> dic, string keyName,
            bool useCaseInsensitiveKeySearch)
        {
            if (dic == null) return null;

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (!dic.ContainsKey(key) || dic[key] == null)
            {
                return null;
            }

            return Convert.ToString(dic[key]);
        }

        /// <summary>
        /// Parses the value's text, so both Guid instances and strings in any format Guid.TryParse
        /// accepts succeed. Anything else, including null, gives null.
        /// </summary>
        public static Guid? GetSafeGuidValue(this IDictionary<string, object> dic, string keyName,
            bool useCaseInsensitiveKeySearch = false)
        {
            if (dic == null) return null;

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (dic.TryGetValue(key, out var value))
            {
                if (Guid.TryParse(Convert.ToString(value), out Guid guid))
                {
                    return guid;
                }
            }

            return null;
        }

        public static int GetSafeIntValue(this IDictionary<string, object> dic, string keyName) =>
            GetSafeIntValue(dic, keyName, false);

        /// <summary>
        /// Goes through text, so a double 3.0 parses as "3", but 3.5, 5000000000 or a bool all
        /// return 0. A missing key and a stored zero both return 0; GetSafeIntValueNullable tells
        /// them apart.
        /// </summary>
        public static int GetSafeIntValue(this IDictionary<string, object> dic, string keyName,
            bool useCaseInsensitiveKeySearch)
        {
            if (dic == null) return 0;

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (dic.TryGetValue(key, out var value))
            {
                if (int.TryParse(Convert.ToString(value), out int intValue))
                {
                    return intValue;
                }
            }

            return 0;
        }

        /// <summary>
        /// Any failure, including a missing key or a null or DBNull value, returns null instead of
        /// 0.
        /// </summary>
        public static int? GetSafeIntValueNullable(this IDictionary<string, object> dic, string keyName,
            bool useCaseInsensitiveKeySearch = false)
        {
            if (dic == null) return null;

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (dic.TryGetValue(key, out var value))
            {
                if (int.TryParse(Convert.ToString(value), out int intValue))
                {
                    return intValue;
                }
            }

            return null;
        }

        /// <summary>
        /// The text must be a whole number in long range: an int 7 gives 7, but "12.0" gives 0.
        /// </summary>
        public static long GetSafeLongValue(this IDictionary<string, object> dic, string keyName,
            bool useCaseInsensitiveKeySearch = false)
        {
            if (dic == null) return 0;

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (dic.TryGetValue(key, out var value))
            {
                if (long.TryParse(Convert.ToString(value), out long longValue))
                {
                    return longValue;
                }
            }

            return 0;
        }

        public static long? GetSafeLongValueNullable(this IDictionary<string, object> dic, string keyName,
            bool useCaseInsensitiveKeySearch = false)
        {
            if (dic == null) return null;

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (dic.TryGetValue(key, out var value))
            {
                if (long.TryParse(Convert.ToString(value), out long longValue))
                {
                    return longValue;
                }
            }

            return null;
        }

        /// <summary>
        /// This overload uses a case-sensitive lookup. The bool overload takes the case flag before
        /// decimalPrecision, while GetSafeDecimalValueNullable takes it after.
        /// </summary>
        public static decimal GetSafeDecimalValue(this IDictionary<string, object> dic, string keyName,
            int decimalPrecision = 2)
        {
            return GetSafeDecimalValue(dic, keyName, false, decimalPrecision);
        }

        /// <summary>
        /// Parses the value's text with the current culture's number format, then rounds with
        /// Math.Round's default banker's rounding. With precision 2, 2.345 becomes 2.34 and 2.355
        /// becomes 2.36. A negative precision skips rounding, and a precision above 28 makes
        /// Math.Round throw.
        /// </summary>
        public static decimal GetSafeDecimalValue(this IDictionary<string, object> dic, string keyName,
            bool useCaseInsensitiveKeySearch, int decimalPrecision = 2)
        {
            if (dic == null) return decimal.Zero;

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (dic.TryGetValue(key, out var value))
            {
                if (decimal.TryParse(Convert.ToString(value), out decimal decimalValue))
                {
                    return decimalPrecision >= 0 ? Math.Round(decimalValue, decimalPrecision) : decimalValue;
                }
            }

            return decimal.Zero;
        }

        /// <summary>
        /// Returns null instead of zero for a null dictionary, a missing key or unparsable text,
        /// for example a DBNull value, whose text is empty.
        /// </summary>
        public static decimal? GetSafeDecimalValueNullable(
            this IDictionary<string, object> dic,
            string keyName,
            int decimalPrecision = 2,
            bool useCaseInsensitiveKeySearch = false)
        {
            if (dic == null) return null;

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (dic.TryGetValue(key, out var value))
            {
                if (decimal.TryParse(Convert.ToString(value), out decimal parsed))
                {
                    return decimalPrecision >= 0 ? Math.Round(parsed, decimalPrecision) : parsed;
                }
            }

            return null;
        }

        /// <summary>
        /// Double is imprecise.
        /// decimalPrecision = 2 is not that useful unless you just want to round off already precise floats.
        /// </summary>
        public static double GetSafeDoubleValue(this IDictionary<string, object> dic, string keyName, int decimalPrecision = 2)
        {
            return GetSafeDoubleValue(dic, keyName, false, decimalPrecision);
        }

        /// <summary>
        /// Double is imprecise.
        /// decimalPrecision = 2 is not that useful unless you just want to round off already precise floats.
        /// </summary>
        public static double GetSafeDoubleValue(this IDictionary<string, object> dic, string keyName, bool useCaseInsensitiveKeySearch, int decimalPrecision = 2)
        {
            // Same path as the decimal getter, but Math.Round on a double throws above 15 digits.
            // Because doubles are binary, 2.675 is stored slightly below itself and rounds to
            // 2.67.
            if (dic == null) return 0.0;

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (dic.TryGetValue(key, out var value))
            {
                if (double.TryParse(Convert.ToString(value), out double doubleValue))
                {
                    return decimalPrecision >= 0 ? Math.Round(doubleValue, decimalPrecision) : doubleValue;
                }
            }

            return 0d;
        }

        /// <summary>
        /// Double is imprecise.
        /// decimalPrecision = 2 is not that useful unless you just want to round off already precise floats.
        /// </summary>
        public static double? GetSafeDoubleValueNullable(this IDictionary<string, object> dic, string keyName, int decimalPrecision = 2, bool useCaseInsensitiveKeySearch = false)
        {
            if (dic == null) return null;

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (dic.TryGetValue(key, out var value))
            {
                if (double.TryParse(Convert.ToString(value), out double doubleValue))
                {
                    return decimalPrecision >= 0 ? Math.Round(doubleValue, decimalPrecision) : doubleValue;
                }
            }

            return null;
        }

        /// <summary>
        /// Float is imprecise.
        /// decimalPrecision = 2 is not that useful unless you just want to round off already precise floats.
        /// </summary>
        public static float GetSafeFloatValue(this IDictionary<string, object> dic, string keyName, int decimalPrecision = 2)
        {
            return GetSafeFloatValue(dic, keyName, false, decimalPrecision);
        }

        /// <summary>
        /// Float is imprecise.
        /// decimalPrecision = 2 is not that useful unless you just want to round off already precise floats.
        /// </summary>
        public static float GetSafeFloatValue(this IDictionary<string, object> dic, string keyName, bool useCaseInsensitiveKeySearch, int decimalPrecision = 2)
        {
            if (dic == null) return 0;

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (dic.TryGetValue(key, out var value))
            {
                if (float.TryParse(Convert.ToString(value), out float floatValue))
                {
                    // The float is widened to double for Math.Round and then narrowed back, so the
                    // result is the nearest float to the rounded value, not an exact decimal.
                    return decimalPrecision >= 0 ? (float) Math.Round(floatValue, decimalPrecision) : floatValue;
                }
            }

            return 0;
        }

        /// <summary>
        /// Float is imprecise.
        /// decimalPrecision = 2 is not that useful unless you just want to round off already precise floats.
        /// </summary>
        public static float? GetSafeFloatValueNullable(this IDictionary<string, object> dic, string keyName, int decimalPrecision = 2, bool useCaseInsensitiveKeySearch = false)
        {
            if (dic == null) return null;

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (dic.TryGetValue(key, out var value))
            {
                if (float.TryParse(Convert.ToString(value), out float floatValue))
                {
                    return decimalPrecision >= 0 ? (float)Math.Round(floatValue, decimalPrecision) : floatValue;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the stored object unchanged, including DBNull. A stored null and a missing key
        /// both give null.
        /// </summary>
        public static object GetSafeObjectValue(this IDictionary<string, object> dic, string keyName,
            bool useCaseInsensitiveKeySearch = false)
        {
            if (dic == null) return null;

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (dic.TryGetValue(key, out var value))
            {
                return value;
            }

            return null;
        }

        /// <summary>
        /// Can throw, unlike the parse-based getters: Guid.Parse throws on malformed text, and
        /// Convert.ChangeType throws when the value cannot become T, for example "abc" or DBNull
        /// requested as int.
        /// </summary>
        public static T GetSafeObjectValue<T>(this IDictionary<string, object> dic, string keyName,
            bool useCaseInsensitiveKeySearch = false)
        {
            if (dic == null) return default(T);

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;
            if (dic.ContainsKey(key))
            {

                var value = dic[key];
                if (value is JToken jToken)
                {
                    // Json.NET's ToObject<T> can build complex types such as lists, which
                    // ChangeType cannot.
                    return jToken.ToObject<T>();
                }

                if (value is string && typeof(T) == typeof(Guid))
                {
                    return (T)Convert.ChangeType(Guid.Parse(value.ToString()), typeof(T));
                }

                // This check runs before the null check, so for T string a null value gives an
                // empty string from Convert.ToString, not null.
                if (typeof(T) == typeof(string))
                {
                    return (T)Convert.ChangeType(Convert.ToString(value), typeof(T));
                }

                if (value == null) return default(T);

                return (T) Convert.ChangeType(value, typeof(T));
            }

            return default(T);
        }

        /// <summary>
        /// Only a real List&lt;string&gt; is returned, and it is the stored instance itself, so the
        /// caller's changes show in the dictionary. A string[] or any other sequence gives null.
        /// </summary>
        public static List<string> GetSafeListOfString(this IDictionary<string, object> dic, string keyName,
            bool useCaseInsensitiveKeySearch = false)
        {
            if (dic == null) return null;

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (dic.TryGetValue(key, out var value))
            {
                if (value is List<string> listOfString)
                {
                    return listOfString;
                }

                return null;
            }

            return null;
        }

        /// <summary>
        /// Never returns null: a missing key or a null dictionary gives an empty list. Empty
        /// entries are removed before trimming, so "a, b,,c" gives a, b, c, but "a, ,b" gives "a",
        /// "", "b".
        /// </summary>
        public static List<string> GetSafeCsvStringAsList(this IDictionary<string, object> dic, string keyName,
            bool useCaseInsensitiveKeySearch = false)
        {
            var csvString = GetSafeStringValue(dic, keyName, useCaseInsensitiveKeySearch);
            return csvString?.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries)?.Select(x => x.Trim())
                .ToList() ?? new List<string>();
        }

        /// <summary>
        /// Accepts any IEnumerable&lt;string&gt;, including arrays, and joins with a bare comma, so
        /// ["a","b"] gives "a,b". A plain string is not an IEnumerable&lt;string&gt; and gives
        /// null. Commas inside items are not escaped, so GetSafeCsvStringAsList would split such an
        /// item again.
        /// </summary>
        public static string GetSafeListOfStringAsCsvString(this IDictionary<string, object> dic, string keyName,
            bool useCaseInsensitiveKeySearch = false)
        {
            if (dic == null) return null;

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (dic.ContainsKey(key) && dic[key] is IEnumerable<string> listOfString)
            {
                return string.Join(",", listOfString);
            }

            return null;
        }

        /// <summary>
        /// A null dictionary or key is ignored. With case-insensitive search, a key that differs
        /// only in case is overwritten under its stored spelling, so upserting "name" onto "Name"
        /// keeps "Name". The ContainsKey check keeps Add from throwing on an existing key.
        /// </summary>
        public static void Upsert(this IDictionary<string, object> dic, string keyName, object value, bool useCaseInsensitiveKeySearch = false)
        {
            if(dic == null) return;
            if (keyName == null) return;

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (dic.ContainsKey(key))
            {
                dic[key] = value;
            }
            else
            {
                dic.Add(key, value);
            }
        }

        /// <summary>
        /// For dictionaries already typed to TValue no conversion happens, and a missing key gives
        /// default(TValue).
        /// </summary>
        public static TValue GetSafeValue<TValue>(this IDictionary<string, TValue> dic, string keyName,
            bool useCaseInsensitiveKeySearch = false)
        {
            if (dic == null) return default(TValue);

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (dic.TryGetValue(key, out var value))
            {
                return value;
            }

            return default(TValue);
        }

        /// <summary>
        /// TValue appears only in the return type, so it must be given explicitly. Without it, the
        /// overload above applies with TValue as object. Values go through
        /// GetSafeObjectValue&lt;T&gt; and can throw its conversion errors.
        /// </summary>
        public static TValue GetSafeValue<TValue>(this IDictionary<string, object> dic, string keyName,
            bool useCaseInsensitiveKeySearch = false)
        {
            return GetSafeObjectValue<TValue>(dic, keyName, useCaseInsensitiveKeySearch);
        }

        /// <summary>
        /// Tries key1, key2 and key3 in order and returns the first value that converts to T, or
        /// default(T). An exception in any key's lookup or conversion is swallowed and the next key
        /// is tried. This includes value.GetType() on a null value, a null dictionary or a null key
        /// that the dictionary rejects.
        /// </summary>
        public static T GetItemValueFromFirstOf<T>(this IDictionary<string, object> item, string key1, string key2 = null,
            string key3 = null, bool useCaseInsensitiveKeySearch = false)
        {
            var keys = new[] {key1, key2, key3};
            foreach (var key in keys)
            {
                try
                {
                    // Here an unmatched case-insensitive search yields null rather than the key
                    // itself, which leaves this key without a match.
                    var caseSearchKey = useCaseInsensitiveKeySearch
                        ? item.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                        : key;

                    if (item.ContainsKey(caseSearchKey))
                    {
                        var value = item[caseSearchKey];
                        //exact match first
                        if (value.GetType() == typeof(T))
                        {
                            return (T) value;
                        }

                        //backstop to implicit conversion with ok precision
                        if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(typeof(T)))
                        {
                            // Sits outside the inner try, so a failure such as "abc" to int goes
                            // to the outer catch without a debug message. A long 5 requested as
                            // int returns 5.
                            return (T) Convert.ChangeType(value, typeof(T));
                        }

                        //fallback manual conversion, e.g. string to Guid
                        try
                        {
                            string stringValue = Convert.ToString(value);
                            switch (typeof(T).FullName)
                            {
                                case "System.Guid":
                                    // Guid is not IConvertible, so the branch above never takes
                                    // it, and string input reaches this parse.
                                    return (T) Convert.ChangeType(Guid.Parse(stringValue), typeof(T));
                                default:
                                    return (T) Convert.ChangeType(stringValue, typeof(T));
                            }
                        }
                        catch
                        {
                            Debug.WriteLine($"GetItemValueFromFirstOf() Could not convert key:{key}, value:{value} to type '{typeof(T).FullName}'");
                        }
                    }
                }
                catch
                {
                    //ignored
                }
            }

            return default(T);
        }


        /// <summary>
        /// A null value gives null. Otherwise Convert.ToDateTime runs directly: a DateTime passes
        /// through, a string is parsed with the current culture, and unparsable text or DBNull
        /// throws.
        /// </summary>
        public static DateTime? GetSafeDateTimeValue(this IDictionary<string, object> dic, string keyName,
            bool useCaseInsensitiveKeySearch = false)
        {
            if (dic == null) return null;

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (!dic.ContainsKey(key) || dic[key] == null)
            {
                return null;
            }

            return Convert.ToDateTime(dic[key]);
        }

        /// <summary>
        /// A missing key gives DateTime.MinValue, and a stored null gives the same through
        /// Convert.ToDateTime. SpecifyKind only relabels the Kind without shifting the clock, so
        /// 10:00 marked Utc stays 10:00.
        /// </summary>
        public static DateTime GetSafeDateTimeValue(this IDictionary<string, object> dic, string keyName,
            DateTimeKind specifiedDateTimeKind, bool useCaseInsensitiveKeySearch = false)
        {
            if (dic == null) return default(DateTime);

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (dic.TryGetValue(key, out var value))
            {
                return DateTime.SpecifyKind(Convert.ToDateTime(value), specifiedDateTimeKind);
            }

            return default(DateTime);
        }

        /// <summary>
        /// A DateOnly is returned as is, and a DateTime keeps only its calendar date. Anything else
        /// must parse as date text or gives null, so no value throws here.
        /// </summary>
        public static DateOnly? GetSafeDateOnlyValueNullable(this IDictionary<string, object> dic, string keyName,
            bool useCaseInsensitiveKeySearch = false)
        {
            if (dic == null) return null;

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (!dic.TryGetValue(key, out var raw) || raw is null || raw is DBNull)
                return null;

            return raw switch
            {
                DateOnly d => d,
                DateTime dt => DateOnly.FromDateTime(dt),
                _ => DateOnly.TryParse(Convert.ToString(raw), out var d) ? d : (DateOnly?)null
            };
        }

        /// <summary>
        /// A null value gives null, but other values go through Convert.ToDateTime and can throw
        /// like GetSafeDateTimeValue. The Kind is relabelled before LocalDate.FromDateTime takes
        /// the date.
        /// </summary>
        public static LocalDate? GetSafeLocalDateValue(this IDictionary<string, object> dic, string keyName,
            DateTimeKind specifiedDateTimeKind = DateTimeKind.Utc, bool useCaseInsensitiveKeySearch = false)
        {
            if (dic == null) return null;

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;

            if (dic.ContainsKey(key))
            {
                if (dic[key] == null) return null;

                DateTime value = DateTime.SpecifyKind(Convert.ToDateTime(dic[key]), specifiedDateTimeKind);
                return LocalDate.FromDateTime(value);
            }

            return null;
        }

        public static TEnum GetSafeEnumValue<TEnum>(this IDictionary<string, object> dic, string keyName,
            bool useCaseInsensitiveKeySearch = false) where TEnum : Enum
        {
            if (dic == null) return default(TEnum);

            var key = useCaseInsensitiveKeySearch
                ? dic.Keys.FirstOrDefault(k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) ?? keyName
                : keyName;
            if (dic.ContainsKey(key))
            {
                if (dic[key] == null) return default(TEnum);

                // Parses ignoring case, so "active" matches a member named Active, and a stored
                // int 2 matches the member with value 2. Enum.TryParse also accepts numbers that
                // have no named member and comma-separated names. On failure the zero value
                // default(TEnum) is returned.
                var result = Enum.TryParse(typeof(TEnum), Convert.ToString(dic[key]), true, out object resultEnum);
                if (!result) return default(TEnum);

                return (TEnum) resultEnum;
            }
            return default(TEnum);
        }

    }
}
