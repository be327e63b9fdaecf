/*
 * Builds MySQL query text from a scalar or multi-column query specification. Both public GetSQL
 * overloads check the input, write the select list into a StringBuilder and pass it to BuildSql.
 * BuildSql adds the from, where, group by, order by and limit/offset clauses in that order. Where
 * expressions are rendered by a family of ToString overloads that dispatch on the expression's
 * runtime type and recurse through groups. Identifiers go through EscapeColumnOrTableName, and
 * quoted literals have their backslashes doubled.
 */
using TELTATRO.Common.OtherExtensions;
using TELTATRO.Data.Core;
using TELTATRO.Data.Core.FromExpressions;
using TELTATRO.Data.Core.OrderByClauses;
using TELTATRO.Data.Core.WhereExpressions;
using System;
using System.Linq;
using System.Text;

namespace TELTATRO.Data.MySQL
{

    public class MySQLGenerator
    {
        /// <summary>
        /// Builds a query that selects a single column or expression, after checking that the
        /// specification, its column and its from clause are present.
        /// </summary>
        public string GetSQL(ScalarQuerySpecification scalarQuerySpecification)
        {
            if (scalarQuerySpecification == null) throw new ArgumentException("query specification cannot be null");
            if (string.IsNullOrWhiteSpace(scalarQuerySpecification.SelectColumn)) throw new ArgumentException("query specification has no selected column");
            if (scalarQuerySpecification.FromDataListExpression == null || string.IsNullOrWhiteSpace(scalarQuerySpecification.FromDataListExpression.FromDataList)) throw new ArgumentException("query specification has no from clause");

            // The column is escaped only if it contains at least one letter, so a bare number such
            // as "1" is written unchanged.
            string selectClause = IsString(scalarQuerySpecification.SelectColumn) ? EscapeColumnOrTableName(scalarQuerySpecification.SelectColumn) : scalarQuerySpecification.SelectColumn;
            var sqlBuilder = new StringBuilder($"select {selectClause}");

            return BuildSql(
                sqlBuilder: sqlBuilder,
                fromDataListExpression: scalarQuerySpecification.FromDataListExpression,
                whereExpression: scalarQuerySpecification.WhereExpression,
                groupByColumns: scalarQuerySpecification.GroupByColumns,
                orderByColumns: scalarQuerySpecification.OrderByColumns,
                maxResultsCount: scalarQuerySpecification.MaxResultsCount,
                offsetRowCount: scalarQuerySpecification.OffsetRowCount);
        }
        /// <summary>
        /// Builds a query over several columns, each escaped on its own and joined as a
        /// comma-separated list; an empty column array is rejected before anything is built.
        /// </summary>
        public string GetSQL(QuerySpecification querySpecification)
        {
            if (querySpecification == null) throw new ArgumentException("query specification cannot be null");
            if (querySpecification.SelectColumns.Length == 0) throw new ArgumentException("query specification has no selected columns");
            if (querySpecification.FromDataListExpression == null || string.IsNullOrWhiteSpace(querySpecification.FromDataListExpression.FromDataList)) throw new ArgumentException("query specification has no from clause");

            var sqlBuilder = new StringBuilder("select ");

            var selectClause = querySpecification.SelectColumns.Select(q => EscapeColumnOrTableName(q)).ToCsv();
            sqlBuilder.Append(selectClause);

            return BuildSql(
                sqlBuilder: sqlBuilder,
                fromDataListExpression: querySpecification.FromDataListExpression,
                whereExpression: querySpecification.WhereExpression,
                groupByColumns: querySpecification.GroupByColumns,
                orderByColumns: querySpecification.OrderByColumns,
                maxResultsCount: querySpecification.MaxResultsCount,
                offsetRowCount: querySpecification.OffsetRowCount);
        }

        /// <summary>
        /// Appends the clauses to the select text already in sqlBuilder, so callers must have
        /// written the select list first.
        /// </summary>
        private string BuildSql(StringBuilder sqlBuilder, FromExpression fromDataListExpression, WhereExpression whereExpression, string[] groupByColumns, OrderByClauseColumn[] orderByColumns, int? maxResultsCount, int? offsetRowCount)
        {
            // The from list is escaped like a column name, so "schema.table" becomes
            // "`schema`.`table`".
            sqlBuilder.Append($" from {EscapeColumnOrTableName(fromDataListExpression.FromDataList)}");
            
            if (whereExpression != null)
            {
                sqlBuilder.Append($" where {this.ToString(whereExpression)}");
            }

            // Group-by column names are joined as given, with no escaping.
            if (groupByColumns.Any())
            {
                sqlBuilder.Append($" group by {groupByColumns.ToCsv()}");
            }

            if (orderByColumns.Any())
            {
                sqlBuilder.Append($" order by {this.ToString(orderByColumns)}");
            }

            // MySQL accepts offset only together with limit, so an offset on its own gets the
            // largest ulong as its limit. For example, offset 20 with no max gives "limit
            // 18446744073709551615 offset 20", and a max of 10 with no offset gives "limit 10
            // offset 0".
            if (maxResultsCount is not null || offsetRowCount is not null)
            {
                sqlBuilder.Append($" limit {maxResultsCount ?? (object)ulong.MaxValue} offset {offsetRowCount ?? 0}");
            }

            var sql = sqlBuilder.ToString();
            // When the data source should not be locked, the query runs under read uncommitted and
            // is followed by a commit, so the result holds several statements separated by
            // semicolons.
            if (!fromDataListExpression.ShouldLockDataSource)
            {
                sql = "set transaction isolation level read uncommitted; " +
                          sql +
                      "; commit;";
            }
            return sql;
        }

        private bool ContainsDivideOperation(string input) => input.Contains("/");
        private bool ContainsAggregateOperation(string input) => input.Contains("avg(", System.StringComparison.OrdinalIgnoreCase) || input.Contains("sum(", System.StringComparison.OrdinalIgnoreCase) || input.Contains("count(", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Ascending columns are written without a direction keyword because that is the default;
        /// descending ones get " desc".
        /// </summary>
        private string ToString(OrderByClauseColumn[] orderBy)
        {
            return orderBy
                .Select(q => q.Direction == OrderByDirection.Asc ? EscapeColumnOrTableName(q.ColumnName) : $"{EscapeColumnOrTableName(q.ColumnName)} desc")
                .ToCsv();
        }

        /// <summary>
        /// Picks the renderer by the expression's runtime type; any other WhereExpression subtype
        /// throws NotImplementedException.
        /// </summary>
        private string ToString(WhereExpression whereExpression)
        {
            if (whereExpression is ComparisonExpression comparisonExpression)
            {
                return ToString(comparisonExpression);
            }
            else if (whereExpression is WhereExpressionGroup whereExpressionGroup)
            {
                return ToString(whereExpressionGroup);
            }
            else if (whereExpression is InExpression inClause)
            {
                return ToString(inClause);
            }
            else if (whereExpression is LikeExpression likeClause)
            {
                return ToString(likeClause);
            }
            else if (whereExpression is IsNullExpression isNullClause)
            {
                return ToString(isNullClause);
            }
            else if (whereExpression is IsNotNullExpression isNotNullClause)
            {
                return ToString(isNotNullClause);
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Joins the members with the group's operator in lower case, and wraps any nested group in
        /// parentheses so its precedence holds. A null or empty group gives an empty string.
        /// </summary>
        private string ToString(WhereExpressionGroup expressionGroup)
        {
            Func<WhereExpression, string> getExpressionClause = (WhereExpression expression) => expression is WhereExpressionGroup ? $@"({ToString(expression)})" : ToString(expression);

            if (expressionGroup.Expressions?.Length > 0)
            {
                if (expressionGroup.Expressions.Length < 1)
                {
                    return ToString(expressionGroup.Expressions[0]);
                }
                else
                {
                    return string.Join($@" {expressionGroup.Operator.ToLower()} ", expressionGroup.Expressions.Select(exp => getExpressionClause(exp)));
                }
            }

            return string.Empty;
        }

        private string ToString(ComparisonExpression comparisonExpression)
        {
            return $"{EscapeColumnOrTableName(comparisonExpression.LeftHandClause)} {comparisonExpression.Operator} {EscapeBackslashesInStringLiteral(comparisonExpression.RightHandClause)}";
        }
        /// <summary>
        /// Doubles backslashes only when the value is wrapped in single quotes, because MySQL
        /// treats a backslash in a string literal as an escape. For example, 'a\b' becomes 'a\\b';
        /// unquoted values such as numbers or column names come back unchanged.
        /// </summary>
        internal static string EscapeBackslashesInStringLiteral(string rightHandClause)
        {
            if (!(rightHandClause is not null && rightHandClause.Length >= 2 && rightHandClause[0] == '\'' && rightHandClause[rightHandClause.Length - 1] == '\''))
            {
                return rightHandClause;
            }
            string literal = rightHandClause.Substring(1, rightHandClause.Length - 2);
            return "'" + literal.Replace("\\", "\\\\") + "'";
        }

        private string ToString(IsNullExpression isNullExpression)
        {
            return $"{EscapeColumnOrTableName(isNullExpression.ColumnName)} is null";
        }

        private string ToString(IsNotNullExpression isNotNullExpression)
        {
            return $"{EscapeColumnOrTableName(isNotNullExpression.ColumnName)} is not null";
        }

        /// <summary>
        /// Without an escape character the pattern is placed in quotes after escaping. When the
        /// escape character is a backslash, each backslash in the pattern is replaced with '#' and
        /// the escape clause names '#' instead.
        /// </summary>
        private string ToString(LikeExpression likeExpression)
        {
            string clause;
            if (!likeExpression.EscapeCharacter.HasValue)
                clause = $"{EscapeColumnOrTableName(likeExpression.ColumnName)} {likeExpression.Operator} '{EscapeStringLiteralContent(likeExpression.Pattern)}'";
            else
                clause = $"{EscapeColumnOrTableName(likeExpression.ColumnName)} {likeExpression.Operator} '{EscapeStringLiteralContent(likeExpression.EscapeCharacter == '\\' ? likeExpression.Pattern.Replace("\\", "#") : likeExpression.Pattern)}' escape '{EscapeStringLiteralContent(likeExpression.EscapeCharacter.ToString().Replace("\\", "#"))}'";
            return clause;
        }

        /// <summary>
        /// Doubles backslashes and single quotes so the text can go between single quotes; a null
        /// input returns null.
        /// </summary>
        private static string EscapeStringLiteralContent(string content)
        {
            return content?.Replace("\\", "\\\\").Replace("'", "''");
        }

        private string ToString(InExpression inExpression)
        {
            // Each choice is turned into text, a null choice becomes the keyword null, and quoted
            // choices have their backslashes doubled.
            string inChoices = string.Join(",", inExpression.Choices.Select(choice => EscapeBackslashesInStringLiteral(choice?.ToString() ?? "null")));
            return $"{EscapeColumnOrTableName(inExpression.ColumnName)} {inExpression.Operator} ({inChoices})";
        }

        /// <summary>
        /// Strips surrounding whitespace, backticks and one pair of square brackets, then leaves
        /// "*", function calls without brackets such as "count(*)", and anything starting with
        /// "distinct" as they are. Every other name is split on dots and each part is wrapped in
        /// backticks, so "[dbo.Users]" becomes "`dbo`.`Users`".
        /// </summary>
        internal static string EscapeColumnOrTableName(string columnOrTableName)
        {
            var unescapedColumnName = columnOrTableName.Trim().Trim('`');
            if (unescapedColumnName.StartsWith('[') && unescapedColumnName.EndsWith(']'))
            {
                unescapedColumnName = unescapedColumnName.Substring(1, unescapedColumnName.Length - 2);
            }
            return unescapedColumnName == "*" || (unescapedColumnName.Contains('(') && unescapedColumnName.Contains(')') && !unescapedColumnName.Contains('[')) || unescapedColumnName.StartsWith("distinct", System.StringComparison.OrdinalIgnoreCase)
                ? unescapedColumnName
                : string.Join(".", unescapedColumnName.Split('.').Select(part => $"`{part.Trim('`')}`"));
        }
        private bool IsString(string input)
        {
            if (string.IsNullOrEmpty(input)) return false;
            return input.Any(c => char.IsLetter(c));
        }
    }
}
