namespace Garrovia.Rdm
{
    using System;
    using System.Data;
    using System.Data.Common;
    using System.Globalization;
    using Garrovia.Rdm.Sql;

    /// <summary>
    /// Provides a means of reading one or more forward-only streams of result sets obtained
    /// by executing a command at a data source.
    /// </summary>
    /// <remarks>
    /// To create a <see cref="RdmDataReader"/>, you must call <see cref="RdmCommand.ExecuteReader()"/>
    /// on a <see cref="RdmCommand"/>, rather than directly using a RdmDataReader constructor.
    /// </remarks>
    public sealed class RdmDataReader : DbDataReader, IDataRecord
    {
        private RdmCommand myCommand;
        private DataTable myMetaData;
        private RsqlRow myRow;

        private CommandBehavior myBehavior;
        private bool myFinished;
        private int myColumnCount;
        private bool myIsSelectStatement;
        private int myRecordsAffected;
        private int myRecordCount;
        private bool myFirst;

        /// <summary>
        /// Captures column count, row count and statement kind from the command once, at
        /// construction; NextResult later adds to the row count but never refreshes the column
        /// count, so ordinal checks keep using the first result set's width.
        /// </summary>
        internal RdmDataReader(RdmCommand command, CommandBehavior behavior)
        {
            this.myCommand = command;
            // myFirst lets a SingleRow reader fetch exactly one row; Read clears it on the first
            // call.
            this.myFirst = true;
            this.myFinished = false;
            this.myColumnCount = this.Command.ColumnCount;
            this.myBehavior = behavior;
            this.myRecordCount = this.Command.GetRowCount();
            this.myIsSelectStatement = this.Command.IsSelectStatement;
            this.myRecordsAffected = 0;
        }

        /// <summary>
        /// Returns an <see cref="RdmCommand"/> instance
        /// </summary>
        public RdmCommand Command
        {
            get { return this.myCommand; }
        }

        /// <summary>
        /// Gets a value indicating the depth of nesting for the current row. Always returns 0.
        /// </summary>
        public override int Depth
        {
            get { return 0; }
        }

        /// <summary>
        /// Gets the number of columns in the current row.
        /// </summary>
        public override int FieldCount
        {
            get { return this.VisibleFieldCount; }
        }

        /// <summary>
        /// Gets whether the data reader contains rows or not
        /// </summary>
        public override bool HasRows
        {
            get
            {
                this.ValidateOpen();
                // True until a Fetch returns null or NextResult finds nothing more, so a fresh
                // reader over an empty result still reports rows until the first Read.
                return !this.myFinished;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the <see cref="RdmDataReader"/> is closed.
        /// </summary>
        public override bool IsClosed
        {
            // Close nulls the command, which is the only closed/open signal every Validate method
            // relies on.
            get { return this.Command == null; }
        }

        /// <summary>
        /// Returns data in a specified column
        /// </summary>
        /// <param name="ordinal">Column position</param>
        /// <returns>Data object</returns>
        public override object this[int ordinal]
        {
            get
            {
                this.ValidateRow();
                this.ValidateColumn(ordinal);
                return this.GetObject(ordinal);
            }
        }

        /// <summary>
        /// Returns data in a specified column
        /// </summary>
        /// <param name="name">Column name</param>
        /// <returns>Data object</returns>
        public override object this[string name]
        {
            get
            {
                this.ValidateRow();
                return this.GetObject(this.ValidateColumn(name));
            }
        }

        /// <summary>
        /// Gets the number of rows changed, inserted, or deleted by execution of the SQL statement.
        /// </summary>
        public override int RecordsAffected
        {
            get { return this.myRecordsAffected; }
        }

        /// <summary>
        /// Gets the number of columns in the current row.
        /// </summary>
        public override int VisibleFieldCount
        {
            get { return this.myColumnCount; }
        }

        /// <summary>
        /// Closes the <see cref="RdmDataReader"/> instance.
        /// </summary>
        public override void Close()
        {
            // Close is idempotent: a second call, or Dispose after Close, finds the command null
            // and does nothing.
            if (null != this.Command)
            {
                // Detach from the command first so the command can hand out a new reader after
                // this one is gone.
                this.Command.Reader = null;
                if ((this.myBehavior & CommandBehavior.CloseConnection) == CommandBehavior.CloseConnection)
                {
                    // Only with CloseConnection does closing the reader close the connection;
                    // otherwise the connection stays open for the caller.
                    this.Command.Connection.Close();
                }
                this.myCommand = null;
    
                // RecordsAffected only becomes meaningful after Close: -1 for a SELECT, otherwise
                // the row counts summed across result sets, and 0 while the reader is still open.
                if (this.myIsSelectStatement)
                {
                    this.myRecordsAffected = -1;
                }
                else
                {
                    this.myRecordsAffected = this.myRecordCount;
                }
            }
        }

        /// <summary>Releases the unmanaged resources used by the Component and optionally releases the managed resources</summary>
        /// <param name="disposing">If true, managed resources should be disposed; otherwise only unmanaged resources should be released.</param>
        protected override void Dispose(bool disposing)
        {
            this.Close();
        }

        /// <summary>
        /// Gets the value of a column in its native format.
        /// </summary>
        /// <param name="ordinal">The column to be retrieved.</param>
        /// <returns>The value of the column.</returns>
        public override bool GetBoolean(int ordinal)
        {
            this.ValidateRow();
            this.ValidateColumn(ordinal);
            // A null column yields false rather than throwing; callers that must tell null from
            // false have to check IsDBNull first.
            if (this.myRow[ordinal].Null)
            {
                return false;
            }
            return this.myRow[ordinal].AsBoolean();
        }

        /// <summary>
        /// Gets the value of a column in its native format.
        /// </summary>
        /// <param name="ordinal">The column to be retrieved.</param>
        /// <returns>The value of the column.</returns>
        public override byte GetByte(int ordinal)
        {
            this.ValidateRow();
            this.ValidateColumn(ordinal);
            if (this.myRow[ordinal].Null)
            {
                return 0;
            }
            // The value is read as a signed byte and reinterpreted, so a stored -1 comes back as
            // 255.
            return (byte)this.myRow[ordinal].AsSByte();
        }

        /// <summary>
        /// Reads a stream of bytes from the specified <paramref name="ordinal"/>, starting at location <paramref name="dataOffset"/>, 
        /// into the buffer, starting at the location indicated by <paramref name="bufferOffset"/>.
        /// </summary>
        /// <param name="ordinal">The zero-based column ordinal.</param>
        /// <param name="dataOffset">The index within the row from which to begin the read operation.</param>
        /// <param name="buffer">The buffer into which to copy the data.</param>
        /// <param name="bufferOffset">The index with the buffer to which the data will be copied.</param>
        /// <param name="length">The maximum number of bytes to read.</param>
        /// <returns>The actual number of bytes read.</returns>
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            this.ValidateRow();
            this.ValidateColumn(ordinal);
            // A null column reports zero bytes read and leaves the buffer untouched.
            if (this.myRow[ordinal].Null)
            {
                return 0;
            }
            return this.myRow[ordinal].GetBytes(dataOffset, buffer, bufferOffset, length);
        }

        /// <summary>
        /// Gets the value of a column in its native format.
        /// </summary>
        /// <param name="ordinal">The column to be retrieved.</param>
        /// <returns>The value of the column.</returns>
        public override char GetChar(int ordinal)
        {
            this.ValidateRow();
            this.ValidateColumn(ordinal);
            if (this.myRow[ordinal].Null)
            {
                return '\x0000';
            }
            return this.myRow[ordinal].AsChar();
        }

        /// <summary>
        /// Reads a stream of characters from the specified <paramref name="ordinal"/>, starting at location <paramref name="dataOffset"/>, 
        /// into the buffer, starting at the location indicated by <paramref name="bufferOffset"/>.
        /// </summary>
        /// <param name="ordinal">The zero-based column ordinal.</param>
        /// <param name="dataOffset">The index within the row from which to begin the read operation.</param>
        /// <param name="buffer">The buffer into which to copy the data.</param>
        /// <param name="bufferOffset">The index with the buffer to which the data will be copied.</param>
        /// <param name="length">The maximum number of characters to read.</param>
        /// <returns>The actual number of characters read.</returns>
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            this.ValidateRow();
            this.ValidateColumn(ordinal);
            if (this.myRow[ordinal].Null)
            {
                return 0;
            }
            return this.myRow[ordinal].GetChars(dataOffset, buffer, bufferOffset, length);
        }

        #region Explicit IDataRecord Members

        IDataReader IDataRecord.GetData(int ordinal)
        {
            // The cast throws InvalidCastException for every column, a null one included, since
            // GetObject never returns an IDataReader.
            return (IDataReader)this[ordinal];
        }

        #endregion

        /// <summary>
        /// Gets the name of the data type of the specified column.
        /// </summary>
        /// <param name="ordinal">The zero-based column ordinal.</param>
        /// <returns>A string representing the name of the data type.</returns>
        public override string GetDataTypeName(int ordinal)
        {
            // Needs only column metadata, not a current row, so it works before the first Read.
            this.ValidateColumn(ordinal);
            switch (this.DataType(ordinal))
            {
            case SqlType.tNULL:
                return "null";
            case SqlType.tCHAR:
                return "char";
            case SqlType.tVARCHAR:
                return "varchar";
            case SqlType.tCLOB:
                return "clob";
            case SqlType.tWCHAR:
                return "wchar";
            case SqlType.tWVARCHAR:
                return "wvarchar";
            case SqlType.tWCLOB:
                return "wclob";
            case SqlType.tBINARY:
                return "binary";
            case SqlType.tVARBINARY:
                return "varbinary";
            case SqlType.tBLOB:
                return "blob";
            case SqlType.tBOOL:
                return "bool";
            case SqlType.tTINYINT:
                return "tinyint";
            case SqlType.tSMALLINT:
                return "smallint";
            case SqlType.tROWID:
                return "rowid";
            case SqlType.tINTEGER:
                return "integer";
            case SqlType.tBIGINT:
                return "bigint";
            case SqlType.tREAL:
                return "real";
            case SqlType.tFLOAT:
                return "float";
            case SqlType.tDOUBLE:
                return "double";
            case SqlType.tDATE:
                return "date";
            case SqlType.tTIME:
                return "time";
            case SqlType.tTIMESTAMP:
                return "timestamp";
            case SqlType.tGUID:
                return "guid";
            case SqlType.tDECIMAL:
                return "decimal";
            default:
                // Any provider type not listed here is rejected with the provider's own error
                // rather than a generic name.
                throw new RdmException(RsqlErrorCode.errSQLTYPE);
            }
        }

        /// <summary>
        /// Gets the value of a column in its native format.
        /// </summary>
        /// <param name="ordinal">The column to be retrieved.</param>
        /// <returns>The value of the column.</returns>
        public override DateTime GetDateTime(int ordinal)
        {
            this.ValidateRow();
            this.ValidateColumn(ordinal);
            if (this.myRow[ordinal].Null)
            {
                // Null maps to DateTime.MinValue, which is indistinguishable from a stored minimum
                // date without IsDBNull.
                return DateTime.MinValue;
            }
            switch (this.DataType(ordinal))
            {
            case SqlType.tDATE:
                return this.myRow[ordinal].AsDate();
            case SqlType.tTIME:
                return this.myRow[ordinal].AsTime();
            case SqlType.tTIMESTAMP:
                return this.myRow[ordinal].AsTimestamp();
            case SqlType.tCHAR:
            case SqlType.tVARCHAR:
            case SqlType.tWCHAR:
            case SqlType.tWVARCHAR:
                // Character columns are parsed with the current culture, so the same stored text
                // can parse differently, or fail, on machines with other regional settings.
                return DateTime.Parse(this.myRow[ordinal].AsString(), CultureInfo.CurrentCulture);
            default:
                // Numeric, binary and other non-date types cannot be read as DateTime.
                throw new InvalidCastException();
            }
        }

        /// <summary>
        /// Gets the value of a column in its native format.
        /// </summary>
        /// <param name="ordinal">The column to be retrieved.</param>
        /// <returns>The value of the column.</returns>
        public override decimal GetDecimal(int ordinal)
        {
            this.ValidateRow();
            this.ValidateColumn(ordinal);
            if (this.myRow[ordinal].Null)
            {
                return 0;
            }
            return this.myRow[ordinal].AsDecimal();
        }

        /// <summary>
        /// Gets the value of a column in its native format.
        /// </summary>
        /// <param name="ordinal">The column to be retrieved.</param>
        /// <returns>The value of the column.</returns>
        public override double GetDouble(int ordinal)
        {
            this.ValidateRow();
            this.ValidateColumn(ordinal);
            if (this.myRow[ordinal].Null)
            {
                return 0;
            }
            return this.myRow[ordinal].AsDouble();
        }

        /// <summary>
        /// Returns an <see cref="System.Collections.IEnumerator"/> that can be used to iterate through the rows in the data reader.
        /// </summary>
        /// <returns>An <see cref="System.Collections.IEnumerator"/> that can be used to iterate through the rows in the data reader.</returns>
        public override System.Collections.IEnumerator GetEnumerator()
        {
            this.ValidateOpen();
            // The enumerator closes the connection at the end only when the reader was opened with
            // CloseConnection.
            return new DbEnumerator((IDataReader)this, (this.myBehavior & CommandBehavior.CloseConnection) == CommandBehavior.CloseConnection);
        }

        /// <summary>
        /// Gets the <see cref="System.Type"/> information corresponding to the type of <see cref="System.Object"/> that would be returned from <see cref="GetValue"/>.
        /// </summary>
        /// <param name="ordinal">The zero-based column ordinal.</param>
        /// <returns>The <see cref="System.Type"/> information corresponding to the type of <see cref="System.Object"/> that would be returned from <see cref="GetValue"/>.</returns>
        public override Type GetFieldType(int ordinal)
        {
            this.ValidateColumn(ordinal);
            // Schema metadata is built lazily on first use and cached until NextResult clears it.
            if (null == this.myMetaData)
            {
                this.myMetaData = this.GenerateMetaData();
            }
            // Returns the schema's DataType entry, the type GetValue returns for a non-null value.
            return (Type)this.myMetaData.Rows[ordinal]["DataType"];
        }

        /// <summary>
        /// Gets the value of a column in its native format.
        /// </summary>
        /// <param name="ordinal">The column to be retrieved.</param>
        /// <returns>The value of the column.</returns>
        public override float GetFloat(int ordinal)
        {
            this.ValidateRow();
            this.ValidateColumn(ordinal);
            if (this.myRow[ordinal].Null)
            {
                return 0;
            }
            return this.myRow[ordinal].AsSingle();
        }

        /// <summary>
        /// Gets the value of a column in its native format.
        /// </summary>
        /// <param name="ordinal">The column to be retrieved.</param>
        /// <returns>The value of the column.</returns>
        public override Guid GetGuid(int ordinal)
        {
            this.ValidateRow();
            this.ValidateColumn(ordinal);
            if (this.myRow[ordinal].Null)
            {
                return Guid.Empty;
            }
            return this.myRow[ordinal].AsGuid();
        }

        /// <summary>
        /// Gets the value of a column in its native format.
        /// </summary>
        /// <param name="ordinal">The column to be retrieved.</param>
        /// <returns>The value of the column.</returns>
        public override short GetInt16(int ordinal)
        {
            this.ValidateRow();
            this.ValidateColumn(ordinal);
            if (this.myRow[ordinal].Null)
            {
                return 0;
            }
            return this.myRow[ordinal].AsInt16();
        }

        /// <summary>
        /// Gets the value of a column in its native format.
        /// </summary>
        /// <param name="ordinal">The column to be retrieved.</param>
        /// <returns>The value of the column.</returns>
        public override int GetInt32(int ordinal)
        {
            this.ValidateRow();
            this.ValidateColumn(ordinal);
            if (this.myRow[ordinal].Null)
            {
                return 0;
            }
            return this.myRow[ordinal].AsInt32();
        }

        /// <summary>
        /// Gets the value of a column in its native format.
        /// </summary>
        /// <param name="ordinal">The column to be retrieved.</param>
        /// <returns>The value of the column.</returns>
        public override long GetInt64(int ordinal)
        {
            this.ValidateRow();
            this.ValidateColumn(ordinal);
            if (this.myRow[ordinal].Null)
            {
                return 0;
            }
            return this.myRow[ordinal].AsInt64();
        }

        /// <summary>
        /// Gets the column name by ordinal position
        /// </summary>
        /// <param name="ordinal">Column position</param>
        /// <returns>Column name</returns>
        public override string GetName(int ordinal)
        {
            this.ValidateColumn(ordinal);
            if (null == this.myMetaData)
            {
                this.myMetaData = this.GenerateMetaData();
            }
            return (string)this.myMetaData.Rows[ordinal]["ColumnName"];
        }

        /// <summary>
        /// Gets the column ordinal by name
        /// </summary>
        /// <param name="name">Column name</param>
        /// <returns>Column ordinal position</returns>
        public override int GetOrdinal(string name)
        {
            return this.ValidateColumn(name);
        }

        /// <summary>
        /// Returns a <see cref="DataTable"/> that describes the column metadata of the <see cref="RdmDataReader"/>.
        /// </summary>
        /// <returns>A <see cref="DataTable"/> that describes the column metadata.</returns>
        public override DataTable GetSchemaTable()
        {
            this.ValidateOpen();
            if (null == this.myMetaData)
            {
                this.myMetaData = this.GenerateMetaData();
            }
            return this.myMetaData;
        }

        /// <summary>
        /// Gets the value of a column in its native format.
        /// </summary>
        /// <param name="ordinal">The column to be retrieved.</param>
        /// <returns>The value of the column.</returns>
        public override string GetString(int ordinal)
        {
            this.ValidateRow();
            this.ValidateColumn(ordinal);
            if (this.myRow[ordinal].Null)
            {
                // Null comes back as a null reference, unlike the other typed getters, which
                // return a default value.
                return null;
            }
            return this.myRow[ordinal].AsString();
        }

        /// <summary>
        /// Return data object from a column in its native type
        /// </summary>
        /// <param name="ordinal">Column position</param>
        /// <returns>Data object</returns>
        public override object GetValue(int ordinal)
        {
            this.ValidateRow();
            this.ValidateColumn(ordinal);
            return this.GetObject(ordinal);
        }

        /// <summary>
        /// Gets all the attribute columns in the current row.
        /// </summary>
        /// <param name="values">The array into which the column values are copied.</param>
        /// <returns>The number of values copied into the array.</returns>
        public override int GetValues(object[] values)
        {
            this.ValidateRow();
            int index = 0;
            // Copies min(column count, values.Length) entries; e.g. three columns into a two-slot
            // array copies two and returns 2.
            for (; index < this.myColumnCount; index++)
            {
                if (index == values.Length)
                {
                    break;
                }
                // Columns are not re-validated here because the loop bound already keeps index
                // below the column count.
                values[index] = this.GetObject(index);
            }
            return index;
        }

        /// <summary>
        /// Gets a value that indicates whether the field contains nonexistent or missing values.
        /// </summary>
        /// <param name="ordinal">The zero-based column ordinal.</param>
        /// <returns>True if the specified field is set to null; otherwise , false.</returns>
        public override bool IsDBNull(int ordinal)
        {
            this.ValidateRow();
            this.ValidateColumn(ordinal);
            return this.myRow[ordinal].Null;
        }

        /// <summary>
        /// Advances the <see cref="RdmDataReader"/> to the next result set.
        /// </summary>
        /// <returns>True if there is another result set; otherwise false</returns>
        public override bool NextResult()
        {
            this.ValidateOpen();
            
            // SingleResult and SingleRow both stop after the first result set and mark the reader
            // finished, so later Read calls return false.
            if ((this.myBehavior & CommandBehavior.SingleResult) == CommandBehavior.SingleResult)
            {
                this.myFinished = true;
                return false;
            }

            if ((this.myBehavior & CommandBehavior.SingleRow) == CommandBehavior.SingleRow)
            {
                this.myFinished = true;
                return false;
            }

            // When no further result set exists the reader is marked finished but stays open.
            if (!this.Command.MoreResults())
            {
                this.myFinished = true;
                return false;
            }

            // Reset state for the new result set; metadata is cleared so it is rebuilt from the
            // command's new column descriptions.
            this.myFinished = false;
            this.myMetaData = null;
            int rowCount = this.Command.GetRowCount();
            // -1 means the command has no count for this result set, so it is not added to the
            // total.
            if (-1 != rowCount)
            {
                this.myRecordCount += rowCount;
            }
            return true;
        }

        /// <summary>
        /// Advances the <see cref="RdmDataReader"/> to the next record.
        /// </summary>
        /// <returns>True if there are records left to read else false</returns>
        public override bool Read()
        {
            this.ValidateOpen();
            if (!this.myFinished)
            {
                // Under SingleRow only the first call fetches; later calls fall through and return
                // false without touching the command.
                if ((this.myBehavior & CommandBehavior.SingleRow) != CommandBehavior.SingleRow
                    || this.myFirst)
                {
                    this.myFirst = false;
                    this.myRow = this.Command.Fetch();
                    if (null == this.myRow)
                    {
                        // Once Fetch returns null the reader is finished, and myRow stays null, so
                        // column getters throw "No current row".
                        this.myFinished = true;
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private void ValidateOpen()
        {
            if (null == this.Command)
            {
                throw new InvalidOperationException("DataReader is not active");
            }
        }

        private void ValidateRow()
        {
            this.ValidateOpen();
            if (null == this.myRow)
            {
                throw new InvalidOperationException("No current row");
            }
        }

        private void ValidateColumn(int ordinal)
        {
            // Bounds come from the column count cached at construction.
            if ((ordinal < 0) || (ordinal >= this.myColumnCount))
            {
                throw new IndexOutOfRangeException("ordinal");
            }
        }

        private int ValidateColumn(string name)
        {
            if (null == this.myMetaData)
            {
                this.myMetaData = this.GenerateMetaData();
            }
      
            for (int i = 0; i < this.myColumnCount; i++)
            {
                // Name lookup compares against the first schema column (ColumnName) with ordinal,
                // case-sensitive equality and returns the first match, so duplicate names resolve
                // to the lowest ordinal.
                if (((string)this.myMetaData.Rows[i][this.myMetaData.Columns[0]]).Equals(name))
                {
                    return i;
                }
            }
            // An unknown name throws IndexOutOfRangeException carrying the name, as the indexer
            // contract expects.
            throw new IndexOutOfRangeException(name);
        }

        private object GetObject(int column)
        {
            // Null check comes first so a null value of any type never reaches a typed accessor.
            if (this.myRow[column].Null)
            {
                return DBNull.Value;
            }
            switch (this.DataType(column))
            {
            case SqlType.tNULL:
                return DBNull.Value;
            case SqlType.tCHAR:
            case SqlType.tVARCHAR:
            case SqlType.tWCHAR:
            case SqlType.tWVARCHAR:
            case SqlType.tCLOB:
            case SqlType.tWCLOB:
                return this.myRow[column].AsString();
            case SqlType.tBINARY:
            case SqlType.tVARBINARY:
            case SqlType.tBLOB:
                return this.myRow[column].AsBytes();
            case SqlType.tBOOL:
                return this.myRow[column].AsBoolean();
            case SqlType.tTINYINT:
                return this.myRow[column].AsSByte();
            case SqlType.tSMALLINT:
                return this.myRow[column].AsInt16();
            case SqlType.tINTEGER:
                return this.myRow[column].AsInt32();
            case SqlType.tBIGINT:
            case SqlType.tROWID:
                return this.myRow[column].AsInt64();
            case SqlType.tREAL:
                return this.myRow[column].AsSingle();
            case SqlType.tFLOAT:
            case SqlType.tDOUBLE:
                return this.myRow[column].AsDouble();
            case SqlType.tGUID:
                return this.myRow[column].AsGuid();
            case SqlType.tDECIMAL:
                return this.myRow[column].AsDecimal();
            case SqlType.tDATE:
                return this.myRow[column].AsDate();
            case SqlType.tTIME:
                return this.myRow[column].AsTime();
            case SqlType.tTIMESTAMP:
                return this.myRow[column].AsTimestamp();
            default:
                throw new ArgumentException("Invalid column type: " + this.DataType(column));
            }               
        }

        private SqlType DataType(int column)
        {
            this.ValidateColumn(column);
            if (null == this.myMetaData)
            {
                this.myMetaData = this.GenerateMetaData();
            }
            // The provider type stored in the schema row drives both GetObject and
            // GetDataTypeName, so both depend on GenerateMetaData storing the SqlType here.
            return (SqlType)this.myMetaData.Rows[column]["ProviderType"];
        }

        private static DataTable SetupMetaData()
        {
            Type boolType = Type.GetType("System.Boolean");
            Type intType = Type.GetType("System.Int32");
            Type stringType = Type.GetType("System.String");
            Type typeType = Type.GetType("System.Type");

            DataTable dataTable = new DataTable("SchemaTable");
            // Invariant locale keeps the schema table's sorting and comparisons independent of the
            // machine culture.
            dataTable.Locale = CultureInfo.InvariantCulture;
            dataTable.Columns.Add(SchemaTableColumn.ColumnName, stringType);
            dataTable.Columns.Add(SchemaTableColumn.ColumnOrdinal, intType);
            dataTable.Columns.Add(SchemaTableColumn.ColumnSize, intType);
            dataTable.Columns.Add(SchemaTableColumn.NumericPrecision, intType);
            dataTable.Columns.Add(SchemaTableColumn.NumericScale, intType);
            dataTable.Columns.Add(SchemaTableColumn.DataType, typeType);
            dataTable.Columns.Add(SchemaTableColumn.ProviderType, intType);
            dataTable.Columns.Add(SchemaTableColumn.IsLong, boolType);
            dataTable.Columns.Add(SchemaTableColumn.AllowDBNull, boolType);
            dataTable.Columns.Add(SchemaTableOptionalColumn.IsReadOnly, boolType);
            dataTable.Columns.Add(SchemaTableOptionalColumn.IsRowVersion, boolType);
            dataTable.Columns.Add(SchemaTableColumn.IsUnique, boolType);
            dataTable.Columns.Add(SchemaTableColumn.IsKey, boolType);
            dataTable.Columns.Add(SchemaTableOptionalColumn.IsAutoIncrement, boolType);
            dataTable.Columns.Add(SchemaTableColumn.BaseSchemaName, stringType);
            dataTable.Columns.Add(SchemaTableColumn.BaseTableName, stringType);
            dataTable.Columns.Add(SchemaTableColumn.BaseColumnName, stringType);

            return dataTable;
        }

        private DataTable GenerateMetaData()
        {
            DataTable dataTable = SetupMetaData();
            // Descriptors are 1-based, schema rows 0-based: schema row i describes column i + 1,
            // and ColumnOrdinal is stored 1-based as well.
            for (int i = 0; i < this.Command.ColumnCount; i++)
            {
                RsqlDescriptor descriptor = this.Command.DescribeCol(i + 1);

                DataRow row = dataTable.NewRow();
                row[SchemaTableColumn.ColumnName] = descriptor.ColumnName;
                row[SchemaTableColumn.ColumnOrdinal] = i + 1;
                // Defaults set before the switch; each type case overwrites only what applies,
                // e.g. only DECIMAL sets a scale.
                row[SchemaTableColumn.NumericPrecision] = 0;
                row[SchemaTableColumn.NumericScale] = 0;
                row[SchemaTableColumn.IsLong] = false;
                row[SchemaTableColumn.ProviderType] = descriptor.ColumnType;
                row[SchemaTableColumn.IsUnique] = false;

                switch (descriptor.ColumnType)
                {
                case SqlType.tCHAR:
                case SqlType.tVARCHAR:
                case SqlType.tWCHAR:
                case SqlType.tWVARCHAR:
                    row[SchemaTableColumn.ColumnSize] = descriptor.Precision;
                    row[SchemaTableColumn.DataType] = typeof(string);
                    break;
                case SqlType.tCLOB:
                case SqlType.tWCLOB:
                    row[SchemaTableColumn.ColumnSize] = descriptor.Precision;
                    row[SchemaTableColumn.DataType] = typeof(string);
                    row[SchemaTableColumn.IsLong] = true;
                    break;
                case SqlType.tBINARY:
                case SqlType.tVARBINARY:
                    row[SchemaTableColumn.ColumnSize] = descriptor.Precision;
                    row[SchemaTableColumn.DataType] = typeof(byte[]);
                    break;
                case SqlType.tBLOB:
                    row[SchemaTableColumn.ColumnSize] = descriptor.Precision;
                    row[SchemaTableColumn.DataType] = typeof(byte[]);
                    row[SchemaTableColumn.IsLong] = true;
                    break;
                case SqlType.tBOOL:
                    row[SchemaTableColumn.ColumnSize] = 1;
                    row[SchemaTableColumn.NumericPrecision] = descriptor.Precision;
                    row[SchemaTableColumn.DataType] = typeof(bool);
                    break;
                case SqlType.tTINYINT:
                    row[SchemaTableColumn.ColumnSize] = 1;
                    row[SchemaTableColumn.NumericPrecision] = descriptor.Precision;
                    row[SchemaTableColumn.DataType] = typeof(sbyte);
                    break;
                case SqlType.tSMALLINT:
                    row[SchemaTableColumn.ColumnSize] = 2;
                    row[SchemaTableColumn.NumericPrecision] = descriptor.Precision;
                    row[SchemaTableColumn.DataType] = typeof(Int16);
                    break;
                case SqlType.tINTEGER:
                    row[SchemaTableColumn.ColumnSize] = 4;
                    row[SchemaTableColumn.NumericPrecision] = descriptor.Precision;
                    row[SchemaTableColumn.DataType] = typeof(Int32);
                    break;
                case SqlType.tBIGINT:
                case SqlType.tROWID:
                    row[SchemaTableColumn.ColumnSize] = 8;
                    row[SchemaTableColumn.NumericPrecision] = descriptor.Precision;
                    row[SchemaTableColumn.DataType] = typeof(Int64);
                    // A rowid column is marked unique; BIGINT shares the same size and type but
                    // not that flag.
                    if (descriptor.ColumnType == SqlType.tROWID)
                    {
                        row[SchemaTableColumn.IsUnique] = true;
                    }
                    break;
                case SqlType.tREAL:
                    row[SchemaTableColumn.ColumnSize] = 4;
                    row[SchemaTableColumn.NumericPrecision] = descriptor.Precision;
                    row[SchemaTableColumn.DataType] = typeof(float);
                    break;
                case SqlType.tFLOAT:
                case SqlType.tDOUBLE:
                    row[SchemaTableColumn.ColumnSize] = 8;
                    row[SchemaTableColumn.NumericPrecision] = descriptor.Precision;
                    row[SchemaTableColumn.DataType] = typeof(double);
                    break;
                case SqlType.tDECIMAL:
                    row[SchemaTableColumn.ColumnSize] = 16;
                    row[SchemaTableColumn.NumericPrecision] = descriptor.Precision;
                    row[SchemaTableColumn.NumericScale] = descriptor.Scale;
                    row[SchemaTableColumn.DataType] = Type.GetType("System.Decimal");
                    break;
                case SqlType.tGUID:
                    row[SchemaTableColumn.ColumnSize] = 16;
                    row[SchemaTableColumn.DataType] = Type.GetType("System.Guid");
                    break;
                case SqlType.tDATE:
                case SqlType.tTIME:
                case SqlType.tTIMESTAMP:
                    row[SchemaTableColumn.ColumnSize] = 8;
                    row[SchemaTableColumn.NumericPrecision] = descriptor.Precision;
                    row[SchemaTableColumn.DataType] = typeof(DateTime);
                    break;
                case SqlType.tNULL:
                    row[SchemaTableColumn.ColumnSize] = 0;
                    row[SchemaTableColumn.DataType] = typeof(DBNull);
                    break;
                default:
                    // Unknown types fail the whole metadata build, so one unsupported column makes
                    // every schema-dependent call throw.
                    throw new RdmException(RsqlErrorCode.errSQLTYPE);
                }

                // Nullability and base names come straight from the descriptor; key, read-only,
                // row-version and auto-increment are always reported false.
                row[SchemaTableColumn.AllowDBNull] = descriptor.Nullable;
                row[SchemaTableColumn.IsKey] = false;
                row[SchemaTableColumn.BaseSchemaName] = descriptor.DatabaseName;
                row[SchemaTableColumn.BaseTableName] = descriptor.TableName;
                row[SchemaTableColumn.BaseColumnName] = descriptor.ColumnName;
                row[SchemaTableOptionalColumn.IsReadOnly] = false;
                row[SchemaTableOptionalColumn.IsRowVersion] = false;
                row[SchemaTableOptionalColumn.IsAutoIncrement] = false;

                dataTable.Rows.Add(row);
            }
            return dataTable;
        }
    }
}
