/*
 * Holds one sbyte column value and converts it to other types on request; every numeric conversion
 * widens, so each is exact.
 */
using System.Globalization;

namespace Garrovia.Rdm.Sql
{
  public class RsqlSByteColumn : RsqlColumn
  {
    private sbyte data;

    public RsqlSByteColumn(sbyte data)
    {
      this.data = data;
    }

    public override string AsString()
    {
      return data.ToString(CultureInfo.CurrentCulture);
    }

    public override char AsChar()
    {
      // Negative values sign-extend; for example, -1 becomes U+FFFF.
      return (char)data;
    }

    public override byte[] AsBytes()
    {
      // The single byte keeps the bit pattern, so -1 becomes 0xFF.
      return new byte[] { (byte)data };
    }

    public override bool AsBoolean()
    {
      return !(data == 0);
    }

    public override sbyte AsSByte()
    {
      return data;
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

    public override decimal AsDecimal()
    {
      return new decimal(data);
    }
  }
}
