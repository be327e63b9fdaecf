using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELTATRO.Data.Core.DapperContrib.TypeHandlers
{
    public class DapperFlexStringListTypeHandler : SqlMapper.TypeHandler<List<string>>
    {
        /// <summary>
        /// Stores the list as JSON text; a null list is written as the text null.
        /// </summary>
        public override void SetValue(IDbDataParameter parameter, List<string> value)
        {
            parameter.Value = JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// Strings that are not a JSON array come back as a one-item list, e.g. "abc" gives ["abc"]
        /// and "{}" gives ["{}"].
        /// </summary>
        public override List<string> Parse(object value)
        {
            switch (value)
            {
                case string stringValue:
                    {
                        //First, see if we can parse the string value as a JSON string and cov it to an appropriate string representation
                        //If that fails then simply return a list containing that value unmodified...
                        try
                        {
                            var jValue = JToken.Parse(stringValue);
                            if (jValue.Type == JTokenType.Array)
                            {
                                var children = ((JArray)jValue).Children();
                                var resultantList = new List<string>();
                                foreach (var item in children)
                                {
                                    // Non-string items, including JSON null, become "???", so
                                    // ["a",1] gives ["a","???"] and the count is kept.
                                    resultantList.Add(item.Type == JTokenType.String ? item.ToString() : "???");
                                }
                                return resultantList;
                            }
                            else
                            {
                                return new List<string>{ stringValue };
                            }
                        }
                        catch (Exception) //Not a valid JSON string...
                        {
                            return new List<string>{ stringValue };
                        }
                    }
                case IEnumerable<string> enumerable:
                    return enumerable.ToList();
                default:
                    {
                        //We got here, so just go ahead and use Newtonsoft.Json in "normal" fashion
                        var outstring = Convert.ToString(value);
                        // Any other value is turned into text and must be a JSON array, or
                        // Newtonsoft throws.
                        return JsonConvert.DeserializeObject<List<string>>(outstring);
                    }
            }
        }
    }
}
