/*
 * Untyped Dapper handler that writes any value as JSON text and reads it back into the destination
 * type Dapper requests.
 */
using System;
using System.Data;
using Dapper;
using Newtonsoft.Json;

namespace TELTATRO.Data.Core.DapperContrib.TypeHandlers
{
    public class JsonTypeHandler : SqlMapper.ITypeHandler
    {
        public void SetValue(IDbDataParameter parameter, object value)
        {
            parameter.Value = JsonConvert.SerializeObject(value);
        }

        public object Parse(Type destinationType, object value)
        {
            // The as cast turns a non-string column value into null before deserializing.
            return JsonConvert.DeserializeObject(value as string, destinationType);
        }

    }
}
