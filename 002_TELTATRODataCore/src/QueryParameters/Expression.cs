/*
 * Base for query conditions: each carries an operator and validates itself.
 */
namespace TELTATRO.Data.Core.QueryParameters;

public abstract class Expression
{
    public abstract void Validate();

    protected Expression(string @operator)
    {
        Operator = @operator;
    }

    public string Operator { get; }
}
