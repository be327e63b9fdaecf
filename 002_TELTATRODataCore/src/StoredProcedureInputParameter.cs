/*
 * Parameter that carries a value into the procedure; the value is set in the constructor and the
 * output flag stays false.
 */
namespace TELTATRO.Data.Core
{
    public sealed class StoredProcedureInputParameter : StoredProcedureParameter
    {
        public StoredProcedureInputParameter(string name, object value) : base(name)
        {
            Value = value;
        }
    }
}
