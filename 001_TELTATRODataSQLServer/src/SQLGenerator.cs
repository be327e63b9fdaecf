/*
 * Turns query specification objects into SQL Server select text by string concatenation. Both
 * public GetSQL overloads check their input, write the select list, then share BuildSql for the
 * from, where, group by, order by and paging clauses. Where expressions are turned into text by
 * type through a set of ToString overloads, and grouped expressions call back into the dispatcher.
 * Divide-by-zero handling takes two forms: a scalar query with an aggregate and a division is
 * wrapped in a try/catch batch, while multi-column selects have matching aggregate divisions
 * rewritten into CASE expressions.
 */
using System.Text;
using System.Text.RegularExpressions;
using TELTATRO.Data.Core;
using TELTATRO.Data.Core.FromExpressions;
using TELTATRO.Data.Core.OrderByClauses;
using TELTATRO.Data.Core.WhereExpressions;

namespace TELTATRO.Data.SQLServer;

public class SQLGenerator
{
    /// <summary>
    /// The selected column is written as given, with no escaping or divide rewriting, before
    /// BuildSql adds the rest.
    /// </summary>
    public string GetSQL(ScalarQuerySpecification scalarQuerySpecification)
    {
        if (scalarQuerySpecification == null) throw new ArgumentException("query specification cannot be null");
        if (string.IsNullOrWhiteSpace(scalarQuerySpecification.SelectColumn))
            throw new ArgumentException("query specification has no selected column");
        if (scalarQuerySpecification.FromDataListExpression == null ||
            string.IsNullOrWhiteSpace(scalarQuerySpecification.FromDataListExpression.FromDataList))
            throw new ArgumentException("query specification has no from clause");

        var sqlBuilder = new StringBuilder("select " + scalarQuerySpecification.SelectColumn);
        var sql = BuildSql(sqlBuilder, scalarQuerySpecification.FromDataListExpression,
            scalarQuerySpecification.WhereExpression,
            scalarQuerySpecification.GroupByColumns,
            scalarQuerySpecification.OrderByColumns,
            scalarQuerySpecification.OffsetRowCount,
            scalarQuerySpecification.MaxResultsCount);

        // Both checks are plain substring tests, so a '/' anywhere in the column, even inside a
        // string literal, together with sum(, avg( or count( triggers the wrapper.
        if (ContainsDivideOperation(scalarQuerySpecification.SelectColumn) &&
            ContainsAggregateOperation(scalarQuerySpecification.SelectColumn))
        {
            sql = WrapWithDivideByZeroHandler(sql, scalarQuerySpecification.SelectColumn);
        }

        return sql;
    }

    /// <summary>
    /// Passing null as the divide-by-zero value makes matching divisions yield NULL rather than 0.
    /// </summary>
    public string GetSQL(QuerySpecification querySpecification)
    {
        if (querySpecification == null) throw new ArgumentException("query specification cannot be null");
        if (querySpecification.SelectColumns.Length == 0)
            throw new ArgumentException("query specification has no selected columns");
        if (querySpecification.FromDataListExpression == null ||
            string.IsNullOrWhiteSpace(querySpecification.FromDataListExpression.FromDataList))
            throw new ArgumentException("query specification has no from clause");

        var sqlBuilder = new StringBuilder("select ");
        var selectColumns = string.Join(", ", GetSelectColumnsWrappedByZeroHandler(querySpecification.SelectColumns, null));
        sqlBuilder.Append(selectColumns);

        return BuildSql(sqlBuilder, querySpecification.FromDataListExpression,
            querySpecification.WhereExpression,
            querySpecification.GroupByColumns,
            querySpecification.OrderByColumns,
            querySpecification.OffsetRowCount,
            querySpecification.MaxResultsCount);
    }

    /// <summary>
    /// Clauses are appended in the order SQL Server requires: from, table hint, where, group by,
    /// order by, then offset/fetch.
    /// </summary>
    private string BuildSql(StringBuilder sqlBuilder,
        FromExpression fromDataListExpression,
        WhereExpression whereExpression,
        string[] groupByColumns,
        OrderByClauseColumn[] orderByColumns,
        int? offsetRowCount, int? maxResultsCount)
    {
        sqlBuilder.Append(" from ").Append(fromDataListExpression.FromDataList);

        // The nolock hint is added only when the specification asks for no locking.
        if (fromDataListExpression.ShouldLockDataSource == false)
        {
            sqlBuilder.Append(" with (nolock)");
        }


        if (whereExpression != null)
        {
            sqlBuilder.Append($" where {ToString(whereExpression)}");
        }

        if (groupByColumns != null && groupByColumns.Any())
        {
            sqlBuilder.Append($" group by {string.Join(",", groupByColumns)}");
        }

        if (orderByColumns != null && orderByColumns.Any())
        {
            // Sort columns are copied with escaped names; the caller's array is not changed.
            orderByColumns = EscapeSqlColumnNameForSorting(orderByColumns);
            sqlBuilder.Append($" order by {ToString(orderByColumns)}");
        }
        else if (maxResultsCount != null)
        {
            // SQL Server needs an order by before offset/fetch, so paging without sort columns
            // gets a placeholder ordering.
            sqlBuilder.Append(" order by (select null)");
        }

        if (maxResultsCount != null)
        {
            // A missing offset counts as 0; for example maxResultsCount 20 with no offset gives
            // "offset 0 rows fetch next 20 rows only". An offset given without maxResultsCount
            // adds nothing.
            sqlBuilder.Append($" offset {offsetRowCount ?? 0} rows fetch next {maxResultsCount} rows only");
        }


        return sqlBuilder.ToString();
    }


    private bool ContainsDivideOperation(string input)
    {
        return input.Contains("/");
    }

    private bool ContainsAggregateOperation(string input)
    {
        // Matching ignores case, so "SUM(" and "Count(" also count.
        return input.Contains("avg(", StringComparison.OrdinalIgnoreCase) ||
               input.Contains("sum(", StringComparison.OrdinalIgnoreCase) ||
               input.Contains("count(", StringComparison.OrdinalIgnoreCase);
    }

    private string ToString(IEnumerable<OrderByClauseColumn> orderBy)
    {
        // Ascending columns are written bare, and all other directions get " desc".
        return string.Join(",", orderBy.Select(q =>
                q.Direction == OrderByDirection.Asc ? q.ColumnName : q.ColumnName + " desc")
        );
    }

    /// <summary>
    /// Dispatches on the runtime type; a type not listed here throws NotImplementedException.
    /// </summary>
    private string ToString(WhereExpression whereExpression)
    {
        if (whereExpression is ComparisonExpression comparisonExpression)
        {
            return ToString(comparisonExpression);
        }

        if (whereExpression is WhereExpressionGroup expressionGroup)
        {
            return ToString(expressionGroup);
        }

        if (whereExpression is InExpression inExpression)
        {
            return ToString(inExpression);
        }

        if (whereExpression is LikeExpression likeExpression)
        {
            return ToString(likeExpression);
        }

        if (whereExpression is IsNullExpression isNullExpression)
        {
            return ToString(isNullExpression);
        }

        if (whereExpression is IsNotNullExpression isNotNullExpression)
        {
            return ToString(isNotNullExpression);
        }

        throw new NotImplementedException();
    }

    private string ToString(WhereExpressionGroup expressionGroup)
    {
        // Nested groups are put in parentheses so that their operator binds inside the parent
        // group.
        Func<WhereExpression, string> getExpressionClause = expression =>
            expression is WhereExpressionGroup ? "(" + ToString(expression) + ")" : ToString(expression);

        // Child clauses are joined with the lower-cased group operator, for example "a = 1 and (b
        // = 2 or c = 3)"; a null or empty group gives an empty string.
        return expressionGroup.Expressions != null && expressionGroup.Expressions.Length != 0
            ? expressionGroup.Expressions.Length >= 1
                ? string.Join(" " + expressionGroup.Operator.ToLower() + " ",
                    expressionGroup.Expressions.Select(exp => getExpressionClause.Invoke(exp)))
                : ToString(expressionGroup.Expressions[0])
            : string.Empty;
    }

    private string ToString(ComparisonExpression comparisonExpression)
    {
        // Only the left side is escaped; the operator and right side are written as given.
        return
            $"{EscapeSqlColumnName(comparisonExpression.LeftHandClause)} {comparisonExpression.Operator} {comparisonExpression.RightHandClause}";
    }

    private string ToString(IsNullExpression isNullExpression)
    {
        return EscapeSqlColumnName(isNullExpression.ColumnName) + " is null";
    }

    private string ToString(IsNotNullExpression isNotNullExpression)
    {
        return EscapeSqlColumnName(isNotNullExpression.ColumnName) + " is not null";
    }

    private string ToString(LikeExpression likeExpression)
    {
        // Single quotes in the pattern are doubled so the pattern stays inside its SQL string
        // literal.
        var pattern = likeExpression.Pattern?.Replace("'", "''");
        return likeExpression.EscapeCharacter != null
            ? $"{EscapeSqlColumnName(likeExpression.ColumnName)} {likeExpression.Operator} '{pattern}' escape '{likeExpression.EscapeCharacter}'"
            : $"{EscapeSqlColumnName(likeExpression.ColumnName)} {likeExpression.Operator} '{pattern}'";
    }

    private string ToString(InExpression inExpression)
    {
        // Choices are joined with commas exactly as given, so any quoting has to be done
        // beforehand.
        return
            $"{EscapeSqlColumnName(inExpression.ColumnName)} {inExpression.Operator} ({string.Join(",", inExpression.Choices)})";
    }

    private string WrapWithDivideByZeroHandler(string input, string selectColumn)
    {
        // The value put out in place of the failed result, and the SQL Server error number that
        // the summary comment below names for divide by zero.
        var whenDividingWithZeroYieldValue = 0;
        var errorCode = 8134;

        // The alias is taken from the text after the last " as ", for example "avg(x/y) as ratio"
        // gives "select 0 as ratio"; without an alias the fallback is "select 0".
        var selectColumnParts = Regex.Split(selectColumn, @"\s+as\s+", RegexOptions.IgnoreCase);
        var alternateSelectColumns =
            "select " + string.Join(",", new[] { whenDividingWithZeroYieldValue + (selectColumnParts.Length > 1 ? " as " + selectColumnParts.Last() : "") });

        // Only the divide-by-zero error is caught; any other error is raised again by throw.
        return $@"
begin try
    {input}
end try
begin catch
	if ERROR_NUMBER() = {errorCode} {alternateSelectColumns}
	else throw
end catch".Trim();
    }


    /// <summary>
    /// Wraps divide operations with CASE when necessary.
    /// Since SQL is returning exceptions 8134 instead of null on divide by zero
    /// </summary>
    private string[] GetSelectColumnsWrappedByZeroHandler(string[] selectColumns, int? valueToUseWhenDivideByZero = 0)
    {
        // For example, a null value gives "sum(a/b) as r" → "sum(CASE WHEN b != 0 THEN a/b ELSE
        // NULL END) as r".
        var strValueToUseWhenDivideByZero = valueToUseWhenDivideByZero.HasValue ? valueToUseWhenDivideByZero.ToString() : "NULL";
        // The pattern is case sensitive and needs an " as " alias after the closing parenthesis,
        // so "SUM(a/b)" or "sum(a/b)" without an alias passes through unchanged.
        var allColumns = selectColumns.Select(c => new
        {
            c,
            wrappedWithZeroHandler = Regex.Replace(c, @"((sum|avg|count)\()([^()]+/(.+))(\)\s+as\s+.+)",
                "$1CASE WHEN $4 != 0 THEN $3 ELSE " + strValueToUseWhenDivideByZero + " END$5")
        });

        // Columns without a '/' keep their original text even when the pattern would have changed
        // them.
        var output = allColumns.Select(c => ContainsDivideOperation(c.c) ? c.wrappedWithZeroHandler : c.c);

        return output.ToArray();
    }


    /// <summary>
    /// Wraps column names with "[" and "]" when necessary.
    /// </summary>
    private OrderByClauseColumn[] EscapeSqlColumnNameForSorting(OrderByClauseColumn[] orderByColumns)
    {
        var output = new List<OrderByClauseColumn>();
        foreach (var orderByColumn in orderByColumns)
        {
            var escapedColumn = EscapeSqlColumnName(orderByColumn.ColumnName);
            output.Add(new OrderByClauseColumn(escapedColumn) {Direction = orderByColumn.Direction});
        }

        return output.ToArray();
    }


    /// <summary>
    /// Only a name shaped like word[word] is wrapped, with its ']' doubled: "Orders[Id]" becomes
    /// "[Orders[Id]]]"; any other name, such as "Id" or "t.Id", is returned as it is.
    /// </summary>
    private string EscapeSqlColumnName(string columnName)
    {
        var pattern = @"^[A-Za-z0-9_]+\[[A-Za-z0-9_]+\]$";
        return Regex.Match(columnName, pattern).Success ? "[" + columnName.Replace("]", "]]") + "]" : columnName;
    }
}
