using System.Globalization;

namespace Garrovia.Rdm.Sql
{
  /// <summary>
  /// Holds a 32-bit integer column value. Narrowing casts are unchecked and keep only the low
  /// bits, so 300 read as an SByte gives 44.
  /// </summary>
  public class RsqlIntColumn : RsqlColumn
  {
    private int data;

    public RsqlIntColumn(int data)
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
      return !(data == 0);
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

    public override decimal AsDecimal()
    {
      return new decimal(data);
    }
  }
}
