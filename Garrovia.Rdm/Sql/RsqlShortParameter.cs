/*
 * Wraps a short parameter value, binds it through AssignInt16Param and converts it on request;
 * every conversion is exact except AsSByte.
 */
using System;
using System.Globalization;

namespace Garrovia.Rdm.Sql
{
  public class RsqlShortParameter : RsqlParameter
  {
    private short data;

    public RsqlShortParameter(RsqlStatement stmt, string parameterName,
        short data) : base(stmt, parameterName)
    {
      this.AssignMethod = new AssignMethod(stmt.AssignInt16Param);
      this.data = data;
    }

    public override string AsString()
    {
      return data.ToString(CultureInfo.CurrentCulture);
    }

    public override byte[] AsBytes()
    {
      // Returns two bytes in the machine's byte order.
      return BitConverter.GetBytes(data);
    }

    public override bool AsBoolean()
    {
      return !(data == 0);
    }

    public override sbyte AsSByte()
    {
      // Truncates to the low byte; for example, 200 becomes -56.
      return (sbyte)data;
    }

    public override short AsInt16()
    {
      return data;
    }

    public override int AsInt32()
    {
      return data;
    }

    public override long AsInt64()
    {
      return data;
    }

    public override float AsSingle()
    {
      return data;
    }

    public override double AsDouble()
    {
      return data;
    }

    public override int AsDate()
    {
      // AsDate and AsTime return the value widened to int, unchanged.
      return data;
    }

    public override int AsTime()
    {
      return data;
    }

    public override decimal AsDecimal()
    {
      return new decimal(data);
    }
  }
}
