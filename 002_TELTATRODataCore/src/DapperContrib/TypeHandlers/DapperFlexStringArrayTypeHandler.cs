using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELTATRO.Data.Core.DapperContrib.TypeHandlers
{
    public class DapperFlexStringArrayTypeHandler : SqlMapper.TypeHandler<string[]>
    {
        /// <summary>
        /// Stores the array as JSON text; a null array is written as the text null.
        /// </summary>
        public override void SetValue(IDbDataParameter parameter, string[] value)
        {
            parameter.Value = JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// Strings that are not a JSON array come back as a one-element array, e.g. "abc" gives
        /// ["abc"] and "42" gives ["42"].
        /// </summary>
        public override string[] Parse(object value)
        {
            switch (value)
            {
                case string stringValue:
                    {
                        //First, see if we can parse the string value as a JSON string and cov it to an appropriate string[] representation
                        //If that fails then simply return an array containing that value unmodified...
                        try
                        {
                            var jValue = JToken.Parse(stringValue);
                            if (jValue.Type == JTokenType.Array)
                            {
                                var array = ((JArray)jValue).Children();
                                var resultantArray = new string[array.Count()];
                                var i = 0;
                                foreach (var item in array)
                                {
                                    // Non-string elements, including JSON null, become "???", so
                                    // ["a",1] gives ["a","???"].
                                    resultantArray[i] = item.Type == JTokenType.String ? item.ToString() : "???";
                                    ++i;
                                }
                                return resultantArray;
                            }
                            else
                            {
                                return [stringValue];
                            }
                        }
                        catch (Exception) //Not a valid JSON string...
                        {
                            return [stringValue];
                        }
                    }
                case IEnumerable<string> enumerable:
                    return enumerable.ToArray();
                default:
                    {
                        //We got here, so just go ahead and use Newtonsoft.Json in "normal" fashion
                        var outstring = Convert.ToString(value);
                        // Any other value is turned into text and must be a JSON array, or
                        // Newtonsoft throws.
                        return JsonConvert.DeserializeObject<string[]>(outstring);
                    }
            }
        }
    }
}
