/*
 * Newtonsoft.Json converter that accepts a T either as an ordinary JSON value or as a string whose
 * content is JSON text. A JSON null gives default(T), but an empty or missing string throws. On
 * write, objects gain a leading "Keys" array listing their property names, and any other token is
 * written unchanged.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace TELTATRO.Data.Core.Adapters
{
    public class JsonStringToTypeConverter<T> : JsonConverter<T>
    {
        public override void WriteJson(JsonWriter writer, T value, JsonSerializer serializer)
        {
            var jsonObject = JToken.FromObject(value);
            if (jsonObject.Type != JTokenType.Object)
            {
                jsonObject.WriteTo(writer);
            }
            else
            {
                var jObj = (JObject)jsonObject;
                var keys = jObj.Properties().Select(p => p.Name).ToList();
                // The name list is taken before Keys is added, so {"x":1} is written as
                // {"Keys":["x"],"x":1}.
                jObj.AddFirst(new JProperty("Keys", new JArray(keys)));
                jObj.WriteTo(writer);
            }
        }

        public override T ReadJson(JsonReader reader, Type objectType, T existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader == null) throw new ArgumentNullException("reader");

            if (reader.TokenType == JsonToken.StartObject)
            {
                // An object token goes back to the serializer for objectType with that
                // serializer's settings.
                return (T)serializer.Deserialize(reader, objectType);
            }
            else if (reader.TokenType == JsonToken.Null)
            {
                return default(T);
            }
            else
            {
                var token = JToken.Load(reader);

                // Arrays, numbers, booleans and dates convert directly; strings are read as JSON text.
                if (token.Type != JTokenType.String)
                {
                    return token.ToObject<T>();
                }
                else
                {
                    var json = reader.Value?.ToString();
                    // An empty string throws here, so a JSON null is the only input that yields
                    // default(T).
                    if (String.IsNullOrEmpty(json)) throw new Exception("JsonStringToTypeConverter: jsonString value was null or empty.  objectType = '" + objectType?.GetType()?.FullName + "'");

                    T x;
                    // Content that starts with a quote is decoded to a plain string first and then
                    // to T. Both steps use JsonConvert defaults, not the passed serializer.
                    if (json.StartsWith('"')) //Handle string-encoded-as-JSON
                    {
                        var inner = JsonConvert.DeserializeObject<string>(json);
                        x = JsonConvert.DeserializeObject<T>(inner);
                    }
                    else
                    {
                        x = JsonConvert.DeserializeObject<T>(json);
                    }
                    return x;
                }

            }
        }
    }
}
