/*
 * Builds the columns of a fetched row by calling the native engine through NativeMethods on the
 * statement's handle. RsqlFetch advances the statement. On success or truncation it calls
 * createColumn for each column, which reads the column's SQL type and dispatches to a create
 * method that copies the value into a column object. Character and binary values are read in two
 * native calls, one for the length and one to fill a buffer. BLOB, CLOB and WCLOB columns keep a
 * reference to this row and read their data later through the RsqlGetColumn methods at the end of
 * the class. Each native call runs under a lock on Statement.Rsql, and each create method turns a
 * return code other than success into an RdmException.
 */
using System;
using System.Text;
using System.Data.Common;
using Garrovia.Rdm.Util;

namespace Garrovia.Rdm.Sql
{
	public sealed class RsqlLocalRow : RsqlRow
	{
    		private int maxFieldSize;

   		public RsqlLocalRow(RsqlLocalStatement statement, int maxFieldSize) : base(statement)
		{
			// Assigned before Create() is called, so the field is set by the time Create runs.
			this.maxFieldSize = maxFieldSize;
			Create();
		}

		///////////////
		/// <remarks>
		/// You <b>MUST</b> acquire and release the lock in all methods that call native methods where SQL statements are involved.  This is because in a wrapper SQL statement processing is done at the native level with concurrency control (connection level locks) and is only locked at the high level for the data provider.  Not acquiring the lock can result in a crash at the native level when multiple threads reference the same handle.
		/// </remarks>
		private RsqlColumn createStringColumn(ushort col, int maxFieldSize)
		{
			uint length;
			RsqlErrorCode rc;

			lock (Statement.Rsql)
			{
				// Native column numbers are 1-based, so the 0-based col is incremented; this first
				// call passes no buffer and only returns the length.
				rc = NativeMethods.rsqlGetColumnString(new IntPtr((long)Statement.Handle), (ushort)(col + 1), IntPtr.Zero, out length);
			}
			if (rc != RsqlErrorCode.errSUCCESS)
			{
				throw new RdmException(rc, "rsqlGetColumnString");
			}
			// one more for the null termination

			length++;

			StringBuilder data = new StringBuilder((int)length);

			lock (Statement.Rsql)
			{
				rc = NativeMethods.rsqlGetColumnString(new IntPtr((long)Statement.Handle), (ushort)(col + 1), data, ref length);
			}
			if (rc != RsqlErrorCode.errSUCCESS)
			{
				throw new RdmException(rc, "rsqlGetColumnString");
			}

			return new RsqlStringColumn(data.ToString(), maxFieldSize);
		}

		///////////////
		private RsqlColumn createWStringColumn(ushort col, int maxFieldSize)
		{
			uint length;
			RsqlErrorCode rc;

			lock (Statement.Rsql)
			{
				// Same two-step read as createStringColumn but with the wide-character native
				// call; both build an RsqlStringColumn.
				rc = NativeMethods.rsqlGetColumnWString(new IntPtr((long)Statement.Handle), (ushort)(col + 1), IntPtr.Zero, out length);
			}
			if (rc != RsqlErrorCode.errSUCCESS)
			{
				throw new RdmException(rc, "rsqlGetColumnWString");
			}
			// one more for the null termination

			length++;

			StringBuilder data = new StringBuilder((int)length);

			lock (Statement.Rsql)
			{
				rc = NativeMethods.rsqlGetColumnWString(new IntPtr((long)Statement.Handle), (ushort)(col + 1), data, ref length);
			}
			if (rc != RsqlErrorCode.errSUCCESS)
			{
				throw new RdmException(rc, "rsqlGetColumnWString");
			}
			return new RsqlStringColumn(data.ToString(), maxFieldSize);
		}

		///////////////
		private RsqlColumn createBinaryColumn(ushort col, int maxFieldSize)
		{
			uint length = 0;
			RsqlErrorCode rc;

			lock (Statement.Rsql)
			{
				// A null buffer with length 0 asks for the size; unlike the string readers, no
				// extra slot is added before the second call.
				rc = NativeMethods.rsqlGetColumnBinary(new IntPtr((long)Statement.Handle), (ushort)(col + 1), null, ref length);
			}
			if (rc != RsqlErrorCode.errSUCCESS)
			{
				throw new RdmException(rc, "rsqlGetColumnBinary");
			}

			byte[] data = new byte[length];

			lock (Statement.Rsql)
			{
				rc = NativeMethods.rsqlGetColumnBinary(new IntPtr((long)Statement.Handle), (ushort)(col + 1), data, ref length);
			}
			if (rc != RsqlErrorCode.errSUCCESS)
			{
				throw new RdmException(rc, "rsqlGetColumnBinary");
			}

			return new RsqlBinaryColumn(data, maxFieldSize);
		}

		///////////////
		private RsqlColumn createBoolColumn(ushort col)
		{
			sbyte data;
			RsqlErrorCode rc;

			lock (Statement.Rsql)
			{
				rc = NativeMethods.rsqlGetColumnInt8(new IntPtr((long)Statement.Handle), (ushort)(col + 1), out data);
			}
			if (rc != RsqlErrorCode.errSUCCESS)
			{
				throw new RdmException(rc, "rsqlGetColumnInt8");
			}

			// Read as an 8-bit integer; any nonzero value becomes true.
			return new RsqlBoolColumn((data == 0) ? false : true);
		}

		///////////////
		private RsqlColumn createSByteColumn(ushort col)
		{
			sbyte data;
			RsqlErrorCode rc;

			lock (Statement.Rsql)
			{
				rc = NativeMethods.rsqlGetColumnInt8(new IntPtr((long)Statement.Handle), (ushort)(col + 1), out data);
			}
			if (rc != RsqlErrorCode.errSUCCESS)
			{
				throw new RdmException(rc, "rsqlGetColumnInt8");
			}

			return new RsqlSByteColumn(data);
		}

		///////////////
		private RsqlColumn createShortColumn(ushort col)
		{
			short data;
			RsqlErrorCode rc;

			lock (Statement.Rsql)
			{
				rc = NativeMethods.rsqlGetColumnInt16(new IntPtr((long)Statement.Handle), (ushort)(col + 1), out data);
			}
			if (rc != RsqlErrorCode.errSUCCESS)
			{
				throw new RdmException(rc, "rsqlGetColumnInt16");
			}

			return new RsqlShortColumn(data);
		}

		///////////////
		private RsqlColumn createIntColumn(ushort col)
		{
			int data;
			RsqlErrorCode rc;

			lock (Statement.Rsql) {
				rc = NativeMethods.rsqlGetColumnInt32(new IntPtr((long)Statement.Handle), (ushort)(col + 1), out data);
			}
			if (rc != RsqlErrorCode.errSUCCESS)
			{
				throw new RdmException(rc, "rsqlGetColumnInt32");
			}

			return new RsqlIntColumn(data);
		}

		///////////////
		private RsqlColumn createLongColumn(ushort col)
		{
			long data;
			RsqlErrorCode rc;

			lock (Statement.Rsql)
			{
				rc = NativeMethods.rsqlGetColumnInt64(new IntPtr((long)Statement.Handle), (ushort)(col + 1), out data);
			}
			if (rc != RsqlErrorCode.errSUCCESS)
			{
				throw new RdmException(rc, "rsqlGetColumnInt64");
			}

			return new RsqlLongColumn(data);
		}

		///////////////
		private RsqlColumn createRealColumn(ushort col)
		{
			float data;
			RsqlErrorCode rc;

			lock (Statement.Rsql) {
				// tREAL is read at single precision, while tFLOAT and tDOUBLE both use the double
				// native call.
				rc = NativeMethods.rsqlGetColumnFloat(new IntPtr((long)Statement.Handle), (ushort)(col + 1), out data);
			}
			if (rc != RsqlErrorCode.errSUCCESS)
			{
				throw new RdmException(rc, "rsqlGetColumnFloat");
			}

			return new RsqlRealColumn(data);
		}

		///////////////
		private RsqlColumn createFloatColumn(ushort col)
		{
			double data;
			RsqlErrorCode rc;

			lock (Statement.Rsql)
			{
				rc = NativeMethods.rsqlGetColumnDouble(new IntPtr((long)Statement.Handle), (ushort)(col + 1), out data);
			}
			if (rc != RsqlErrorCode.errSUCCESS)
			{
				throw new RdmException(rc, "rsqlGetColumnDouble");
			}

			return new RsqlFloatColumn(data);
		}

		///////////////
		private RsqlColumn createDoubleColumn(ushort col)
		{
			double data;
			RsqlErrorCode rc;

			lock (Statement.Rsql)
			{
				rc = NativeMethods.rsqlGetColumnDouble(new IntPtr((long)Statement.Handle), (ushort)(col + 1), out data);
			}
			if (rc != RsqlErrorCode.errSUCCESS)
			{
				throw new RdmException(rc, "rsqlGetColumnDouble");
			}

			// Reads the same native value as createFloatColumn; only the wrapping column class
			// differs.
			return new RsqlDoubleColumn(data);
		}

		///////////////
		private RsqlColumn createDateColumn(ushort col)
		{
			uint data;
			RsqlErrorCode rc;

			lock (Statement.Rsql)
			{
				rc = NativeMethods.rsqlGetColumnDate(new IntPtr((long)Statement.Handle), (ushort)(col + 1), out data);
			}
			if (rc != RsqlErrorCode.errSUCCESS)
			{
				throw new RdmException(rc, "rsqlGetColumnDate");
			}

			// The unsigned value is cast to int in the default unchecked context, so a value above
			// Int32.MaxValue would become negative.
			return new RsqlDateColumn((int)data);
		}

		///////////////
		private RsqlColumn createTimeColumn(ushort col)
		{
			uint data;
			RsqlErrorCode rc;

			lock (Statement.Rsql)
			{
				rc = NativeMethods.rsqlGetColumnTime(new IntPtr((long)Statement.Handle), (ushort)(col + 1), out data);
			}
			if (rc != RsqlErrorCode.errSUCCESS)
			{
				throw new RdmException(rc, "rsqlGetColumnTime");
			}

			return new RsqlTimeColumn((int)data);
		}

		///////////////
		private RsqlColumn createTimestampColumn(ushort col)
		{
			TimestampVal data = new TimestampVal();
			RsqlErrorCode rc;

			lock (Statement.Rsql)
			{
				rc = NativeMethods.rsqlGetColumnTimestamp(new IntPtr((long)Statement.Handle), (ushort)(col + 1), out data);
			}
			if (rc != RsqlErrorCode.errSUCCESS)
			{
				throw new RdmException(rc, "rsqlGetColumnTimestamp");
			}

			return new RsqlTimestampColumn(data);
		}

		///////////////
		private RsqlColumn createGuidColumn(ushort col)
		{
			// guids are serialized in big-endian format--which is a problem for us
			byte[] tData = new byte[16];
			RsqlErrorCode rc;

			lock (Statement.Rsql)
			{
				rc = NativeMethods.rsqlGetColumnGuid(new IntPtr((long)Statement.Handle), (ushort)(col + 1), tData);
			}
			if (rc != RsqlErrorCode.errSUCCESS)
			{
				throw new RdmException(rc, "rsqlGetColumnGuid");
			}

			// fix up the big endian to little endian
			byte temp = tData[0];
			// Guid's byte-array constructor reads its first 4-byte field and next two 2-byte
			// fields little-endian, so bytes 0-3, 4-5 and 6-7 are reversed and bytes 8-15 stay as
			// read; stored bytes 00 11 22 33 become 33 22 11 00.
			tData[0] = tData[3];
			tData[3] = temp;

			temp = tData[1];
			tData[1] = tData[2];
			tData[2] = temp;

			temp = tData[4];
			tData[4] = tData[5];
			tData[5] = temp;

			temp = tData[6];
			tData[6] = tData[7];
			tData[7] = temp;

			return new RsqlGuidColumn(new Guid(tData));
		}

		///////////////
		private RsqlColumn createDecimalColumn(ushort col)
		{
			// The native call fills this 37-byte buffer, which DecimalConverter.BcdToDecimal turns
			// into a decimal.
			byte[] data = new byte[37];
			RsqlErrorCode rc;

			lock (Statement.Rsql)
			{
				rc = NativeMethods.rsqlGetColumnDecimal(new IntPtr((long)Statement.Handle), (ushort)(col + 1), data);
			}
			if (rc != RsqlErrorCode.errSUCCESS)
			{
				throw new RdmException(rc, "rsqlGetColumnDecimal");
			}

			return new RsqlDecimalColumn(DecimalConverter.BcdToDecimal(data));
		}

		///////////////
		private RsqlColumn createColumn(ushort col, int maxFieldSize)
		{
			SqlType type;
			RsqlErrorCode rc;

			lock (Statement.Rsql)
			{
				// The type is read first because it decides which native getter the switch below
				// calls.
				rc = NativeMethods.rsqlGetColumnType(new IntPtr((long)Statement.Handle), (ushort)(col + 1), out type);
			}
			if (rc != RsqlErrorCode.errSUCCESS)
			{
				throw new RdmException(rc, "rsqlGetColumnType");
			}

			switch (type)
			{
				case SqlType.tNULL:
				{
					return new RsqlNullColumn();
				}
				case SqlType.tCHAR:
				case SqlType.tVARCHAR:
				{
					return createStringColumn(col, maxFieldSize);
				}
				case SqlType.tWCHAR:
				case SqlType.tWVARCHAR:
				{
					return createWStringColumn(col, maxFieldSize);
				}
				case SqlType.tBINARY:
				case SqlType.tVARBINARY:
				{
					return createBinaryColumn(col, maxFieldSize);
				}
				case SqlType.tBOOL:
				{
					return createBoolColumn(col);
				}
				case SqlType.tTINYINT:
				{
					return createSByteColumn(col);
				}
				case SqlType.tSMALLINT:
				{
					return createShortColumn(col);
				}
				case SqlType.tINTEGER:
				{
					return createIntColumn(col);
				}
				case SqlType.tBIGINT:
				// Row identifiers are read as 64-bit integers, the same as tBIGINT.
				case SqlType.tROWID:
				{
					return createLongColumn(col);
				}
				case SqlType.tREAL:
				{
					return createRealColumn(col);
				}
				case SqlType.tFLOAT:
				{
					return createFloatColumn(col);
				}
				case SqlType.tDOUBLE:
				{
					return createDoubleColumn(col);
				}
				case SqlType.tDATE:
				{
					return createDateColumn(col);
				}
				case SqlType.tTIME:
				{
					return createTimeColumn(col);
				}
				case SqlType.tTIMESTAMP:
				{
					return createTimestampColumn(col);
				}
				case SqlType.tGUID:
				{
					return createGuidColumn(col);
				}
				case SqlType.tDECIMAL:
				{
					return createDecimalColumn(col);
				}
				case SqlType.tBLOB:
				{
					// Large object columns get this row and the already 1-based column number,
					// because they read their data later; RsqlClobColumn, for example, calls
					// RsqlGetColumnClob in pieces.
					return new RsqlBlobColumn(this, (ushort)(col + 1), maxFieldSize);
				}
				case SqlType.tCLOB:
				{
					return new RsqlClobColumn(this, (ushort)(col + 1), maxFieldSize);
				}
				case SqlType.tWCLOB:
				{
					return new RsqlWClobColumn(this, (ushort)(col + 1), maxFieldSize);
				}
				default:
				{
					// A type not listed gives null, and RsqlFetch stores that null as the column.
					return null;
				}
			}
		}

		///////////////
		protected override RsqlErrorCode RsqlFetch()
		{
			ushort nCols;
			RsqlErrorCode rc;

			lock (Statement.Rsql)
			{
				// The column count is only used on errSUCCESS or errTRUNCATE. errNOMOREDATA ends the
				// rows without an exception, and the caller gets the code back to see which case
				// happened.
				rc = NativeMethods.rsqlFetch(new IntPtr((long)Statement.Handle), IntPtr.Zero, out nCols);
			}
			if (rc == RsqlErrorCode.errSUCCESS || rc == RsqlErrorCode.errTRUNCATE)
			{
				// Columns 0 to nCols - 1 are rebuilt and stored through this row's indexer; the
				// lock is taken separately for each native call, not held across the loop.
				for (ushort col = 0; col < nCols; col++)
				{
					this[col] = createColumn(col, maxFieldSize);
				}
			}
			else if (rc != RsqlErrorCode.errNOMOREDATA)
			{
				throw new RdmException(rc, "rsqlFetch");
			}
			return rc;
		}

		///////////////
		internal override UInt32 RsqlGetColumnBlob(UInt16 column, UInt32 offset, byte[] data, UInt32 length)
		{
			RsqlErrorCode rc;

			lock (Statement.Rsql)
			{
				// column already comes 1-based from the large object column, so no 1 is added;
				// length goes in as the buffer size and comes back as the count the engine
				// reports, which is returned.
				rc = NativeMethods.rsqlGetColumnBlob(new IntPtr((long)Statement.Handle), column, offset, data, ref length);
			}
			// errNOMOREDATA is accepted, so reading at or past the end returns the reported length
			// instead of throwing.
			if (rc != RsqlErrorCode.errSUCCESS && rc != RsqlErrorCode.errNOMOREDATA)
			{
				throw new RdmException(rc, "rsqlGetColumnBlob");
			}
			return length;
		}

		///////////////
		internal override UInt32 RsqlGetColumnClob(UInt16 column, UInt32 offset, char[] data, UInt32 length)
		{
			// engineLength starts as the buffer size and comes back from the engine. The count copied
			// is the smallest of the request, the engine's count and the characters in the
			// builder, so a mismatch cannot overrun data.
			UInt32 engineLength = length;
			StringBuilder buff = new StringBuilder((int)engineLength);
			RsqlErrorCode rc;

			lock (Statement.Rsql)
			{
				rc = NativeMethods.rsqlGetColumnClob(new IntPtr((long)Statement.Handle), column, offset, buff, ref engineLength);
			}
			if (rc != RsqlErrorCode.errSUCCESS && rc != RsqlErrorCode.errNOMOREDATA)
			{
				throw new RdmException(rc, "rsqlGetColumnClob");
			}

			char[] temp = buff.ToString().ToCharArray();
			// Example: RsqlClobColumn.GetChars asks for 1025; if the engine reports 300 and the
			// builder holds 300 characters, 300 are copied and returned.
			int copyLength = Math.Min(Math.Min((int)length, (int)engineLength), temp.Length);

			Array.Copy(temp, data, copyLength);

			return (UInt32)copyLength;
		}

		///////////////
		internal override UInt32 RsqlGetColumnWClob(UInt16 column, UInt32 offset, char[] data, UInt32 length)
		{
			// Same steps as RsqlGetColumnClob but through the wide-character native call.
			UInt32 engineLength = length;
			StringBuilder buff = new StringBuilder((int)engineLength);
			RsqlErrorCode rc;

			lock (Statement.Rsql)
			{
				rc = NativeMethods.rsqlGetColumnWClob(new IntPtr((long)Statement.Handle), column, offset, buff, ref engineLength);
			}
			if (rc != RsqlErrorCode.errSUCCESS && rc != RsqlErrorCode.errNOMOREDATA)
			{
				throw new RdmException(rc, "rsqlGetColumnWClob");
			}

			char[] temp = buff.ToString().ToCharArray();
			int copyLength = Math.Min(Math.Min((int)length, (int)engineLength), temp.Length);

			Array.Copy(temp, data, copyLength);

			return (UInt32)copyLength;
		}
	}
}
