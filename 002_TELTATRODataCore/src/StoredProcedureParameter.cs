/*
 * Base for stored procedure parameters: a name, a value settable only within this assembly, and an
 * output flag fixed at construction that is false unless stated.
 */
namespace TELTATRO.Data.Core
{
    public abstract class StoredProcedureParameter
    {
        public string Name { get; }
        public object Value { get; internal set; }
        public bool IsOutputParameter { get; }

        public StoredProcedureParameter(string name, bool isOutputParameter = false)
        {
            Name = name;
            IsOutputParameter = isOutputParameter;
        }
    }
}
