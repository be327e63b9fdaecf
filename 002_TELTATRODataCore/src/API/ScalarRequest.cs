/*
 * Carries a scalar query request: the query in Q plus options for formatting the returned value
 * and for replacing null or zero results with text. The non-generic form fixes the query type to
 * string.
 */
using System;
using System.Text.Json.Serialization;
using TELTATRO.Data.Core.Compliance;
using TELTATRO.Data.Core.QueryParameters;
using TELTATRO.Data.Core.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELTATRO.Data.Core.API
{
	public class ScalarRequest : ScalarRequest<string>
	{
	}
	
	public class ScalarRequest<TQuery>
	{
		private string _valueFormatCultureName = "en-US";
		private const string DEFAULT_CULTURE = "en-US";

		public TQuery Q { get; set; }
		public string ValueFormat { get; set; }
		
		public string ReplaceNullWithText { get; set; }

		public string ValueFormatCultureName
		{
			get => _valueFormatCultureName;
			// A null, empty or whitespace name falls back to en-US, so the getter never returns a
			// blank culture; setting " " yields "en-US".
			set => _valueFormatCultureName = String.IsNullOrWhiteSpace(value) ? DEFAULT_CULTURE : value;
		}
		public string Replace0WithText { get; set; }
		
		public override string? ToString()
		{
			// ValueFormat and the culture name are left out of this text.
			return $"ScalarRequest Query='{Q}', Replace0With='{Replace0WithText}', ReplaceNullWith='{ReplaceNullWithText}'";
		}
	}
}
