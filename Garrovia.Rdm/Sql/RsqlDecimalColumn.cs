using System;
using System.Globalization;

namespace Garrovia.Rdm.Sql
{
  /// <summary>
  /// Holds a DECIMAL column value. Conversions to other numbers are checked and throw
  /// OverflowException when the value does not fit the target type.
  /// </summary>
  public class RsqlDecimalColumn : RsqlColumn
  {
    private decimal data;

    public RsqlDecimalColumn(decimal data)
    {
      this.data = data;
    }

    public override string AsString()
    {
      return data.ToString(CultureInfo.CurrentCulture);
    }

    public override bool AsBoolean()
    {
      return (data != 0) ? true : false;
    }

    public override sbyte AsSByte()
    {
      return Decimal.ToSByte(data);
    }

    public override short AsInt16()
    {
      return Decimal.ToInt16(data);
    }

    public override int AsInt32()
    {
      return Decimal.ToInt32(data);
    }

    public override long AsInt64()
    {
      return Decimal.ToInt64(data);
    }

    public override float AsSingle()
    {
      return Decimal.ToSingle(data);
    }

    public override double AsDouble()
    {
      return Decimal.ToDouble(data);
    }

    public override decimal AsDecimal()
    {
      return data;
    }
  }
}
