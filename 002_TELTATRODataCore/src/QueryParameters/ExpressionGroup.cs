/*
 * Groups expressions under AND or OR. Validate checks only the group's own operator, not its
 * children.
 */
namespace TELTATRO.Data.Core.QueryParameters;

public class ExpressionGroup : Expression
{
    public ExpressionGroup(string @operator = "AND") : base(@operator)
    {
    }

    public Expression[] Expressions { get; set; }

    public override void Validate()
    {
        if (!SupportedOperators.LogicalOperators.Contains(Operator))
            throw new ArgumentException($"Operator '{Operator}' is not supported");
    }
}
