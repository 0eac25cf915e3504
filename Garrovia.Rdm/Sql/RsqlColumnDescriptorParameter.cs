/*
 * Wraps result-column values, column metadata and statement parameters so callers can read or bind
 * one value as many .NET types. The base classes throw InvalidCastException for every conversion,
 * and each subclass overrides only the conversions its stored value supports. RsqlLocalDescriptor
 * reads a column's name, type and sizes when it is built; table and database names are fetched
 * only when first read. Each metadata fetch calls the native function twice under a lock on
 * Statement.Rsql: once to learn string lengths, then again with buffers of that length plus one.
 * RsqlBlobParameter reads its value from a stream and keeps a running byte count across calls, so
 * each conversion continues from where the last one stopped.
 */
using System;
using System.Text;
using System.Globalization;

namespace Garrovia.Rdm.Sql {
  using Garrovia.Rdm.Util;
  /// <summary>
  /// Every conversion throws InvalidCastException unless a subclass overrides it, except AsChars,
  /// which is built from AsString, so any subclass that supports AsString also supports AsChars.
  /// </summary>
  public class RsqlColumn {
    public virtual bool Null { 
      get { return false; } 
    } 
    public virtual string AsString() {
      throw new InvalidCastException();
    }
    public virtual char AsChar() {
      throw new InvalidCastException();
    }
    public virtual byte [] AsBytes() {
      throw new InvalidCastException();
    }
    public virtual char [] AsChars() {
      return this.AsString().ToCharArray();
    }
    public virtual long GetBytes(long offset, byte [] buffer, int bufferOffset, int length) {
      throw new InvalidCastException();
    }
    public virtual long GetChars(long offset, char [] buffer, int bufferOffset, int length) {
      throw new InvalidCastException();
    }
    public virtual bool AsBoolean() {
      throw new InvalidCastException();
    }
    public virtual sbyte AsSByte() {
      throw new InvalidCastException();
    }
    public virtual short AsInt16() {
      throw new InvalidCastException();
    }
    public virtual int AsInt32() {
      throw new InvalidCastException();
    }
    public virtual long AsInt64() {
      throw new InvalidCastException();
    }
    public virtual float AsSingle() {
      throw new InvalidCastException();
    }
    public virtual double AsDouble() {
      throw new InvalidCastException();
    }
    public virtual DateTime AsDate() {
      throw new InvalidCastException();
    }
    public virtual DateTime AsTime() {
      throw new InvalidCastException();
    }
    public virtual DateTime AsTimestamp() {
      throw new InvalidCastException();
    }
    public virtual Guid AsGuid() {
      throw new InvalidCastException();
    }
    public virtual decimal AsDecimal() {
      throw new InvalidCastException();
    }
  }

  // standard column classes
  public class RsqlStringColumn : RsqlColumn {
    private string data;
    /// <summary>
    /// A positive max cuts the text to that many characters, for example "abcdef" with max 4
    /// becomes "abcd"; zero or a negative max keeps the whole string. data must not be null, since
    /// its Length is read.
    /// </summary>
    public RsqlStringColumn(string data, int max) {
      if (max > 0 && data.Length > max) {
        this.data = data.Substring(0, max);
      } else {
        this.data = data;
      }
    }
    public override string AsString() {
      return data;
    }
    public override char AsChar() {
      // An empty string throws IndexOutOfRangeException here, because there is no first character.
      return data[0];
    }
    public override byte [] AsBytes() {
      return BinaryConverter.ConvertFrom(data);
    }
    public override bool AsBoolean() {
      // Boolean.Parse accepts only "True" or "False", ignoring case and surrounding white space;
      // any other text throws FormatException.
      return Boolean.Parse(data);
    }
    public override sbyte AsSByte() {
      return SByte.Parse(data, CultureInfo.CurrentCulture);
    }
    public override short AsInt16() {
      return Int16.Parse(data, CultureInfo.CurrentCulture);
    }
    public override int AsInt32() {
      return Int32.Parse(data, CultureInfo.CurrentCulture);
    }
    public override long AsInt64() {
      return Int64.Parse(data, CultureInfo.CurrentCulture);
    }
    public override float AsSingle() {
      // Number parsing follows the current culture, so "1,5" reads as 1.5 under a culture that
      // uses a comma for decimals and fails or differs elsewhere.
      return Single.Parse(data, CultureInfo.CurrentCulture);
    }
    public override double AsDouble() {
      return Double.Parse(data, CultureInfo.CurrentCulture);
    }
    public override DateTime AsDate() {
      // AsDate, AsTime and AsTimestamp parse the text the same way and return the full DateTime;
      // none of them drops the date or the time part.
      return DateTime.Parse(data, CultureInfo.CurrentCulture);
    }
    public override DateTime AsTime() {
      return DateTime.Parse(data, CultureInfo.CurrentCulture);
    }
    public override DateTime AsTimestamp() {
      return DateTime.Parse(data, CultureInfo.CurrentCulture);
    }
    public override Guid AsGuid() {
      // Text that is not in a form the Guid constructor accepts throws FormatException.
      return new Guid(data);
    }
    public override decimal AsDecimal() {
      return Decimal.Parse(data, CultureInfo.CurrentCulture);
    }
  }
  public class RsqlLongColumn:RsqlColumn {
    private long data;
    public RsqlLongColumn(long data) {
      this.data = data;
    }
    public override string AsString() { 
      return data.ToString(CultureInfo.CurrentCulture);
    }
    public override char AsChar() { 
      return (char)data;
    }
    public override byte [] AsBytes() {
      // BitConverter gives eight bytes in the machine's byte order.
      return BitConverter.GetBytes(data);
    }
    public override bool AsBoolean() { 
      // Any nonzero value counts as true, so both -1 and 5 give true.
      return (data == 0) ? false : true; 
    }
    public override sbyte AsSByte() { 
      // In the default unchecked context a narrowing cast keeps only the low-order bits, for
      // example 300 becomes 44 as an sbyte.
      return (sbyte)data;
    }
    public override short AsInt16() { 
      return (short)data;
    }
    public override int AsInt32() { 
      return (int)data;
    }
    public override long AsInt64() { 
      return data;
    }
    public override float AsSingle() { 
      return (float)data;
    }
    public override double AsDouble() { 
      return (double)data;
    }
    public override decimal AsDecimal() { 
      // Every long fits in a decimal, so this conversion is exact.
      return (decimal)data;
    }
  }

  // RsqlDescriptor base class
  public abstract class RsqlDescriptor {
    private short myColumnNumber;
    private SqlType myColumnType;
    private short myScale;
    private bool myNullable;
    private short myWidth;
    private short myPrec;
    private string myName;
    private string myTableName;
    private string myDatabaseName;
    private RsqlStatement myStatement;
    /// <summary>
    /// The column number is cut to a short. Both names start as null, and null is what makes
    /// TableName and DatabaseName fetch them on first read.
    /// </summary>
    protected RsqlDescriptor(RsqlStatement statement, int columnNumber) { 
      this.myStatement = statement;
      this.myColumnNumber = (short)columnNumber;
      this.myDatabaseName = null;
      this.myTableName = null;
    }

    /// <summary>
    /// Implementations fill the public properties through their protected setters.
    /// </summary>
    protected abstract void RsqlGetColDescr();
    protected void Populate() {
      this.RsqlGetColDescr();
    }

    protected abstract void RsqlGetTableName();

    public short ColumnNumber { get { return myColumnNumber; } }
    public SqlType ColumnType {
      get { return myColumnType; }
      protected set { myColumnType = value; }
    }
    public short Width {
      get { return myWidth;} 
      protected set { myWidth = value; }
    }
    public short Scale {
      get { return myScale; }
      protected set { myScale = value; }
    }
    public short Precision {
      get { return myPrec; }
      protected set { myPrec = value; }
    }
    public bool Nullable {
       get { return myNullable; }
       protected set { myNullable = value; }
    }
    public string ColumnName {
      get { return myName; }
      protected set { myName = value; }
    }
    public string TableName {
      get { 
        // One RsqlGetTableName call sets both names, so reading TableName also fills DatabaseName
        // and a later DatabaseName read does not fetch again.
        if (myTableName == null) {
          RsqlGetTableName();
        }
        return myTableName; 
      }
      protected set { myTableName = value; }
    }
    public string DatabaseName {
      get {
        if (myDatabaseName == null) {
          RsqlGetTableName();
        }
        return myDatabaseName; 
      }
      protected set { myDatabaseName = value; }
    }
    protected RsqlStatement Statement { 
      get { return myStatement; } 
    }
  } // end class RsqlDescriptor

  public sealed class RsqlLocalDescriptor : RsqlDescriptor { 
    /// <summary>
    /// Metadata is read once, here, so a native failure surfaces as an RdmException thrown by the
    /// constructor.
    /// </summary>
    public RsqlLocalDescriptor(RsqlLocalStatement statement, int column) : base(statement, column) {
      this.Populate();
    }
    protected override void RsqlGetColDescr() {
      UInt16 nameLen;
      SqlType columnType;
      Int16 width, precision, scale, nullable;
      StringBuilder name;
      RsqlErrorCode status;
      // The lock on Statement.Rsql serializes native calls made through the same object.
      lock (this.Statement.Rsql) {
        // This first call passes no name buffer and a size of zero, so it only reports the name
        // length in nameLen.
        status = NativeMethods.rsqlGetColDescr((IntPtr)(long)this.Statement.Handle, 
            ColumnNumber, IntPtr.Zero, 0, out nameLen, 
            IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
      }
      if (status != RsqlErrorCode.errSUCCESS) {
        throw new RdmException(status, "rsqlGetColDescr");
      }
      // Capacity is nameLen + 1, which leaves room for a terminating character after the name, and
      // that whole size is passed, as in RsqlGetTableName.
      name = new StringBuilder(nameLen + 1);
      lock (this.Statement.Rsql) {
        // This second call fills the name and the type, width, precision, scale and nullable
        // outputs; the length output is not requested this time.
        status = NativeMethods.rsqlGetColDescr((IntPtr)(long)this.Statement.Handle, ColumnNumber, 
            name, (ushort)(nameLen + 1), IntPtr.Zero, out columnType, out width, out precision, out scale, out nullable);
      }
      if (status != RsqlErrorCode.errSUCCESS) {
        throw new RdmException(status, "rsqlGetColDescr");
      }
      this.ColumnName = name.ToString();
      this.ColumnType = columnType;

      this.Width = width;
      this.Precision = precision;
      this.Scale = scale;
      // Any nonzero nullable flag from the native call means the column accepts nulls.
      this.Nullable = (nullable != 0) ? true : false;
    }
    protected override void RsqlGetTableName() {
      RsqlErrorCode status;
      UInt16 dbLen, tableLen;
      StringBuilder db, table;

      lock (this.Statement.Rsql) {
        // Like the column description, the names take two calls: this one only reports dbLen and
        // tableLen.
        status = NativeMethods.rsqlGetTableName((IntPtr)(long)this.Statement.Handle, 
            this.ColumnNumber,
            IntPtr.Zero, 0, out dbLen, IntPtr.Zero, 0, out tableLen);
      }
      if (status != RsqlErrorCode.errSUCCESS) {
        throw new RdmException(status, "rsqlGetColDescr");
      }

      // Each capacity, and the size passed with it, is one more than the reported length; for
      // example dbLen 5 gives a buffer and size of 6.
      db = new StringBuilder(dbLen + 1);
      table = new StringBuilder(tableLen + 1);
      
      lock (this.Statement.Rsql) {
        status = NativeMethods.rsqlGetTableName((IntPtr)(long)this.Statement.Handle, 
            this.ColumnNumber, 
            db, (ushort)(dbLen + 1), IntPtr.Zero, 
            table, (ushort)(tableLen + 1), IntPtr.Zero);
      }
      if (status != RsqlErrorCode.errSUCCESS) {
        throw new RdmException(status, "rsqlGetTableName");
      }

      // Both names become non-null strings here, even when empty, so the lazy getters stop calling
      // RsqlGetTableName.
      this.DatabaseName = db.ToString();
      this.TableName = table.ToString();
    }
  } // end class RsqlLocalDescriptor
}

namespace Garrovia.Rdm.Sql {
	using System;
	using System.Text;
  using System.Globalization;
	using Garrovia.Rdm.Util;

  // RsqlParameter classes and factories.
  public class RsqlParameter {
    private RsqlStatement myStatement;
    private string myParameterName;
    private AssignMethod myAssignMethod;

    /// <summary>
    /// Constructs a parameter object
    /// </summary>
    /// <param name="name">Parameter name.  To locally execute a statement, 
    /// all parameters must be named.  The names need not have bind parameter 
    /// prefix: ':'
    /// </param>
    public RsqlParameter(RsqlStatement stmt, string name) {
      // AssignMethod is left null here; each subclass constructor sets it to the statement method
      // that matches its value type.
      this.Statement = stmt;
      this.ParameterName = name;
    }

    /// <summary>
    /// Returns the statement the parameter belongs to
    /// </summary>
    public RsqlStatement Statement { 
      get { return myStatement; } 
      private set { myStatement = value; }
    }


    /// <summary>
    /// Parameter name.  Providing a <code>null</code> name is the same as an
    /// empty name.
    /// </summary>
    public string ParameterName {
      get { return myParameterName; }
      // A null name is stored as "", so ParameterName never returns null.
      set { myParameterName = (value == null ? "" : value); }
    }

    /// <summary>
    /// Returns the <code>AssignMethod</code> the Statement object uses to push 
    /// the parameter data into the RSQL/CE executor.
    /// </summary> 
    public AssignMethod AssignMethod {
      get { return myAssignMethod; }
      set { myAssignMethod = value; }
    }
    #region member functions

    /// <summary>
    /// Unlike RsqlColumn, AsDate and AsTime return Int32 values and AsTimestamp returns a
    /// TimestampVal, the forms produced by DateTimeConverter.
    /// </summary>
    public virtual bool Null { get { return false; } }

    public virtual String AsString() {
      throw new InvalidCastException();
    }

    public virtual byte [] AsBytes() {
      throw new InvalidCastException();
    }

    public virtual Boolean AsBoolean() {
      throw new InvalidCastException();
    }

    public virtual SByte AsSByte() {
      throw new InvalidCastException();
    }

    public virtual Int16 AsInt16() {
      throw new InvalidCastException();
    }

    public virtual Int32 AsInt32() {
      throw new InvalidCastException();
    }

    public virtual Int64 AsInt64() {
      throw new InvalidCastException();
    }

    public virtual Single AsSingle() {
      throw new InvalidCastException();
    }

    public virtual Double AsDouble() {
      throw new InvalidCastException();
    }

    public virtual Int32 AsDate() {
      throw new InvalidCastException();
    }

    public virtual Int32 AsTime() {
      throw new InvalidCastException();
    }

    public virtual TimestampVal AsTimestamp() {
      throw new InvalidCastException();
    }

    public virtual Guid AsGuid() {
      throw new InvalidCastException();
    }

    public virtual decimal AsDecimal() {
      throw new InvalidCastException();
    }

    /// <summary>
    /// Only parameters that override this can send data at execution time; the base throws
    /// InvalidOperationException.
    /// </summary>
    public virtual void SendDataAtExec(RsqlStatement stmt) {
      throw new InvalidOperationException();
    }

    #endregion member functions
  }
  public class RsqlFloatParameter : RsqlParameter {
    private float data;
    public RsqlFloatParameter(RsqlStatement stmt, string parameterName, float data) 
      : base(stmt, parameterName) {
      this.AssignMethod = new AssignMethod(stmt.AssignFloatParam);
      this.data = data;
    }
    public override string AsString() {
      return data.ToString(CultureInfo.CurrentCulture);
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
      return data;
    }
    public override double AsDouble() { 
      return (double)data;
    }
    public override decimal AsDecimal() { 
      // Converting a float to decimal throws OverflowException for NaN, infinity or values outside
      // the decimal range.
      return (decimal)data;
    }
  }
  public class RsqlBoolParameter : RsqlParameter {
    private bool data;
    public RsqlBoolParameter(RsqlStatement stmt, string parameterName, bool data) 
      : base(stmt, parameterName) {
      // A bool is bound through the 8-bit integer assign method, matching the 1 and 0 the numeric
      // conversions below return.
      this.AssignMethod = new AssignMethod(stmt.AssignInt8Param);
      this.data = data;
    }
    public override string AsString() {
      return data.ToString();
    }
    public override byte [] AsBytes() {
      // BitConverter gives one byte, 1 for true and 0 for false.
      return BitConverter.GetBytes(data);
    }
    public override bool AsBoolean() { 
      return data;
    }
    public override sbyte AsSByte() { 
      return (sbyte)(data ? 1 : 0);
    }
    public override short AsInt16() { 
      return (short)(data ? 1 : 0);
    }
    public override int AsInt32() { 
      return data ? 1 : 0;
    }
    public override long AsInt64() { 
      return data ? 1 : 0;
    }
    public override float AsSingle() { 
      return data ? 1.0F : 0;
    }
    public override double AsDouble() { 
      return data ? 1d : 0;
    }
    public override decimal AsDecimal() { 
      return data ? new decimal(1) : new decimal(0);
    }
  }
  public class RsqlAnsiStringParameter : RsqlParameter {
    private string data;
    public RsqlAnsiStringParameter(RsqlStatement stmt, string parameterName, string data) 
      : base(stmt, parameterName) { 
      this.AssignMethod = new AssignMethod(stmt.AssignStringParam);

      this.data = data;
    }
    public RsqlAnsiStringParameter(RsqlStatement stmt, string parameterName, string data, int max)
      : base(stmt, parameterName) { 
      this.AssignMethod = new AssignMethod(stmt.AssignStringParam);

      // A positive max shorter than the text truncates it, for example "hello" with max 3 becomes
      // "hel"; otherwise the whole string is kept.
      if (max > 0 && max < data.Length) {
        this.data = data.Substring(0, max);
      } else {
        this.data = data;
      }
    }
    public override string AsString() {
      return data;
    }
    public override byte [] AsBytes() {
      return BinaryConverter.ConvertFrom(data);
    }
    public override bool AsBoolean() {
      return Boolean.Parse(data);
    }
    public override sbyte AsSByte() {
      return SByte.Parse(data, CultureInfo.CurrentCulture);
    }
    public override short AsInt16() {
      return Int16.Parse(data, CultureInfo.CurrentCulture);
    }
    public override int AsInt32() {
      return Int32.Parse(data, CultureInfo.CurrentCulture);
    }
    public override long AsInt64() {
      return Int64.Parse(data, CultureInfo.CurrentCulture);
    }
    public override float AsSingle() {
      return Single.Parse(data, CultureInfo.CurrentCulture);
    }
    public override double AsDouble() {
      return Double.Parse(data, CultureInfo.CurrentCulture);
    }
    public override Int32 AsDate() {
      // The text is parsed as a DateTime under the current culture and then encoded as an Int32
      // date by DateTimeConverter.
      return DateTimeConverter.RDateFromDate(DateTime.Parse(data, CultureInfo.CurrentCulture));
    }
    public override Int32 AsTime() {
      return DateTimeConverter.RTimeFromTime(DateTime.Parse(data, CultureInfo.CurrentCulture));
    }
    public override TimestampVal AsTimestamp() {
      return DateTimeConverter.RTimestampFromTimestamp(DateTime.Parse(data, CultureInfo.CurrentCulture));
    }
    public override Guid AsGuid() {
      return new Guid(data);
    }
    public override decimal AsDecimal() {
      return Decimal.Parse(data, CultureInfo.CurrentCulture);
    }
  }
  public class RsqlTimestampParameter : RsqlParameter { 
    private TimestampVal ts;
    private DateTime timestamp;
    public RsqlTimestampParameter(RsqlStatement stmt, string parameterName, DateTime timestamp) 
      : base(stmt, parameterName) {
      this.AssignMethod = new AssignMethod(stmt.AssignTimestampParam);
      this.timestamp = timestamp;
      // The DateTime is kept for AsString, and its converted date and time pair is kept for every
      // other conversion.
      this.ts = DateTimeConverter.RTimestampFromTimestamp(timestamp);
    }
    public override string AsString() {
      return timestamp.ToString();
    }
    public override byte [] AsBytes() {
      // Eight bytes: the date's four bytes first, then the time's four, each in BitConverter byte
      // order.
      byte [] rval = new byte[2 * sizeof(Int32)];
      Buffer.BlockCopy(BitConverter.GetBytes(this.ts.Date), 0, rval, 0, sizeof(Int32));
      Buffer.BlockCopy(BitConverter.GetBytes(this.ts.Time), 0, rval, sizeof(Int32), sizeof(Int32));
      return rval;
    }
    public override Int32 AsDate() {
      return ts.Date;
    }
    public override Int32 AsTime() {
      return ts.Time;
    }
    public override TimestampVal AsTimestamp() {
      return new TimestampVal(this.ts);
    }
  }

  /// <summary>
  /// binary parameter that streams data from a stream.
  /// </summary>
  public class RsqlBlobParameter:RsqlParameter { 
    private long maxlen;
    /// <summary>
    /// Counts bytes taken from the stream over the parameter's whole life; it is never reset, so
    /// every conversion or send continues from the stream's current position.
    /// </summary>
    private long read;
    private System.IO.Stream stream;
    public RsqlBlobParameter(RsqlStatement stmt, string parameterName, System.IO.Stream stream) 
      : base(stmt, parameterName) {
      this.AssignMethod = new AssignMethod(stmt.AssignBlobParam);
      this.stream = stream;
      // A maxlen of -1 leaves the total bytes read from the stream unlimited.
      this.maxlen = -1;
    }
    public RsqlBlobParameter(RsqlStatement stmt, string parameterName, System.IO.Stream stream, long max)
      : base(stmt, parameterName) {
      this.AssignMethod = new AssignMethod(stmt.AssignBlobParam);
      this.stream = stream;
      // Only a positive max limits the total; zero or a negative value reads until the stream
      // ends.
      this.maxlen = max;
    }
    public override string AsString() {
      return BinaryConverter.ConvertToString(this.AsBytes());
    }
    public override byte [] AsBytes() {
      // getBytes applies the max given to the constructor itself.
      return this.getBytes(-1);
    }
    public override bool AsBoolean() { 
      // Each fixed-size conversion asks for that many bytes from the current stream position and
      // gets fewer if the stream or maxlen runs out first.
      return BinaryConverter.ConvertToBoolean(this.getBytes(1));
    }
    public override sbyte AsSByte() { 
      return BinaryConverter.ConvertToSByte(this.getBytes(1));
    }
    public override short AsInt16() { 
      return BinaryConverter.ConvertToInt16(this.getBytes(2));
    }
    public override int AsInt32() { 
      return BinaryConverter.ConvertToInt32(this.getBytes(4));
    }
    public override long AsInt64() { 
      return BinaryConverter.ConvertToInt64(this.getBytes(8));
    }
    public override float AsSingle() { 
      return BinaryConverter.ConvertToSingle(this.getBytes(4));
    }
    public override double AsDouble() { 
      return BinaryConverter.ConvertToDouble(this.getBytes(8));
    }
    public override int AsDate() { 
      return BinaryConverter.ConvertToInt32(this.getBytes(4));
    }
    public override int AsTime() { 
      return BinaryConverter.ConvertToInt32(this.getBytes(4));
    }
    public override TimestampVal AsTimestamp() { 
      return BinaryConverter.ConvertToTimestamp(this.getBytes(8));
    }
    public override Guid AsGuid() { 
      return new Guid(this.getBytes(16));
    }
    /// <summary>
    /// Sends the stream in chunks of at most 1024 bytes until getBytes returns nothing, which
    /// happens at stream end or once maxlen bytes have been read.
    /// </summary>
    public override void SendDataAtExec(RsqlStatement stmt) {
      while (true) {
        byte [] buf = this.getBytes(1024);
        if (buf.Length == 0) break;
        stmt.PutData(SqlType.tBLOB, buf);
      }
    }
    /// <summary>
    /// Reads in pieces of up to 100 bytes, shrinking each piece to what max and maxlen still allow.
    /// Example: maxlen 250 and read 200 give need 50, 50 bytes are read, then need becomes 0 and
    /// the method returns those 50 bytes.
    /// </summary>
    private byte [] getBytes(long max) {
      byte [] buf = new byte[100];
      System.IO.MemoryStream ms = new System.IO.MemoryStream();
      int len;
      int need = 100;
      long tot = 0;
      // With max -1, tot never equals max, so only the breaks below end the loop.
      while (tot != max) {
        if (max != -1 && max - tot < need) {
          need = (int)(max - tot);
        }
        if (maxlen > 0 && maxlen - this.read < need) {
          need = (int)(maxlen - this.read);
        }
        if (need == 0) break;
        len = stream.Read(buf, 0, need);
        // Stream.Read returns 0 only at end of stream, which ends the read even if max is not
        // reached.
        if (len == 0) break;
        ms.Write(buf, 0, len);
        this.read += len;
        tot += len;
      }
      return ms.ToArray();
    }
  }
}
