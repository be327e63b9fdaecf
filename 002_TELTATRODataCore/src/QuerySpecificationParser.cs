/*
 * Turns a dash-keyword text query into a QuerySpecification holding select columns, the data list,
 * a where tree, grouping, ordering, offset and fetch count. Parse takes the optional clauses off
 * the end of the string one at a time (fetch, offset, orderby, groupby, where), each time keeping
 * only the text before the keyword. It then splits what is left on -from and -select, so the
 * clauses must appear in the order select, from, where, groupby, orderby, offset, fetch. Select
 * items are rewritten: aggregates get generated aliases, last(...) forces one row with a
 * descending sort, csv(...) becomes a string_agg expression, and a (format=...) suffix moves into
 * the spec's per-column formats. The where text is parsed recursively: AND/OR splits are tried
 * first, and each side goes back through the same chain of recognizers for in-lists, like, null
 * tests and comparisons, building a tree of WhereExpression objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TELTATRO.Data.Core.FromExpressions;
using TELTATRO.Data.Core.OrderByClauses;
using TELTATRO.Data.Core.WhereExpressions;

namespace TELTATRO.Data.Core
{
    /// <summary>
    /// Has no fields, so one instance can parse any number of queries.
    /// </summary>
    public class QuerySpecificationParser
    {
        public virtual QuerySpecification Parse(string query)
        {
            // Keywords are matched in any case and only with a trailing space, so a keyword with
            // nothing after it counts as absent; these two checks throw ArgumentException, while
            // the later checks throw plain Exception.
            if (!query.Contains("-from ", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("'-from' clause is required.");

            if (!query.Contains("-select ", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("'-select' clause is required.");

            var querySpec = new QuerySpecification();
            var selectedColumns = new List<string>();
            var orderByColumns = new List<OrderByClauseColumn>();

            // -fetch
            if (query.Contains("-fetch ", StringComparison.OrdinalIgnoreCase))
            {
                // fetch must be used with orderby
                if (!query.Contains("-orderby ", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("-fetch cannot be used without -orderby");

                // Everything after "-fetch " must parse as a whole integer, with surrounding
                // whitespace allowed; otherwise TryParse leaves 0 and the check below throws.
                var fetchParts = Regex.Split(query, "-fetch ", RegexOptions.IgnoreCase);

                // The clauses handled later only see the text before -fetch.
                query = fetchParts[0];

                int.TryParse(fetchParts[1], out var fetchNumber);

                if(fetchNumber <= 0)
                    throw new Exception("Could not parse query.  Fetch argument must be greater than 1.  Query: " + query);

                // A last(...) column in the select list later overwrites this with 1.
                querySpec.MaxResultsCount = fetchNumber;
            }

            // -offset
            if (query.Contains("-offset ", StringComparison.OrdinalIgnoreCase))
            {
                // offset must be used with fetch
                if (!querySpec.MaxResultsCount.HasValue)
                    throw new Exception("-offset cannot be used without -fetch");               

                // Runs after the fetch split, so -offset must be written before -fetch; a set
                // MaxResultsCount is how the -fetch requirement is checked.
                var offsetParts = Regex.Split(query, "-offset ", RegexOptions.IgnoreCase);

                query = offsetParts[0];

                // Unlike fetch, zero and negative offsets pass this check.
                if (!int.TryParse(offsetParts[1], out var offsetNumber))
                    throw new Exception("Could not parse query.  Offset argument must be a number.  Query: " + query);

                querySpec.OffsetRowCount = offsetNumber;
            }

            // -orderby
            if (query.Contains("-orderby ", StringComparison.OrdinalIgnoreCase))
            {
                var parts = Regex.Split(query, "-orderby ", RegexOptions.IgnoreCase);
                query = parts[0];
                
                // "Name desc, Age" gives Name Desc then Age Asc; an item is Desc only when it
                // trims to exactly two space-separated words and the second is "desc" in any case,
                // so extra inner spaces leave it Asc.
                orderByColumns = parts[1]
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(item => new { item, itemParts = item.Trim().Split(' ') })
                    .Select(a => new OrderByClauseColumn(a.itemParts[0])
                    {
                        Direction = a.itemParts.Length == 2 && a.itemParts[1].ToLower() == "desc"
                            ? OrderByDirection.Desc
                            : OrderByDirection.Asc
                    }).ToList();

                // Fires for "-orderby ," or nothing after the keyword; ToList itself never returns
                // null.
                if (orderByColumns == null || orderByColumns.Count < 1)
                    throw new Exception("'-orderby' was used without column names");
            }

            // -groupby
            if (query.Contains("-groupby ", StringComparison.OrdinalIgnoreCase))
            {
                var parts = Regex.Split(query, "-groupby ", RegexOptions.IgnoreCase);
                query = parts[0];
                
                // "Region, City" gives ["Region", "City"]; names are trimmed but otherwise kept as
                // written.
                querySpec.GroupByColumns = parts[1].Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(q => q.Trim()).ToArray();

                if (querySpec.GroupByColumns == null || querySpec.GroupByColumns.Length < 1)
                    throw new Exception("'-groupby' was used without column names");
            }

            // -where
            if (query.Contains("-where ", StringComparison.OrdinalIgnoreCase))
            {
                var parts = Regex.Split(query, "-where ", RegexOptions.IgnoreCase);

                query = parts[0];

                // The text after "-where ", up to the clauses already stripped, becomes the filter
                // tree.
                querySpec.WhereExpression = GetFilterFromWherePart(parts[1]);

                // Null means none of the recognizers in GetFilterFromWherePart matched.
                if(querySpec.WhereExpression == null)
                    throw new Exception("'-where' was used without column names");
            }

            // What remains is "-select cols -from name"; index 0 holds the select list and index 1
            // the data list name.
            var queryParts = Regex.Split(query, "-from ", RegexOptions.IgnoreCase);
            var columnNames = queryParts[0];
            
            querySpec.FromDataListExpression = new FromExpression { FromDataList = queryParts[1].Trim() };


            var selected = columnNames.Replace("-select ", string.Empty, StringComparison.OrdinalIgnoreCase);

            // Splitting on every comma means no single select item can contain a comma.
            var columns = selected.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(item => item.Trim()).ToList();

            // Reached for "-select -from t", where nothing is left after removing the keyword.
            if(columns == null || columns.Count < 1)
                throw new Exception("'-select' clause must specify column names");

            // Each item is rewritten by the first matching prefix branch; plain columns fall
            // through to the format check.
            foreach (var column in columns)
            {
                if (column.StartsWith("sum(", StringComparison.OrdinalIgnoreCase) 
                    || column.StartsWith("count(", StringComparison.OrdinalIgnoreCase)
                    || column.StartsWith("avg(", StringComparison.OrdinalIgnoreCase))
                {
                    // "sum(Amount) as Total" splits into "sum", "Amount" and " as Total"; only the
                    // first two pieces are used here.
                    var columnNameParts = column.Split(new[] { '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
                    var aggregationFunctionName = columnNameParts[0].ToLower();
                    // Keeps letters and digits only, so "[Order Total]" becomes "OrderTotal" in
                    // the generated alias.
                    Func<string, string> colFormat = input => new string(input.Where(c => char.IsDigit(c) || char.IsLetter(c)).ToArray());
                    var columnArg = columnNameParts[1].Trim();
                    // Two words mean a modifier plus a column, as in "distinct Id"; with more than
                    // two words only the first is kept.
                    var columnArgParts = columnArg.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
                    string argumentName = null;
                    string argumentValue = null;

                    if (columnArgParts.Count() == 2)
                    {
                        argumentValue = columnArgParts[0];
                        argumentName = columnArgParts[1];
                    }
                    else
                    {
                        argumentName = columnArgParts[0];
                    }

                    columnArg = argumentValue == null ? argumentName : $"{argumentValue} {argumentName}";
                    // "sum" becomes "Sum"; the fixed culture keeps the casing rule independent of
                    // the machine's culture.
                    var outputTitle = new CultureInfo("en-US", false).TextInfo.ToTitleCase(aggregationFunctionName);

                    // if the column clause has an alias associated with it, let the alias take preference over the generated column name
                    if (column.Contains(" as ", StringComparison.OrdinalIgnoreCase))
                    {
                        // Text after the first " as " (any case) is used verbatim as the alias.
                        var titleParts = System.Text.RegularExpressions.Regex.Split(column, " as ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        var alias = titleParts[1];
                        selectedColumns.Add($"{aggregationFunctionName}({columnArg}) as {alias}");
                    }
                    else
                    {
                        // "sum(Amount)" becomes "sum(Amount) as SumOfAmount", and "count(distinct
                        // Id)" becomes "count(distinct Id) as CountOfId".
                        selectedColumns.Add($"{aggregationFunctionName}({columnArg}) as {outputTitle}Of{colFormat(argumentName)}");
                    }
                }
                else if (column.StartsWith("last(", StringComparison.OrdinalIgnoreCase))
                {
                    // get the last item in a sort order
                    var parts = column.Substring("last".Length)
                        .Trim(new[] {'(', ')'})
                        .Split(':')
                        .Select(q => q.Trim())
                        .ToArray();

                    // For "last(Price : Date)" parts is ["Price", "Date"]; text without a ':' has
                    // no parts[1] and throws IndexOutOfRangeException.
                    querySpec.MaxResultsCount = 1;
                    selectedColumns.Add(parts[0]);

                    // The sort column is appended after any -orderby columns, so those still sort
                    // first.
                    orderByColumns.Add(new OrderByClauseColumn(parts[1])
                    {
                        Direction = OrderByDirection.Desc
                    });
                }
                else if (column.StartsWith("csv(", StringComparison.OrdinalIgnoreCase))
                {
                    // csv should converted to a string_agg sql function
                    var colName = column.Split(new[] {'(', ')'})[1];
                    // nullif turns empty strings into NULL, which string_agg leaves out; "csv(Tag)
                    // as Tags" keeps its " as Tags" after the replacement.
                    var stringAggCol = "string_agg(nullif(convert(nvarchar(max), " + colName + "), ''), char(44))";
                    var stringAggColumn = column.Replace("csv(" + colName + ")", stringAggCol,
                        StringComparison.OrdinalIgnoreCase);
                    selectedColumns.Add(stringAggColumn);
                }
                else
                {
                    // format=
                    // e.g. Football1(format=percentage)
                    var formatArgumentIndex = column.IndexOf('(');
                    // With no '(' or a '(' at position 0, the item is added unchanged.
                    if (formatArgumentIndex > 0)
                    {
                        var columnName = column.Substring(0, formatArgumentIndex);
                        // Drops every parenthesis, so "Football1(format=percentage)" leaves
                        // "format=percentage"; several options are separated by '|'.
                        var argsString = column.Substring(formatArgumentIndex).Replace("(","").Replace(")", "");
                        var argsList = argsString.Split("|");
                        var didModifySelectedColumnName = false;
                        foreach (var arg in argsList)
                        {
                            var argKeyVal = arg.Split("=");
                            if (argKeyVal.Length == 2)
                            {
                                var argName = argKeyVal[0];
                                var argValue = argKeyVal[1];
                                // Keys are matched case-sensitively, and only "format" is acted
                                // on; pieces without exactly one '=' and any other keys are
                                // ignored.
                                switch (argName)
                                {
                                    case "format":
                                        querySpec.ColumnStringFormats[columnName] = argValue;
                                        didModifySelectedColumnName = true;
                                        break;
                                }
                            }
                        }

                        // If no format option was found, the item is kept as written, parentheses
                        // included.
                        selectedColumns.Add(didModifySelectedColumnName ? columnName : column);
                    }
                    else
                    {
                        // Just add it normally, no function is specified
                        selectedColumns.Add(column);
                    }
                }
            }

            querySpec.SelectColumns = selectedColumns.ToArray();
            // Includes any sort columns that last(...) appended.
            querySpec.OrderByColumns = orderByColumns.ToArray();

            return querySpec;
        }

        /// <summary>
        /// Returns the first non-null result of the recognizers, or null; it is called again for
        /// each side of a logical split, which makes the parsing recursive.
        /// </summary>
        private WhereExpression GetFilterFromWherePart(string whereQueryPart)
        {
            whereQueryPart = whereQueryPart?.Trim();

            // Logical splits come first so "a = 1 and b = 2" is not read as one comparison, and
            // the in and like forms come before comparison because their text can contain "=".
            return 
                GetLogicalExpressionsGroup(whereQueryPart)
                ?? GetInExpression(whereQueryPart)
                ?? GetLikeExpression(whereQueryPart)
                ?? GetNullOrNotNullExpression(whereQueryPart)
                ?? GetComparisonExpression(whereQueryPart)
                ;
        }

        /// <summary>
        /// Both patterns are anchored, so the whole text must be "column is [not] null"; the column
        /// may include brackets, parentheses and spaces, as in "[First Name] is null".
        /// </summary>
        private WhereExpression GetNullOrNotNullExpression(string whereQueryPart)
        {
            // is not null

            var regex = new Regex(@"^([\[\]\(\)\w\s]+)\s+is\s+not\s+null$", RegexOptions.IgnoreCase);
            var match = regex.Match(whereQueryPart);

            if (match.Success)
            {
                return new IsNotNullExpression(match.Groups[1].Value.Trim());
            }

            // is null

            regex = new Regex(@"^([\[\]\(\)\w\s]+)\s+is\s+null$", RegexOptions.IgnoreCase);
            match = regex.Match(whereQueryPart);

            if(match.Success)
            {
                return new IsNullExpression(match.Groups[1].Value.Trim());
            }

            return null;
        }

        /// <summary>
        /// Returns null when no operator occurs in the text.
        /// </summary>
        private WhereExpression GetComparisonExpression(string whereQueryPart)
        {
            WhereExpression retVal = null;

            // Two-character operators are listed first, so "Age >= 18" splits on ">=" and does not
            // leave "= 18" on the right.
            foreach (var op in SupportedWhereOperators.ComparisonOperators)
            {
                // The operator strings are used as regex patterns without escaping; none of the
                // current ones contain regex metacharacters.
                var regex = new Regex(op, RegexOptions.IgnoreCase);
                // Count 2 splits at the first match only: "a = b = c" gives "a" and "b = c".
                var parts = regex.Split(whereQueryPart, 2);

                if (parts.Length == 2)
                {
                    // Strips every leading '(' and trailing ')' left over from a logical split:
                    // "(Age >= 18)" gives "Age" and "18".
                    var leftHand = parts[0].Trim().Trim('(');
                    var rightHand = parts[1].Trim().Trim(')');

                    // "x = null" and "x <> null" become null tests rather than comparisons with
                    // the text null.
                    if (rightHand.Equals("null", StringComparison.OrdinalIgnoreCase))
                    {
                        if (op == "=")
                        {
                            retVal = new IsNullExpression(leftHand);
                        }
                        else if (op == "<>" || op == "!=")
                        {
                            retVal = new IsNotNullExpression(leftHand);
                        }
                        else
                        {
                            throw new ArgumentException($"Operator '{op}' cannot be used with a null right hand clause. Use 'is null' or 'is not null' instead.");
                        }
                    }
                    else
                    {
                        retVal = new ComparisonExpression(leftHand, op, rightHand);
                    }

                    break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Matches "column = [a, b]" anywhere in the text: "Status = [Open, Closed]" gives column
        /// "Status" and choices ["Open", "Closed"], each trimmed.
        /// </summary>
        private InExpression GetInExpression(string whereQueryPart)
        {
            var regex = new Regex(@"([A-Za-z()\[\]_\s]+)\s*=\s*\[([-\w\d\s,'@\.\+&/()#]+)\]", RegexOptions.IgnoreCase);
            var match = regex.Match(whereQueryPart);

            if (match.Success)
            {
                return new InExpression(match.Groups[1].Value.Trim(), match.Groups[2].Value.Split(',').Select(q => q.Trim()).ToArray());
            }

            return null;
        }

        private LikeExpression GetLikeExpression(string whereQueryPart)
        {
            // Remove enclosing parentheses if present
            if (whereQueryPart.StartsWith('('))
            {
                // At most one parenthesis is removed from each end, and each end is handled on its
                // own.
                whereQueryPart = whereQueryPart.Substring(1);
            }

            if (whereQueryPart.EndsWith(')'))
            {
                whereQueryPart = whereQueryPart.Substring(0, whereQueryPart.Length - 1);
            }

            // Regex to match the LIKE part with optional ESCAPE clause
            var regex = new Regex(@"([\[\]\(\)\w\s]+)\s+like\s+'(.+)'(\s+escape\s+'(.)')$", RegexOptions.IgnoreCase);
            // "Name like 'a!%' escape '!'" gives column "Name", pattern "a!%" and escape '!'; the
            // escape clause must end the text.
            var match = regex.Match(whereQueryPart);

            if (match.Success)
            {
                // Construct and return the LikeExpression with the escape character
                return new LikeExpression(match.Groups[1].Value.Trim(), match.Groups[2].Value, match.Groups[4].Value[0]);
            }
            else
            {
                // Regex to match the LIKE part without ESCAPE clause
                regex = new Regex(@"([\[\]\(\)\w\s]+)\s+like\s+'((''|[^'])+)'", RegexOptions.IgnoreCase);
                // The pattern is runs of doubled quotes or non-quote characters, so "Name like
                // 'O''Brien%'" yields "O''Brien%" with the doubled quote kept.
                match = regex.Match(whereQueryPart);

                if (match.Success)
                {
                    // Construct and return the LikeExpression without an escape character (null)
                    return new LikeExpression(match.Groups[1].Value.Trim(), match.Groups[2].Value);
                }
            }

            return null;
        }

        /// <summary>
        /// The patterns go from ") op (" through " op (" and ") op " to a bare " op "; the first
        /// one that splits the text wins, so a split between two parenthesized groups is preferred.
        /// </summary>
        private WhereExpressionGroup GetLogicalExpressionsGroup(string whereQueryPart)
        {
            return
                GetLogicalExpressionsGroup(whereQueryPart, @"\)\s+#operator#\s+\(")
                ?? GetLogicalExpressionsGroup(whereQueryPart, @"\s+#operator#\s+\(")
                ?? GetLogicalExpressionsGroup(whereQueryPart, @"\)\s+#operator#\s+")
                ?? GetLogicalExpressionsGroup(whereQueryPart, @"\s+#operator#\s+")
                ;
        }

        /// <summary>
        /// Hides " and " and " or " inside single-quoted literals behind a marker character, so the
        /// logical split cannot cut through a string value; doubled quotes count as part of the
        /// literal.
        /// </summary>
        private string RemoveOperatorsInsideQuotes(string whereQueryPart)
        {
            var quotedString = new Regex(@"'([^']*(?:''[^']*)*)'", RegexOptions.IgnoreCase);

            return quotedString.Replace(
                whereQueryPart,
                match =>
                {
                    var innerText = match.Groups[1].Value;

                    var updatedInnerText = Regex.Replace(innerText, " (and|or) ", "༄$1༄", RegexOptions.IgnoreCase);

                    return $"'{updatedInnerText}'";
                });
        }

        private string ReplacePlaceholdersWithOriginalOperators(string processedQuery)
        {
            // Puts back single spaces around the word, which is exactly what the hiding step
            // matched, so the literal returns unchanged.
            return Regex.Replace(processedQuery, "༄(and|or)༄", " $1 ", RegexOptions.IgnoreCase);
        }

        private WhereExpressionGroup GetLogicalExpressionsGroup(string whereQueryPart, string pattern)
        {
            // The split runs on the masked text, and each side is unmasked before it is parsed.
            string processedQuery = RemoveOperatorsInsideQuotes(whereQueryPart);

            WhereExpressionGroup group = null;

            // Sorting by priority puts OR (0) before AND (1), so OR becomes the outer group: "a =
            // 1 and b = 2 or c = 3" yields OR[AND[a = 1, b = 2], c = 3].
            foreach (var (op, precedence) in SupportedWhereOperators.LogicalOperators.OrderBy(item => item.priority))
            {
                var regex = new Regex(pattern.Replace("#operator#", op), RegexOptions.IgnoreCase);

                // Count 2 splits at the leftmost match: "a or b or c" gives "a" and "b or c".
                var parts = regex.Split(processedQuery, 2);

                if (parts.Length == 2)
                {
                    var leftHandPart = parts[0].Trim();
                    var rightHandPart = parts[1].Trim();

                    // The pattern can consume the ")" and "(" around the operator, so "(a = 1) and
                    // (b = 2)" splits into "(a = 1" and "b = 2)"; these steps remove the unmatched
                    // leftover on each side.
                    if (!leftHandPart.EndsWith(")") && leftHandPart.StartsWith("("))
                    {
                        leftHandPart = leftHandPart.Remove(0, 1);
                    }

                    if (rightHandPart.EndsWith(")") && !rightHandPart.StartsWith("("))
                    {
                        rightHandPart = rightHandPart.Remove(rightHandPart.Length - 1);
                    }

                    leftHandPart = ReplacePlaceholdersWithOriginalOperators(leftHandPart);
                    rightHandPart = ReplacePlaceholdersWithOriginalOperators(rightHandPart);

                    // A side that matches no form comes back null and is added to the group as
                    // null.
                    var leftExpression = GetFilterFromWherePart(leftHandPart);
                    var rightExpression = GetFilterFromWherePart(rightHandPart);

                    var expressionsToJoin = new List<WhereExpression>();

                    PushLeftRightExpressions(leftExpression, op, expressionsToJoin);
                    PushLeftRightExpressions(rightExpression, op, expressionsToJoin);

                    group = new WhereExpressionGroup(op)
                    {
                        Expressions = expressionsToJoin.ToArray()
                    };

                    break;
                }
            }

            return group;
        }

        /// <summary>
        /// A child group with the same operator contributes its members, so "a and b and c" becomes
        /// one AND group of three; groups with the other operator and plain conditions are added
        /// whole.
        /// </summary>
        private static void PushLeftRightExpressions(WhereExpression leftRightExpression, string @operator, List<WhereExpression> expressions)
        {
            if (leftRightExpression is WhereExpressionGroup leftExpressionGroup)
            {
                // Both operators come from LogicalOperators, so this ordinal comparison matches
                // exactly.
                if (leftExpressionGroup.Operator == @operator)
                {
                    expressions.AddRange(leftExpressionGroup.Expressions);
                }
                else
                {
                    expressions.Add(leftExpressionGroup);
                }
            }
            else
            {
                expressions.Add(leftRightExpression);
            }
        }
    }  
}
