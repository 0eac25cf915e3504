namespace Garrovia.Rdm.Sql
{
  using System;

  /// <summary>
  /// Wraps one GUID value read from a result column.
  /// </summary>
  public class RsqlGuidColumn : RsqlColumn
  {
    private Guid data;

    /// <summary>
    /// Instantiate a new RsqlGuidColumn.</summary>
    /// <param name="data">
    /// The data value.</param>
    public RsqlGuidColumn(Guid data)
    {
      this.data = data;
    }

    /// <summary>Returns the data as a string.</summary>
    /// <returns>The data as a string.</returns>
    public override string AsString()
    {
      return data.ToString();
    }

    /// <summary>Returns the data as an array of bytes.</summary>
    /// <returns>The data as an array of bytes.</returns>
    public override byte[] AsBytes()
    {
      // ToByteArray yields the .NET mixed-endian layout, so the first three groups are
      // byte-reversed compared with the text form.
      return data.ToByteArray();
    }

    public override Guid AsGuid()
    {
      return data;
    }

    /// <summary>
    /// A null buffer asks only for the total length, which is always 16 for a GUID.
    /// </summary>
    public override long GetBytes(long offset, byte[] buffer, int bufferOffset, int length)
    {
      byte[] barr = data.ToByteArray();
      if (buffer == null)
      {
        return barr.Length;
      }
      
      // An offset at or past the end returns 0 bytes; for example offset 12 with length 8 copies 4
      // bytes.
      if (offset >= barr.Length)
        return 0;

      int available = (int)(barr.Length - offset);
      if (length > available)
        length = available;

      Array.Copy(barr, offset, buffer, bufferOffset, length);
      return length;
    }
  }
}
