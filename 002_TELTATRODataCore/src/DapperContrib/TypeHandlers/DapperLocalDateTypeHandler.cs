/*
 * Dapper handler that maps a NodaTime LocalDate to a date-only DateTime parameter and back.
 */
using System;
using System.Data;
using Dapper;
using NodaTime;

namespace TELTATRO.Data.Core.DapperContrib.TypeHandlers
{
    public class DapperLocalDateTypeHandler : SqlMapper.TypeHandler<LocalDate>
    {
        public override void SetValue(IDbDataParameter parameter, LocalDate value)
        {
            parameter.Value = value.ToDateTimeUnspecified().Date;
        }

        public override LocalDate Parse(object value)
        {
            var dateTime = (DateTime)value;
            // Only the year, month and day are kept, so any time of day or Kind on the stored
            // value is dropped.
            return new LocalDate(dateTime.Year, dateTime.Month, dateTime.Day);
        }
    }
}
