/*
 * A Dapper DateTime handler: read values are relabelled as UTC without shifting, e.g. 10:00
 * Unspecified becomes 10:00 Utc, while written values pass through unchanged whatever their Kind.
 */
using System;
using System.Data;
using Dapper;

namespace IxdeTec.Ship.Common.Oracle;

public class DateTimeHandler : SqlMapper.TypeHandler<DateTime>
{
    public override DateTime Parse(object value)
    {
        return DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc);
    }

    public override void SetValue(IDbDataParameter parameter, DateTime value)
    {
        parameter.Value = value;
    }
}
