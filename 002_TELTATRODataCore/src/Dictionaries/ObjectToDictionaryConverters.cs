/*
 * Turns arbitrary objects into string-keyed dictionaries in two styles. ToDictionary reads one
 * level of properties through TypeDescriptor, casting or converting each value to T, and can blank
 * non-builtin values. ToFlattenedDictionary hands the object to the recursive Flatten. Flatten
 * walks dictionaries, sequences and readable public properties, and writes leaf values under path
 * keys built from names, the delimiter and [index] suffixes.
 */
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace TELTATRO.Data.Core.Dictionaries;

public static class ObjectToDictionaryConverters
{
    public static IDictionary<string, object?> ToDictionary(this object source, bool skipNestedChildObjects = false)
    {
        return source.ToDictionary<object?>(skipNestedChildObjects);
    }

    public static IDictionary<string, T> ToDictionary<T>(this object? source, bool skipNestedChildObjects = false)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        // A source that already is such a dictionary is handed back itself, not copied.
        if (source is IDictionary<string, T> result)
        {
            return result;
        }

        var type = source.GetType().Name;
        // Matching is by the simple type name only. The document is reparsed from its ToString
        // JSON, so the descriptor loop reads JSON properties rather than the document's own
        // members.
        if (type is "BsonDocument")
        {
            var json = source.ToString()!;
            source = JToken.Parse(json);
        }

        var dictionary = new Dictionary<string, T>();
        foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(source))
        {
            var obj = property.GetValue(source);
            // JSON leaves are unwrapped to their plain CLR value; nested objects and arrays stay
            // as tokens.
            if (IsOfType<JValue>(obj))
            {
                obj = ((JValue?)obj)?.Value;
            }

            if (IsOfType<T>(obj))
            {
                // Skipping keeps the key but stores default(T). A DateTime or Guid is blanked too,
                // because IsBuiltin counts only primitives, string, object and decimal.
                if (skipNestedChildObjects && !IsBuiltin(obj!))
                {
                    dictionary.Add(property.Name, default);
                }
                else
                {
                    dictionary.Add(property.Name, (T)obj!);
                }
            }
            else
            {
                try
                {
                    // A null obj is converted like any other value, so its key is kept.
                    if (skipNestedChildObjects && obj != null && !IsBuiltin(obj))
                    {
                        dictionary.Add(property.Name, default);
                    }
                    else
                    {
                        // When Convert.ChangeType throws, for example turning "abc" into int, the
                        // catch drops the property, so the result can hold fewer keys than the
                        // source has properties.
                        dictionary.Add(property.Name, (T)Convert.ChangeType(obj, typeof(T)));
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        return dictionary;
    }

    public static IDictionary<string, object?> ToFlattenedDictionary(this object source, string prefix = "",
        string propertyDelimiter = ".")
    {
        var dictionary = new Dictionary<string, object?>();
        Flatten(dictionary, source, prefix, propertyDelimiter);
        return dictionary;
    }

    static void Flatten(IDictionary<string, object?> dictionary, object source, string name,
        string propertyDelimiter = ".")
    {
        switch (source)
        {
            // Dictionary keys are used as they stand, without the incoming name. Null or
            // System-namespace values are stored, others are recursed with the key as their name,
            // and Add throws on a key already present.
            case IDictionary members:
            {
                foreach (DictionaryEntry pair in members)
                {
                    var memberName = $"{pair.Key}";
                    var memberValue = pair.Value;
                    if (memberValue == null || (memberValue.GetType().Namespace?.StartsWith("System") ?? false))
                        dictionary.Add(memberName, memberValue);
                    else
                        Flatten(dictionary, memberValue!, memberName, propertyDelimiter);
                }

                break;
            }
            // Strings are excluded because they enumerate as characters. Each item is flattened
            // under the same name with no index.
            case IEnumerable { } enumerable when source.GetType() != typeof(string):
            {
                foreach (var value in enumerable)
                {
                    Flatten(dictionary, value, name, propertyDelimiter);
                }

                break;
            }
            default:
            {
                var properties = source.GetType().GetProperties().Where(x => x.CanRead);
                foreach (var property in properties)
                {
                    // For example, name "Order", property "Total" and delimiter "." give
                    // "Order.Total"; a blank name gives just "Total".
                    var fullName = string.IsNullOrWhiteSpace(name) ? property.Name : name + propertyDelimiter + property.Name;
                    var value =
                        property.GetValue(source, BindingFlags.GetProperty,
                            null, null,
                            System.Globalization.CultureInfo.CurrentCulture);
                    if (value == null)
                    {
                        // Property paths go through the indexer, so a repeated path overwrites
                        // instead of throwing.
                        dictionary[fullName] = null;
                    }
                    else if (property.PropertyType.IsValueTypeOrString())
                    {
                        dictionary[fullName] = value;
                    }
                    else if (value is IEnumerable arrayValue)
                    {
                        var index = 0;

                        foreach (var x in arrayValue)
                        {
                            if (x is KeyValuePair<string, object> kvp)
                            {
                                // Key-value entries, such as a Dictionary<string, object> yields,
                                // are joined to the path with a literal "." whatever
                                // propertyDelimiter is.
                                var nestedFullName = fullName + "." + kvp.Key;
                                var nestedValue = kvp.Value;

                                if (nestedValue == null || (nestedValue.GetType().Namespace?.StartsWith("System") ?? false))
                                    dictionary.Add(nestedFullName, nestedValue);
                                else
                                    Flatten(dictionary, nestedValue, nestedFullName, propertyDelimiter);
                            }
                            else
                            {
                                // A Tags list of "a" and "b" yields "Tags[0]" and "Tags[1]"; an
                                // object item yields keys such as "Lines[0].Sku". The counter
                                // skips key-value entries.
                                var newName = $"{fullName}[{index++}]";
                                if (x.GetType().IsValueTypeOrString())
                                {
                                    dictionary.Add(newName, x);
                                }
                                else
                                {
                                    Flatten(dictionary, x, newName, propertyDelimiter);
                                }
                            }
                        }
                    }
                    else
                    {
                        Flatten(dictionary, value, fullName, propertyDelimiter);
                    }
                }

                break;
            }
        }
    }
    
    internal static bool IsValueTypeOrString(this Type type)
    {
        // Every struct counts here, so a DateTime or Guid property is stored whole rather than
        // walked.
        return type.IsValueType || type == typeof(string);
    }

    private static bool IsOfType<T>(object? value)
    {
        return value is T;
    }

    private static bool IsBuiltin(object o)
    {
        var t = o.GetType();

        return t.IsPrimitive && t != typeof(IntPtr) && t != typeof(UIntPtr) || t == typeof(string) ||
               t == typeof(object) || t == typeof(decimal);
    }
}
