/*
 * Where condition comparing a left-hand clause with a right-hand clause through one comparison
 * operator; the parser builds it from text such as "Age >= 18".
 */
using System;
using System.Linq;

namespace TELTATRO.Data.Core.WhereExpressions
{
    public class ComparisonExpression : WhereExpression
    {
        public string LeftHandClause { get; }
        public string RightHandClause { get; }

        public ComparisonExpression(string leftHandClause, string @operator, string rightHandClause) : base(@operator)
        {
            LeftHandClause = leftHandClause;
            RightHandClause = rightHandClause;
        }

        /// <summary>
        /// Checks the operator, then both clauses, then that the operator is in the supported list;
        /// whitespace-only values count as empty, and the list check is an exact, case-sensitive
        /// match.
        /// </summary>
        public override void Validate()
        {
            if(string.IsNullOrWhiteSpace(Operator))
                throw new ArgumentException("Operator is empty");

            if(string.IsNullOrWhiteSpace(LeftHandClause))
                throw new ArgumentException("Left hand clause is empty");

            if(string.IsNullOrWhiteSpace(RightHandClause))
                throw new ArgumentException("Right hand clause is empty");

            if(!SupportedWhereOperators.ComparisonOperators.Contains(Operator))
                throw new ArgumentException($"Operator '{Operator}' is not supported");
        }
    }
}
