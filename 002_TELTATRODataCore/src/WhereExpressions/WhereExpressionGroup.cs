/*
 * Groups several where conditions under one logical operator, AND by default. Validate only checks
 * that the operator exactly matches "AND" or "OR" in upper case; it does not validate the member
 * expressions.
 */
using System;
using System.Linq;

namespace TELTATRO.Data.Core.WhereExpressions
{
    public class WhereExpressionGroup : WhereExpression
    {
        public WhereExpression[] Expressions { get; set; }

        public WhereExpressionGroup(string @operator = "AND") : base(@operator)
        {
        }

        public override void Validate()
        {
            if (!SupportedWhereOperators.LogicalOperators.Select(item => item.operator_).Contains(Operator))
                throw new ArgumentException($"Operator '{Operator}' is not supported");
        }
    }
}
