/*
 * Parameter flagged as output; it starts with no value, and the value can be set later only from
 * within this assembly.
 */
namespace TELTATRO.Data.Core
{
    public sealed class StoredProcedureOutputParameter : StoredProcedureParameter
    {
        public StoredProcedureOutputParameter(string name) : base(name, true)
        {
        }
    }
}
