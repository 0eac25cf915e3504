/*
 * Wraps a long parameter value, binds it through the statement's AssignInt64Param and converts it
 * to other types on request.
 */
using System;
using System.Globalization;

namespace Garrovia.Rdm.Sql
{
  public class RsqlLongParameter : RsqlParameter
  {
    private long data;

    public RsqlLongParameter(RsqlStatement stmt, string parameterName,
        long data) : base(stmt, parameterName)
    {
      this.AssignMethod = new AssignMethod(stmt.AssignInt64Param);
      this.data = data;
    }

    public override string AsString()
    {
      return data.ToString(CultureInfo.CurrentCulture);
    }

    public override byte[] AsBytes()
    {
      return BitConverter.GetBytes(data);
    }

    public override bool AsBoolean()
    {
      // Any non-zero value, negative included, reads as true.
      return !(data == 0);
    }

    public override sbyte AsSByte()
    {
      // Narrowing casts keep the low bits unless overflow checking is enabled; for example, 300
      // becomes 44 as an sbyte.
      return (sbyte)data;
    }

    public override short AsInt16()
    {
      return (short)data;
    }

    public override int AsInt32()
    {
      return (int)data;
    }

    public override long AsInt64()
    {
      return data;
    }

    public override float AsSingle()
    {
      // A float holds 24 significant bits, so values beyond 2^24 may round.
      return (float)data;
    }

    public override double AsDouble()
    {
      return (double)data;
    }

    public override decimal AsDecimal()
    {
      return new decimal(data);
    }
  }
}
