/*
 * A Dapper handler that stores bool as a number: true becomes 1 and false 0, and any non-zero
 * value read back, such as 2, parses as true.
 */
using System;
using System.Data;
using Dapper;

namespace IxdeTec.Ship.Common.Oracle;

public class BoolHandler : SqlMapper.TypeHandler<bool>
{
    public override void SetValue(IDbDataParameter parameter, bool value)
    {
        parameter.Value = value ? 1 : 0;
    }

    public override bool Parse(object value)
    {
        return Convert.ToInt32(value) != 0;
    }
}
