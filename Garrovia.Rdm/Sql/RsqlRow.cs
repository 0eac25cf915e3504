/*
 * Base for one fetched result row: a subclass supplies RsqlFetch to load the columns, plus readers
 * for large-object chunks. Create calls RsqlFetch and turns its error code into the row's outcome.
 * Columns are kept in an array sized from the statement's column count when the row is built.
 */
using System;

namespace Garrovia.Rdm.Sql {
	public abstract class RsqlRow	{
		private RsqlStatement myStatement;

		private ushort myCurrentColumn;
		private RsqlColumn[] myColumns;

		/// <summary>
		/// Implementations fill the columns through the protected indexer setter and return the
		/// fetch's error code; Create interprets that code.
		/// </summary>
		protected abstract RsqlErrorCode RsqlFetch();
		internal abstract UInt32 RsqlGetColumnBlob(UInt16 column, UInt32 offset, byte[] data, UInt32 length);
		internal abstract UInt32 RsqlGetColumnClob(UInt16 column, UInt32 offset, Char[] data, UInt32 length);
		internal abstract uint RsqlGetColumnWClob(UInt16 column, uint offset, Char[] data, uint length);

		protected RsqlRow(RsqlStatement statement)
		{
			myStatement  = statement;

			// Checked after the field is assigned, but before ColumnCount is read from the
			// statement on the next line.
			if (statement == null)
			{
				throw new RdmException(RsqlErrorCode.errINVHANDLE);
			}

			myColumns     = new RsqlColumn[statement.ColumnCount];
			myCurrentColumn = 0;
		}

		protected RsqlStatement Statement
		{
			get
			{
				return myStatement;
			}
		}

		public void Create()
		{
			RsqlErrorCode errorCode;

			errorCode = RsqlFetch();

			// A truncated fetch counts as success, so the row is kept.
			if (errorCode == RsqlErrorCode.errTRUNCATE)
			{
				return;
			}

			if (errorCode == RsqlErrorCode.errNOMOREDATA)
			{
				// Reaching the end of the result is reported with a dedicated exception type, not
				// an RdmException.
				throw new RdmNoMoreDataException();
			}
			else if (errorCode != RsqlErrorCode.errSUCCESS)
			{
				throw new RdmException(errorCode, "rsqlFetch");
			}
		}

		public int ColumnCount {
			get {
				return myStatement.ColumnCount;
			}
		}

		protected UInt16 CurrentColumn
		{
			get
			{
				return myCurrentColumn;
			}

			set
			{
				myCurrentColumn = value;
			}
		}

		private int validateCol(int column) {
			// Bounds are checked against the statement's current ColumnCount rather than the array
			// length.
			if (column < 0 || column >= ColumnCount)
				throw new ArgumentOutOfRangeException("column");
			return column;
		}

		public RsqlColumn this[int column]
		{
			get
			{
				return myColumns[validateCol(column)];
			}

			protected set
			{
				myColumns[validateCol(column)] = value;
			}
		}
	}
}
