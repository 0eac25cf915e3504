using System.Globalization;

namespace Garrovia.Rdm.Sql
{
  /// <summary>
  /// Holds a single-precision REAL column value. It keeps the float rather than widening it to
  /// double, so its text shows the float's own digits (0.1f reads "0.1", not "0.100000001490116").
  /// Integer conversions truncate toward zero and are not range-checked.
  /// </summary>
  public class RsqlRealColumn : RsqlColumn
  {
    private float data;

    public RsqlRealColumn(float data)
    {
      this.data = data;
    }

    public override string AsString()
    {
      return data.ToString(CultureInfo.CurrentCulture);
    }

    public override char AsChar()
    {
      return (char)data;
    }

    public override bool AsBoolean()
    {
      return !(data == 0.0f);
    }

    public override sbyte AsSByte()
    {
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
      return (long)data;
    }

    public override float AsSingle()
    {
      return data;
    }

    public override double AsDouble()
    {
      return data;
    }

    public override decimal AsDecimal()
    {
      // Throws OverflowException for NaN, infinity or magnitudes beyond the decimal range.
      return new decimal(data);
    }
  }
}
