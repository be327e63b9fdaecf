/*
 * Copies a NameValueCollection into a string-keyed dictionary. Each key keeps either the
 * collection's single combined value or its separate values.
 */
using System.Collections.Specialized;

namespace TELTATRO.Data.Core.Dictionaries;

public static class CollectionExtensions
{
    public static Dictionary<string, object?> ToDictionary(this NameValueCollection nvc,
        bool handleMultipleValuesPerKey = false)
    {
        var result = new Dictionary<string, object?>();
        foreach (string key in nvc.Keys)
        {
            // With the flag, a key holding one value maps to that string, and a key holding
            // several maps to the whole string array.
            if (handleMultipleValuesPerKey)
            {
                var values = nvc.GetValues(key);
                if (values!.Length == 1)
                {
                    result.Add(key, values[0]);
                }
                else
                {
                    result.Add(key, values);
                }
            }
            else
            {
                result.Add(key, nvc[key]);
            }
        }

        return result;
    }
}
