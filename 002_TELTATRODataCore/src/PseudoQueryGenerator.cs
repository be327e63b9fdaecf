/*
 * Renders a QuerySpecification as a readable, dash-prefixed pseudo query string, clause by clause
 * in a fixed order: select, from, where, groupby, orderby, offset, fetch. GeneratePseudoQuery
 * validates the specification first. It then calls GenerateWhereExpression, which recurses through
 * nested expression groups, and GenerateOrderByExpression for the sort list. The class keeps no
 * state.
 */
using TELTATRO.Data.Core.OrderByClauses;
using System;
using System.Linq;
using System.Text;
using TELTATRO.Data.Core.WhereExpressions;

namespace TELTATRO.Data.Core;

public sealed class PseudoQueryGenerator
{
    public string GeneratePseudoQuery(QuerySpecification querySpecification)
    {
        // NOTE: This function is used to generate the query (in raw form), for the purpose of sending it to the Debug console for testing purposes.
        if ( querySpecification == null )
            throw new ArgumentNullException( nameof( querySpecification ) );

        // IsValid guarantees a non-blank data list name and at least one select column, which the
        // two lines below rely on.
        if ( ! querySpecification.IsValid() )
            throw new System.Exception();

        StringBuilder stringBuilder = new StringBuilder();

        string fromDataList = querySpecification.FromDataListExpression.FromDataList;
        string selectExpression = string.Join( ", ", querySpecification.SelectColumns );

        // Example: columns a and b from list Orders give "-select a, b -from [Orders]".
        stringBuilder.Append( $"-select {selectExpression} -from [{fromDataList}]" );

        if( querySpecification.WhereExpression != null )
        {
            stringBuilder.Append( $" -where {GenerateWhereExpression( querySpecification.WhereExpression )}" );
        }

        // Optional clauses are appended only when present; the ?.Any() == true test treats null
        // and empty arrays alike.
        if( querySpecification.GroupByColumns?.Any() == true )
        {
            stringBuilder.Append( $" -groupby {string.Join(", ", querySpecification.GroupByColumns )}" );
        }

        if( querySpecification.OrderByColumns?.Any() == true )
        {
            stringBuilder.Append( $" -orderby {GenerateOrderByExpression( querySpecification.OrderByColumns )}" );
        }

        if( querySpecification.OffsetRowCount.HasValue )
        {
            stringBuilder.Append( $" -offset {querySpecification.OffsetRowCount}" );
        }

        if( querySpecification.MaxResultsCount.HasValue )
        {
            stringBuilder.Append( $" -fetch {querySpecification.MaxResultsCount}" );
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Ascending columns print bare and every other direction gets a " desc" suffix, so [Name Asc,
    /// Date Desc] becomes "Name, Date desc".
    /// </summary>
    private string GenerateOrderByExpression( OrderByClauseColumn[] orderByClauseColumns )
    {
        return string.Join(
            ", ",
            orderByClauseColumns.Select(
                q => q.Direction == OrderByDirection.Asc
                    ? q.ColumnName
                    : q.ColumnName + " desc"
            )
        );
    }

    /// <summary>
    /// Dispatches on the runtime expression type; a type matched by none of the checks throws
    /// NotImplementedException.
    /// </summary>
    private string GenerateWhereExpression( WhereExpression whereExpression )
    {
        if( whereExpression is ComparisonExpression comparisonExpression )
        {
            return $"{comparisonExpression.LeftHandClause} {comparisonExpression.Operator} {comparisonExpression.RightHandClause}";
        }

        if( whereExpression is InExpression inExpression )
        {
            string choicesList = string.Join( ", ", inExpression.Choices );
            // In lists are shown as "Col = [a, b]", not with an in keyword.
            return $"{inExpression.ColumnName} = [{choicesList}]";
        }

        if( whereExpression is LikeExpression likeExpression )
        {
            return $"{likeExpression.ColumnName} {likeExpression.Operator} '{likeExpression.Pattern}'";
        }

        // Groups join their children with the lowercased operator and parenthesize only nested
        // groups, so AND of x = 1 and OR(y = 2, z = 3) renders "x = 1 and (y = 2 or z = 3)".
        if( whereExpression is WhereExpressionGroup expressionGroup )
        {
            return string.Join(
                $" {expressionGroup.Operator.ToLower()} ",
                expressionGroup.Expressions.Select(
                    q => q is WhereExpressionGroup ? $"({GenerateWhereExpression( q )})" : GenerateWhereExpression( q )
                )
            );
        }

        if( whereExpression is IsNullExpression isNullExpression )
        {
            return $"{isNullExpression.ColumnName} is null";
        }

        if( whereExpression is IsNotNullExpression isNotNullExpression )
        {
            return $"{isNotNullExpression.ColumnName} is not null";
        }

        throw new System.NotImplementedException();
    }
}
