using System;
using System.Text;
using System.Globalization;
using Garrovia.Rdm.Util;

namespace Garrovia.Rdm.Sql {
  // standard column classes

  public class RsqlTimestampColumn : RsqlColumn {
    private TimestampVal ts;
    public RsqlTimestampColumn(TimestampVal ts) { 
      this.ts = ts;
    }
    public override string AsString() {
      return this.AsTimestamp().ToString();
    }
    public override byte [] AsBytes() {
      // Same 8-byte date-then-time layout as RsqlTimestampParameter.AsBytes.
      byte [] rval = new byte[2 * sizeof(Int32)];
      Array.Copy(BitConverter.GetBytes(this.ts.Date), 0, rval, 0, sizeof(Int32));
      Array.Copy(BitConverter.GetBytes(this.ts.Time), 0, rval, sizeof(Int32), sizeof(Int32));

      return rval;
    }
    public override Int64 AsInt64() {
      // The date goes in the upper 32 bits and the time is added below it. For example, date 2 and
      // time 5 give 0x0000000200000005.
      return ((Int64)this.ts.Date << 32) + this.ts.Time;
    }
    public override DateTime AsDate() {
      return DateTimeConverter.DateFromRDate(this.ts.Date);
    }
    public override DateTime AsTime() {
      return DateTimeConverter.TimeFromRTime(this.ts.Time);
    }
    public override DateTime AsTimestamp() {
      return DateTimeConverter.TimestampFromRTimestamp(this.ts.Date, this.ts.Time);
    }
  }
  public class RsqlDoubleColumn : RsqlColumn {
    private double data;
    public RsqlDoubleColumn(double data) {
      this.data = data;
    }
    public override string AsString() { 
      return data.ToString(CultureInfo.CurrentCulture);
    }
    public override char AsChar() { 
      return (char)data;
    }
    public override byte [] AsBytes() {
      return BitConverter.GetBytes(data);
    }
    public override bool AsBoolean() { 
      return (data == 0.0) ? false : true; 
    }
    public override sbyte AsSByte() { 
      return (sbyte)data;
    }
    public override short AsInt16() { 
      return (short)data;
    }
    public override int AsInt32() { 
      return (int)data;
    }
    public override long AsInt64() { 
      return (long)data;
    }
    public override float AsSingle() { 
      return (float)data;
    }
    public override double AsDouble() { 
      return data;
    }
    public override decimal AsDecimal() { 
      // new decimal(double) throws OverflowException for NaN, infinity, or values beyond decimal's
      // range, and keeps at most 15 significant digits.
      return new decimal(data);
    }
  }
  /// <summary>
  /// A float column is stored widened to double and reuses every double conversion.
  /// </summary>
  public class RsqlFloatColumn : RsqlDoubleColumn {
    public RsqlFloatColumn(double data) : base(data) {
    }
  }
  /// <summary>
  /// Reads the blob on demand from its row. myOffset advances as AsBytes reads, so a second AsBytes
  /// call on the same object continues from where the first ended and returns only what is left,
  /// possibly nothing.
  /// </summary>
  public class RsqlBlobColumn : RsqlColumn {
    private RsqlRow myRow;
    private UInt16 myColumn;
    private Int32 myMaximum;
    private uint myOffset;

    ///  <summary>
    /// Constructs a blob colmun object
    ///  </summary>
    ///  <param name="row">
    ///  Row to which this column belongs
    ///  </param>
    ///  <param name="col">Blob column number</param>
    ///  <param name="max">
    ///  Maximum size in bytes of data to retrieve from the blob.
    ///  </param>
    public RsqlBlobColumn(RsqlRow row, ushort col, Int32 max) {
      this.myRow = row;
      this.myColumn = col;
      this.myMaximum = max;
      this.myOffset = 0;
    }
    public override string AsString() {
      return BinaryConverter.ConvertToString(this.AsBytes());
    }
    public override byte [] AsBytes() {
      byte [] result = new byte[0];
      byte [] dest = new byte[1024];
      long len;
      while (true) {
        // Reads 1024 bytes at a time until GetBytes returns 0. That happens at the end of the
        // blob, or once the offset reaches a positive maximum.
        len = GetBytes(myOffset, dest, 0, dest.Length);
        if (len == 0) break;
        byte [] newResult = new byte[result.Length + len];
        Array.Copy(result, newResult, result.Length);
        Array.Copy(dest, 0, newResult, result.Length, len);
        result = newResult;
        myOffset += (uint)len;
      }
      return result;
    }
    public override Guid AsGuid() {
      byte [] buf = this.AsBytes();
      if (buf.Length == 16) {
        return new Guid(buf);
      } else {
        throw new InvalidCastException();
      }
    }
    /// <summary>
    /// Copies bytes from an Blob column value to the specified buffer.
    /// </summary>
    ///  <param name="offset">Offset within the blob to start copying.</param>
    ///  <param name="buffer">Location to copy bytes.</param>
    ///  <param name="bufferOffset">Location within the location to start copying.</param>
    ///  <param name="length">
    /// <para>Specifies a maximum length to copy. If this number exceeds the length of
    /// the blob, then only the remaining length of the blob is copied.
    /// </para>
    /// <para>Specifying a <code>null</code> buffer copies no bytes, but it will return the total length of the blob.</para>
    /// </param>
    /// <returns>
    /// The number of bytes actually copied to the destination buffer.
    /// </returns>
    public override long GetBytes(long offset, byte [] buffer, int bufferOffset, int length) {
      // A null buffer asks the row for the total blob length and copies nothing. The offset and
      // range checks are skipped on this path.
      if (buffer == null) {
        return myRow.RsqlGetColumnBlob(this.myColumn, (uint)offset, (byte[])null, (uint)0);
      }
      if (offset < 0) {
        throw new ArgumentException("Invalid offset supplied", "offset");
      }
      if (bufferOffset < 0 
          || bufferOffset + length > buffer.Length) {
        throw new ArgumentOutOfRangeException("bufferOffset", "invalid range");
      }

      if (myMaximum > 0) {
        // A positive maximum clamps the read. For example, offset 1000, length 1024 and maximum
        // 1500 reduce length to 500, and an offset of 1500 or more returns 0.
        if (offset >= myMaximum) {
          return 0;
        }
        if (offset + length > myMaximum) {
          length = (int)(myMaximum - offset);
        }
      }
      // The native call fills a temporary array. At most the remaining room in the caller's buffer
      // is then copied from it.
      byte [] destination = new byte[length];
      uint rc = myRow.RsqlGetColumnBlob(this.myColumn, 
          (uint)offset, destination, (uint)length);
      if (rc > 0) {
        Array.Copy(destination, 0, buffer, bufferOffset, Math.Min((int)rc, buffer.Length - bufferOffset));
      }
      return rc;
    }
  }
  public class RsqlWClobColumn : RsqlColumn {
    private RsqlRow myRow;
    private UInt16 myColumn;
    private Int32 myMaximum;
    private uint myOffset;

    ///  <summary>
    /// Constructs a wide clob column object
    ///  </summary>
    ///  <param name="row">
    ///  Row to which this column belongs
    ///  </param>
    ///  <param name="col">Clob column number</param>
    ///  <param name="max">
    ///  Maximum number of characters to retrieve from the clob.
    ///  </param>
    public RsqlWClobColumn(RsqlRow row, ushort col, Int32 max) {
      this.myRow = row;
      this.myColumn = col;
      this.myMaximum = max;
      this.myOffset = 0;
    }
    public override string AsString() {
      return new string(this.AsChars());
    }
    public override char AsChar() {
      char [] rval = new char[1];
      // An empty clob yields fewer than one character and throws InvalidCastException.
      if (GetChars(0, rval, 0, 1) < 1) {
        throw new InvalidCastException();
      }
      return rval[0];
    }
    public override char [] AsChars() {
      char [] result = new char[0];
      char [] dest = new char[1024];
      long len;
      while (true) {
        len = GetChars(myOffset, dest, 0, dest.Length);
        if (len == 0) break;
        char [] newResult = new char[result.Length + len];
        Array.Copy(result, newResult, result.Length);
        Array.Copy(dest, 0, newResult, result.Length, len);
        result = newResult;
        myOffset += (uint)len;
      }
      return result;
    }
    public override Int16 AsInt16() {
      return Int16.Parse(this.AsString(), CultureInfo.CurrentCulture);
    }
    public override Int32 AsInt32() {
      return Int32.Parse(this.AsString(), CultureInfo.CurrentCulture);
    }
    public override Int64 AsInt64() {
      return Int64.Parse(this.AsString(), CultureInfo.CurrentCulture);
    }
    public override Single AsSingle() {
      return Single.Parse(this.AsString(), CultureInfo.CurrentCulture);
    }
    public override Double AsDouble() {
      return Double.Parse(this.AsString(), CultureInfo.CurrentCulture);
    }
    public override Guid AsGuid() {
      return new Guid(this.AsString());
    }
    public override decimal AsDecimal() {
      return decimal.Parse(this.AsString(), CultureInfo.CurrentCulture);
    }
    /// <summary>
    /// Copies characters from a wide clob column value to the specified buffer.
    /// </summary>
    ///  <param name="offset">Offset within the clob to start copying.</param>
    ///  <param name="buffer">Location to copy characters.</param>
    ///  <param name="bufferOffset">Location within the location to start copying.</param>
    ///  <param name="length">
    /// <para>Specifies a maximum length to copy. If this number exceeds the length of
    /// the clob, then only the remaining length of the clob is copied.
    /// </para>
    /// </param>
    /// <returns>
    /// The number of characters actually copied to the destination buffer.
    /// </returns>
    public override long GetChars(long offset, char [] buffer, int bufferOffset, int length) {
      if (buffer == null) {
        throw new ArgumentNullException("buffer", "Invalid null buffer");
      }
      if (offset < 0) {
        throw new ArgumentException("Invalid offset supplied", "offset");
      }
      if (bufferOffset < 0 
          || bufferOffset + length > buffer.Length) {
        throw new ArgumentOutOfRangeException("bufferOffset", "invalid range");
      }

      if (myMaximum > 0) {
        if (offset >= myMaximum) {
          return 0;
        }
        if (offset + length > myMaximum) {
          length = (int)(myMaximum - offset);
        }
      }
      int retstrt = 0;
      // The native call is given length + 1, which would overflow at Int32.MaxValue.
      if (length == Int32.MaxValue) {
        throw new ArgumentOutOfRangeException("length", "length is too large");
      }
      // One extra slot is allowed for a terminating zero. When the last filled slot holds 0, it is
      // dropped from both the copy and the returned count. For example, with length 10, a reply of
      // 11 ending in 0 copies and returns 10.
      char [] destination = new char[(length + 1)];
      uint rc = myRow.RsqlGetColumnWClob(this.myColumn, 
          (uint)offset, destination, (uint)(length + 1));
      if (rc > 0) {
        int r = Math.Min((int)rc, destination.Length);
        if (destination[r - 1] == 0) {
          r--;
          rc--;
        } else if (rc > destination.Length) {
          rc--;
        }
        if (r > 0) {
          Array.Copy(destination, retstrt, buffer, bufferOffset, Math.Min(r, buffer.Length - bufferOffset));
        }
      }
      return rc;
    }
  }

  public class RsqlSByteParameter:RsqlParameter { 
    private sbyte data;
    public RsqlSByteParameter(RsqlStatement stmt, string parameterName, sbyte data) 
      : base(stmt, parameterName) {
      this.AssignMethod = new AssignMethod(stmt.AssignInt8Param);
      this.data = data;
    }
    public override string AsString() {
      return BinaryConverter.ConvertToString(data);
    }
    public override byte [] AsBytes() {
      byte [] rval = new byte[1];
      // The cast keeps the bit pattern, so -1 is stored as 0xFF.
      rval[0] = (byte)data;
      return rval;
    }
    public override bool AsBoolean() { 
      // Any nonzero byte reads as true.
      return BitConverter.ToBoolean(this.AsBytes(), 0);
    }
    public override sbyte AsSByte() { 
      return data;
    }
    public override short AsInt16() { 
      return (short)data;
    }
    public override int AsInt32() { 
      return (int)data;
    }
    public override long AsInt64() { 
      return (long)data;
    }
    public override float AsSingle() { 
      return (float)data;
    }
    public override double AsDouble() { 
      return (double)data;
    }
    public override int AsDate() { 
      // Returns the raw value unchanged as the engine date or time integer.
      return (int)data;
    }
    public override int AsTime() { 
      return (int)data;
    }
    public override decimal AsDecimal() { 
      return new decimal((int)data);
    }
  }
  public class RsqlGuidParameter : RsqlParameter { 
    private Guid data;
    public RsqlGuidParameter(RsqlStatement stmt, string parameterName, Guid data) 
      : base(stmt, parameterName) {
      this.AssignMethod = new AssignMethod(stmt.AssignGuidParam);
      this.data = data;
    }
    public override string AsString() {
      return this.data.ToString();
    }
    public override byte [] AsBytes() {
      // ToByteArray stores the first three Guid groups little-endian. new Guid(byte[]) reads that
      // same layout back.
      return this.data.ToByteArray();
    }
    public override Guid AsGuid() {
      return this.data;
    }
  }
}
