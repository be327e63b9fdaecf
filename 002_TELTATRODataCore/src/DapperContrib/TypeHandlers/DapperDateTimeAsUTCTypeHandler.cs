/*
 * Dapper handler for DateTime. Values are written unchanged, and values read back are relabelled
 * with Kind Utc.
 */
using System;
using System.Data;
using Dapper;

namespace TELTATRO.Data.Core.DapperContrib.TypeHandlers
{
    public class DapperDateTimeAsUTCTypeHandler : SqlMapper.TypeHandler<DateTime>
    {
        public override void SetValue(IDbDataParameter parameter, DateTime value)
        {
            parameter.Value = value;
        }

        public override DateTime Parse(object value)
        {
            // SpecifyKind changes only the Kind, not the ticks, so a stored 10:00 reads back as
            // 10:00 UTC.
            return DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc);
        }
    }
}
