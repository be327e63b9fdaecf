/*
 * Base of every where condition: it holds the operator text set by the subclass and requires each
 * subclass to validate itself. ToString always throws NotSupportedException, so conditions cannot
 * be turned into text this way.
 */
using System;

namespace TELTATRO.Data.Core.WhereExpressions
{
    public abstract class WhereExpression
    {
        public abstract void Validate();
        
        public string Operator { get; }

        protected WhereExpression(string @operator)
        {
            Operator = @operator;
        }

        public override string ToString()
        {
            throw new NotSupportedException();
        }
    }
}
