/*
 * Holds a query that yields a single value: one selected column, the data list, filter, grouping,
 * ordering and paging, plus texts that replace zero or null results and a value format with its
 * culture. The constructor starts both array properties empty rather than null, and setting the
 * culture name to null, empty or whitespace resets it to en-US.
 */
using System;
using TELTATRO.Data.Core.FromExpressions;
using TELTATRO.Data.Core.OrderByClauses;
using TELTATRO.Data.Core.WhereExpressions;
using Newtonsoft.Json;

namespace TELTATRO.Data.Core
{
    public class ScalarQuerySpecification
    {
        private string _valueFormatCultureName = DEFAULT_CULTURE;

        private const string DEFAULT_CULTURE = "en-US";
        
        public string SelectColumn { get; set; }
        
        public FromExpression FromDataListExpression { get; set; }
        
        public WhereExpression WhereExpression { get; set; }
        public string[] GroupByColumns { get; set; }
        public string ValueFormat { get; set; }
        public string ReplaceNullWithText { get; set; }
        public OrderByClauseColumn[] OrderByColumns { get; set; }
        public int? OffsetRowCount { get; set; }
        public int? MaxResultsCount { get; set; }

        public string ValueFormatCultureName
        {
            get => _valueFormatCultureName;
            set =>
                _valueFormatCultureName = string.IsNullOrWhiteSpace(value)
                    ? DEFAULT_CULTURE
                    : value;
        }

        public string Replace0WithText { get; set; }

        public ScalarQuerySpecification()
        {
            GroupByColumns = Array.Empty<string>();
            OrderByColumns = Array.Empty<OrderByClauseColumn>();
        }

        /// <summary>
        /// Only the data list name and the selected column are required; filter, grouping and
        /// paging are not checked.
        /// </summary>
        public virtual bool IsValid()
        {
            return !string.IsNullOrWhiteSpace(FromDataListExpression?.FromDataList) &&
                   !string.IsNullOrWhiteSpace(SelectColumn);
        }

        public override string ToString()
        {
            // Includes only the column and the two replacement texts.
            return $"ScalarRequest Query='{SelectColumn}', Replace0With='{Replace0WithText}', ReplaceNullWith='{ReplaceNullWithText}'";
        }
    }   
}
