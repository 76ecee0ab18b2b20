/*
 * Dapper handler for DateTime. It writes values to parameters unchanged, and marks values read
 * back as UTC without shifting their clock time.
 */
using System;
using System.Data;
using Dapper;

namespace IxdeTec.Ship.Application.Infrastructure.Oracle;

public class DateTimeHandler : SqlMapper.TypeHandler<DateTime>
{
    public override void SetValue(IDbDataParameter parameter, DateTime value) => parameter.Value = value;

    public override DateTime Parse(object value) => DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc);
}
