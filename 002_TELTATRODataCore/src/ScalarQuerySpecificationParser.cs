/*
 * Parses a scalar query by running the general QuerySpecificationParser and then narrowing the
 * result to one column. All syntax checks and their exceptions come from the general parse; this
 * class only rejects a "*" item or more than one item, then copies the remaining parts across.
 */
using System;
using System.Linq;
using TELTATRO.Data.Core.FromExpressions;
using TELTATRO.Data.Core.OrderByClauses;
using TELTATRO.Data.Core.WhereExpressions;
using Newtonsoft.Json;

namespace TELTATRO.Data.Core
{
    public class ScalarQuerySpecificationParser
    {
        private readonly QuerySpecificationParser _querySpecificationParser;
        
        public ScalarQuerySpecificationParser()
        {
            _querySpecificationParser = new QuerySpecificationParser();
        }

        public virtual ScalarQuerySpecification Parse(string query)
        {
            var parsed = _querySpecificationParser.Parse(query);

            // Contains here tests whole items, so only an item that is exactly "*" is rejected.
            if(parsed.SelectColumns.Contains("*"))
                throw new ArgumentException("Cannot select * in a scalar query.  Please select a named column.");
            
            if(parsed.SelectColumns.Length > 1)
                throw new ArgumentException("Cannot select multiple columns in a scalar query.  Please select one column.");

            // The general parse always yields at least one column, so FirstOrDefault gets it;
            // format, culture and the replacement texts are not set and keep their defaults.
            return new ScalarQuerySpecification
            {
                SelectColumn = parsed.SelectColumns.FirstOrDefault(),
                FromDataListExpression = parsed.FromDataListExpression,
                GroupByColumns = parsed.GroupByColumns,
                WhereExpression = parsed.WhereExpression,
                OrderByColumns = parsed.OrderByColumns,
                MaxResultsCount = parsed.MaxResultsCount,
                OffsetRowCount = parsed.OffsetRowCount,
            };
        }
        
    }   
}
