/*
 * Runs queries against an IDataSource, taking either query text, which is parsed into a
 * specification, or a ready specification. For scalar queries, FormatScalarResult applies null
 * replacement, culture-aware formatting and zero replacement to the raw value, and the outcome is
 * then checked against the requested type T. Record queries return the source rows unchanged
 * unless column string formats are given. In that case the rows are materialized and the formatted
 * values are written back into each row dictionary.
 */
using TELTATRO.Data.Core.DataSource;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRO.Data.Core;

public class QueryRunner : IQueryRunner
{
    private readonly IDataSource _dataSource;
    private readonly QuerySpecificationParser _querySpecificationParser;
    private readonly ScalarQuerySpecificationParser _scalarQuerySpecificationParser;

    public QueryRunner( IDataSource dataSource )
    {
        _dataSource = dataSource;
        _querySpecificationParser = new QuerySpecificationParser();
        _scalarQuerySpecificationParser = new ScalarQuerySpecificationParser();
    }

    /// <summary>
    /// Logs the raw text to the debug output, parses it, and delegates to the specification
    /// overload.
    /// </summary>
    public virtual async Task<T> GetScalar<T>( string query, CancellationToken cancellationToken )
    {
        Debug.WriteLine($"TELTATRO.Data::Executing Scalar SQL: " + query );
        ScalarQuerySpecification querySpecification = this._scalarQuerySpecificationParser.Parse( query );
        return await this.GetScalar<T>( querySpecification, cancellationToken );
    }

    public virtual async Task<T> GetScalar<T>( ScalarQuerySpecification querySpecification, CancellationToken cancellationToken )
    {
        var result = await _dataSource.GetData( querySpecification, cancellationToken );

	    // From here on, a database null from the source is treated the same as a plain null.
	    if (Convert.IsDBNull(result))
	    {
		    result = null;
	    }
	    
        // Without replacement text a null result ends here as default(T), so FormatScalarResult
        // only receives null when replacement text exists.
        if( result == null && querySpecification.ReplaceNullWithText == null )
            return default;

        object formattedResult = FormatScalarResult(
            result,
            querySpecification.ValueFormat,
            querySpecification.ReplaceNullWithText,
            querySpecification.ValueFormatCultureName,
            querySpecification.Replace0WithText
        );

        // Formatting can change the value's type; for example, a number formatted with N2 becomes
        // a string. When the result no longer fits T, the checks below pick the option most likely
        // responsible for the mismatch.
        if( ! formattedResult.GetType().IsAssignableTo( typeof(T) ) )
        {
            if( result == null && querySpecification.ReplaceNullWithText != null )
            {
                throw new Exception( "ReplaceWithNullText was activated but it was not compatible with the return type '" + typeof( T ).Name + "'." );
            }

            if( result != null && !string.IsNullOrEmpty( querySpecification.ValueFormat ) )
            {
                throw new Exception( $"ValueFormat was activated but the formatted return type '{formattedResult.GetType().Name}' was not compatible with the requested return type '{typeof(T).Name}'." );
            }

            // This check looks at the raw result, so it fires when the source value parses as
            // integer zero and zero replacement is set.
            if( (int.TryParse(Convert.ToString(result), out int resultAsInt) && resultAsInt == 0) && !string.IsNullOrEmpty( querySpecification.Replace0WithText ) )
            {
                throw new Exception( $"Replace0WithText was activated but the formatted return type '{formattedResult.GetType().Name}' was not compatible with the requested return type '{typeof(T).Name}'." );
            }

            throw new Exception( $"[CAUSE UNKNOWN] The formatted return type '{formattedResult.GetType().Name}' was not compatible with the requested return type '{typeof(T).Name}'.  Formatted Result: '{Convert.ToString(formattedResult)}'.  Raw result: '{Convert.ToString(result)}'" );
        }

        // IConvertible values are converted directly, to the underlying type when T is nullable;
        // any other value already fits T and is cast.
        if( formattedResult is IConvertible)
        {
            return (T) Convert.ChangeType( formattedResult, Nullable.GetUnderlyingType( typeof( T ) ) ?? typeof( T ) );
        }

        return (T)formattedResult;
    }

    private object FormatScalarResult( object result, string valueFormat, string replaceNullWithText, string valueFormatCultureName, string replace0WithText )
    {
        // We're really sorry, but there's just no way around checking for NULL-primitive type here.  We think it's 40 years overdue, but whatever...
        if( result == null && replaceNullWithText != null )
        {
            result = replaceNullWithText;
        }
        else if( valueFormat != null )
        {
            // The value is reparsed as double, then as DateTime, so numeric and date format
            // strings apply even when the source returned text; both parses use the current
            // culture.
            var stringResult = result.ToString();
            var formatInputValue = result;

            if( double.TryParse( stringResult,out double resultAsDouble ) )
            {
                formatInputValue = resultAsDouble;
            }
            else if( DateTime.TryParse( stringResult, out DateTime resultAsDate ) )
            {
                formatInputValue = resultAsDate;
            }

            // Example: 1234.5 with format N2 and culture en-US becomes "1,234.50".
            result = string.Format(new CultureInfo(valueFormatCultureName), $"{{0:{valueFormat}}}", formatInputValue );
        }

        // An empty string, whether raw or produced by formatting, becomes the integer 0 so the
        // zero replacement below can apply to it.
        if( result?.ToString() == "" )
        {
            result = 0;
        }

        // Example: with replacement text "none", a raw 0 or "" ends as "none"; a formatted "0.00"
        // does not match and is kept.
        if( result?.ToString() == "0" && replace0WithText != null )
        {
            result = replace0WithText;
        }

        return result;
    }

    public virtual async Task<IEnumerable<IDictionary<string, object>>> GetRecords( string query, CancellationToken cancellationToken )
    {
        Debug.WriteLine($"TELTATRO.Data::Executing SQL: " + query );
        var querySpec = _querySpecificationParser.Parse( query );
        return await GetRecords( querySpec, cancellationToken );
    }

    public virtual async Task<IEnumerable<IDictionary<string, object>>> GetRecords( QuerySpecification querySpecification, CancellationToken cancellationToken )
    {
        IEnumerable<IDictionary<string, object>> rawData = await _dataSource.GetData( querySpecification, cancellationToken );

        if( ! querySpecification.ColumnStringFormats.Any() )
            return rawData;

        var data = rawData.ToArray();
        var firstRow = data.FirstOrDefault();

        foreach( KeyValuePair<string ,string> columnStringFormat in querySpecification.ColumnStringFormats )
        {
            // Column presence is checked only against the first row. Null keys or format strings
            // are skipped, and an empty result does nothing.
            if( firstRow == null || columnStringFormat.Key == null || columnStringFormat.Value == null )
                continue;

            if( firstRow.ContainsKey( columnStringFormat.Key ) )
            {
                foreach( var row in data )
                {
                    // Values are formatted with the current culture, so under en-US a column with
                    // format N0 turns 1500 into "1,500"; the row dictionaries from the data source
                    // are changed in place.
                    row[columnStringFormat.Key] = string.Format( $"{{0:{columnStringFormat.Value}}}", row[columnStringFormat.Key] );
                }
            }
        }

        return data;
    }
}
