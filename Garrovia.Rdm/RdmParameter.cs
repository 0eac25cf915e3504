using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;

using Garrovia.Rdm.Sql;

namespace Garrovia.Rdm
{
  /// <summary>
  /// An input parameter of an RdmCommand. Until a type is set, through RdmType, DbType or the
  /// constructor, the type follows the value: an int gives Int32, a string String, a Stream Blob,
  /// and so on. A null or DBNull value binds as NULL whatever the type.
  /// </summary>
  public sealed class RdmParameter : DbParameter
  {
    private string myParameterName = "";
    private RdmType myRdmType = RdmType.String;
    private bool myTypeSet;
    private object myValue;
    private bool myIsNullable;
    private int mySize;
    private string mySourceColumn = "";
    private bool mySourceColumnNullMapping;
    private DataRowVersion mySourceVersion = DataRowVersion.Current;
    private RdmParameterCollection myCollection;
    /// <summary>
    /// The cached copy of a TextReader value, made on the first execution, so that every later
    /// execution sends the same text again. A new value drops it.
    /// </summary>
    private CachedTextReader myClobReader;

    public RdmParameter()
    {
    }

    public RdmParameter(string parameterName, RdmType type)
    {
      ParameterName = parameterName;
      RdmType = type;
    }

    public RdmParameter(string parameterName, object value)
    {
      ParameterName = parameterName;
      Value = value;
    }

    /// <summary>
    /// Setting the type fixes it; the value no longer changes it until ResetDbType.
    /// </summary>
    public RdmType RdmType {
      get { return myRdmType; }
      set {
        myRdmType = value;
        myTypeSet = true;
      }
    }

    /// <summary>
    /// The DbType nearest to RdmType. Setting it sets RdmType, for example Byte gives Int16 and
    /// DateTime gives Timestamp; a DbType with no RdmType throws ArgumentException.
    /// </summary>
    public override DbType DbType {
      get { return toDbType(myRdmType); }
      set { RdmType = toRdmType(value); }
    }

    public override void ResetDbType()
    {
      myTypeSet = false;
      myRdmType = inferType(myValue);
    }

    /// <summary>
    /// Only input parameters exist; any other direction throws ArgumentException.
    /// </summary>
    public override ParameterDirection Direction {
      get { return ParameterDirection.Input; }
      set {
        if (value != ParameterDirection.Input)
          throw new ArgumentException("Only input parameters are supported", "value");
      }
    }

    public override bool IsNullable {
      get { return myIsNullable; }
      set { myIsNullable = value; }
    }

    /// <summary>
    /// A null name is stored as "". A parameter with a name binds by name, one without by its
    /// position in the collection.
    /// </summary>
    public override string ParameterName {
      get { return myParameterName; }
      set { myParameterName = (value == null ? "" : value); }
    }

    /// <summary>
    /// A positive size truncates strings, byte arrays, streams and text readers to that many
    /// characters or bytes; 0 keeps the whole value.
    /// </summary>
    public override int Size {
      get { return mySize; }
      set { mySize = value; }
    }

    public override string SourceColumn {
      get { return mySourceColumn; }
      set { mySourceColumn = (value == null ? "" : value); }
    }

    public override bool SourceColumnNullMapping {
      get { return mySourceColumnNullMapping; }
      set { mySourceColumnNullMapping = value; }
    }

    /// <summary>
    /// The row version a data adapter reads the value from; Original for the key of a delete.
    /// </summary>
    public override DataRowVersion SourceVersion {
      get { return mySourceVersion; }
      set { mySourceVersion = value; }
    }

    /// <summary>
    /// While no type is set, a new value sets RdmType; a value of a type with no RdmType throws
    /// ArgumentException.
    /// </summary>
    public override object Value {
      get { return myValue; }
      set {
        if (!myTypeSet)
          myRdmType = inferType(value);
        myValue = value;
        myClobReader = null;
      }
    }

    internal RdmParameterCollection Collection {
      get { return myCollection; }
      set { myCollection = value; }
    }

    /// <summary>
    /// Builds the engine parameter for the statement of the owning command. It is built anew on
    /// every execution, because the statement is re-created after the connection closes. The value
    /// is converted to RdmType with the current culture.
    /// </summary>
    internal RsqlParameter Parameter {
      get {
        RsqlStatement stmt = null;
        if (myCollection != null && myCollection.Command != null)
          stmt = myCollection.Command.Statement;
        if (stmt == null)
          throw new InvalidOperationException("The parameter does not belong to an executing command");

        string name = ParameterName;
        object value = myValue;
        CultureInfo culture = CultureInfo.CurrentCulture;
        if (value == null || value is DBNull)
          return new RsqlNullParameter(stmt, name);

        switch (myRdmType)
        {
          case RdmType.Rowid:
          case RdmType.Int64:
            return new RsqlLongParameter(stmt, name, Convert.ToInt64(value, culture));
          case RdmType.Int32:
            // A 32-bit integer is bound as a 64-bit one; the conversion still checks its range.
            return new RsqlLongParameter(stmt, name, Convert.ToInt32(value, culture));
          case RdmType.AnsiString:
            return new RsqlAnsiStringParameter(stmt, name, toText(value), mySize);
          case RdmType.String:
            return new RsqlStringParameter(stmt, name, toText(value), mySize);
          case RdmType.Binary:
            return new RsqlBinaryParameter(stmt, name, (byte[])value, mySize);
          case RdmType.Boolean:
            return new RsqlBoolParameter(stmt, name, Convert.ToBoolean(value, culture));
          case RdmType.SByte:
            return new RsqlSByteParameter(stmt, name, Convert.ToSByte(value, culture));
          case RdmType.Int16:
            return new RsqlShortParameter(stmt, name, Convert.ToInt16(value, culture));
          case RdmType.Single:
            return new RsqlFloatParameter(stmt, name, Convert.ToSingle(value, culture));
          case RdmType.Double:
            return new RsqlDoubleParameter(stmt, name, Convert.ToDouble(value, culture));
          case RdmType.Decimal:
            return new RsqlDecimalParameter(stmt, name, Convert.ToDecimal(value, culture));
          case RdmType.Date:
            return new RsqlDateParameter(stmt, name, Convert.ToDateTime(value, culture));
          case RdmType.Time:
            // A TimeSpan is taken as the time of day.
            if (value is TimeSpan)
              return new RsqlTimeParameter(stmt, name, DateTime.MinValue + (TimeSpan)value);
            return new RsqlTimeParameter(stmt, name, Convert.ToDateTime(value, culture));
          case RdmType.Timestamp:
            return new RsqlTimestampParameter(stmt, name, Convert.ToDateTime(value, culture));
          case RdmType.Blob:
            return blobParameter(stmt, name, value);
          case RdmType.Clob:
            return clobParameter(stmt, name, value);
          case RdmType.Guid:
            return new RsqlGuidParameter(stmt, name, toGuid(value));
        }
        throw new InvalidOperationException("Invalid RdmType (" + myRdmType + ")");
      }
    }

    /// <summary>
    /// A byte array is read through a MemoryStream. A seekable stream is rewound, so that every
    /// execution sends the whole value.
    /// </summary>
    private RsqlParameter blobParameter(RsqlStatement stmt, string name, object value)
    {
      byte[] bytes = value as byte[];
      Stream stream = (bytes != null) ? new MemoryStream(bytes, false) : (Stream)value;
      if (stream.CanSeek)
        stream.Position = 0;
      if (mySize > 0)
        return new RsqlBlobParameter(stmt, name, stream, mySize);
      return new RsqlBlobParameter(stmt, name, stream);
    }

    /// <summary>
    /// A TextReader is read through a CachedTextReader set back to its start; any other value is
    /// read as its text.
    /// </summary>
    private RsqlParameter clobParameter(RsqlStatement stmt, string name, object value)
    {
      TextReader reader = value as TextReader;
      if (reader == null)
      {
        reader = new StringReader(toText(value));
      }
      else
      {
        if (myClobReader == null)
          myClobReader = new CachedTextReader(reader);
        myClobReader.Position = 0;
        reader = myClobReader;
      }
      if (mySize > 0)
        return new RsqlClobParameter(stmt, name, reader, mySize);
      return new RsqlClobParameter(stmt, name, reader);
    }

    private static string toText(object value)
    {
      char[] chars = value as char[];
      if (chars != null)
        return new string(chars);
      return Convert.ToString(value, CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Accepts a Guid, its 16 bytes or its text.
    /// </summary>
    private static Guid toGuid(object value)
    {
      if (value is Guid)
        return (Guid)value;
      byte[] bytes = value as byte[];
      if (bytes != null)
        return new Guid(bytes);
      return new Guid((string)value);
    }

    /// <summary>
    /// The RdmType a value binds as when no type is set. Null and DBNull give String. Unsigned
    /// integers take the next wider signed type, and ulong takes Decimal.
    /// </summary>
    private static RdmType inferType(object value)
    {
      if (value == null || value is DBNull)
        return RdmType.String;
      switch (Convert.GetTypeCode(value))
      {
        case TypeCode.String:
        case TypeCode.Char:
          return RdmType.String;
        case TypeCode.Boolean:
          return RdmType.Boolean;
        case TypeCode.SByte:
          return RdmType.SByte;
        case TypeCode.Byte:
        case TypeCode.Int16:
          return RdmType.Int16;
        case TypeCode.UInt16:
        case TypeCode.Int32:
          return RdmType.Int32;
        case TypeCode.UInt32:
        case TypeCode.Int64:
          return RdmType.Int64;
        case TypeCode.UInt64:
        case TypeCode.Decimal:
          return RdmType.Decimal;
        case TypeCode.Single:
          return RdmType.Single;
        case TypeCode.Double:
          return RdmType.Double;
        case TypeCode.DateTime:
          return RdmType.Timestamp;
      }
      if (value is byte[])
        return RdmType.Binary;
      if (value is char[])
        return RdmType.String;
      if (value is Stream)
        return RdmType.Blob;
      if (value is TextReader)
        return RdmType.Clob;
      if (value is TimeSpan)
        return RdmType.Time;
      if (value is Guid)
        return RdmType.Guid;
      throw new ArgumentException("No RdmType matches a value of type " + value.GetType().Name, "value");
    }

    private static DbType toDbType(RdmType type)
    {
      switch (type)
      {
        case RdmType.Rowid:
        case RdmType.Int64:
          return DbType.Int64;
        case RdmType.AnsiString:
          return DbType.AnsiString;
        case RdmType.String:
        case RdmType.Clob:
          return DbType.String;
        case RdmType.Binary:
        case RdmType.Blob:
          return DbType.Binary;
        case RdmType.Boolean:
          return DbType.Boolean;
        case RdmType.SByte:
          return DbType.SByte;
        case RdmType.Int16:
          return DbType.Int16;
        case RdmType.Int32:
          return DbType.Int32;
        case RdmType.Single:
          return DbType.Single;
        case RdmType.Double:
          return DbType.Double;
        case RdmType.Decimal:
          return DbType.Decimal;
        case RdmType.Date:
          return DbType.Date;
        case RdmType.Time:
          return DbType.Time;
        case RdmType.Timestamp:
          return DbType.DateTime;
        case RdmType.Guid:
          return DbType.Guid;
      }
      return DbType.Object;
    }

    private static RdmType toRdmType(DbType type)
    {
      switch (type)
      {
        case DbType.AnsiString:
        case DbType.AnsiStringFixedLength:
          return RdmType.AnsiString;
        case DbType.String:
        case DbType.StringFixedLength:
        case DbType.Xml:
          return RdmType.String;
        case DbType.Binary:
          return RdmType.Binary;
        case DbType.Boolean:
          return RdmType.Boolean;
        case DbType.SByte:
          return RdmType.SByte;
        case DbType.Byte:
        case DbType.Int16:
          return RdmType.Int16;
        case DbType.UInt16:
        case DbType.Int32:
          return RdmType.Int32;
        case DbType.UInt32:
        case DbType.Int64:
          return RdmType.Int64;
        case DbType.UInt64:
        case DbType.Currency:
        case DbType.VarNumeric:
        case DbType.Decimal:
          return RdmType.Decimal;
        case DbType.Single:
          return RdmType.Single;
        case DbType.Double:
          return RdmType.Double;
        case DbType.Date:
          return RdmType.Date;
        case DbType.Time:
          return RdmType.Time;
        case DbType.DateTime:
        case DbType.DateTime2:
          return RdmType.Timestamp;
        case DbType.Guid:
          return RdmType.Guid;
      }
      throw new ArgumentException("DbType " + type + " has no RdmType", "value");
    }
  }
}
