/*
 * Dapper handler that stores a Guid as its string form and reads it back by parsing that string.
 */
using System;
using System.Data;
using Dapper;

namespace TELTATRO.Data.Core.DapperContrib.TypeHandlers
{
    public class DapperGuidTypeHandler : SqlMapper.TypeHandler<Guid>
    {
        public override void SetValue(IDbDataParameter parameter, Guid guid)
        {
            parameter.Value = guid.ToString();
        }

        public override Guid Parse(object value)
        {
            // The cast requires the column value to arrive as a string.
            return new Guid((string)value);
        }
    }
}
