/*
 * Dapper handler that stores any T as a JSON string and reads it back with Newtonsoft.Json. On
 * write, values of named types are serialized with type names, while values of anonymous types use
 * default settings. Reading always deserializes to T with default settings.
 */
using System;
using System.Data;
using Dapper;
using Newtonsoft.Json;

namespace TELTATRO.Data.Core.DapperContrib.TypeHandlers
{
    public class DapperObjectToJsonStringTypeHandler<T> : SqlMapper.TypeHandler<T>
    {
        public override void SetValue(IDbDataParameter parameter, T value)
        {
            parameter.Value = ObjectToJson(value);
        }

        public override T Parse(object value)
        {
            var json = Convert.ToString(value);
            // Convert.ToString lets non-string column values such as char buffers still reach the
            // JSON parser as text.
            return JsonConvert.DeserializeObject<T>(json);
        }
        
        private string ObjectToJson(T obj)
        {
            JsonSerializerSettings jsonSerializerSettings;
            
            if (IsAnonymous(obj.GetType()))
            {
                jsonSerializerSettings = new JsonSerializerSettings();
            }
            else
            {
                // TypeNameHandling.Objects adds a "$type" property naming the .NET type to each
                // serialized object.
                jsonSerializerSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects };
            }

            return JsonConvert.SerializeObject(obj, jsonSerializerSettings);
        }

        private bool IsAnonymous(Type type)
        {
            if (type.IsGenericType)
            {
                Type typeDefinition = type.GetGenericTypeDefinition();
                // A type counts as anonymous when its generic definition is a sealed class
                // carrying CompilerGeneratedAttribute. Any non-generic type returns false.
                if (typeDefinition.IsClass && typeDefinition.IsSealed && typeDefinition.Attributes.HasFlag(System.Reflection.TypeAttributes.AnsiClass))
                {
                    var attributes = typeDefinition.GetCustomAttributes(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false);
                    if (attributes != null && attributes.Length > 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
