/*
 * Fetches a row from the server over the statement's RPC channel and builds typed column objects
 * from the reply. The constructor calls Create, which calls RsqlFetch. RsqlFetch sends the
 * statement handle, reads an error code, then reads a column count followed by a type tag and a
 * value for each column. BLOB, CLOB and WCLOB values do not arrive with the row. Their columns
 * keep this row and the column number, then pull chunks by offset and length through the
 * RsqlGetColumn methods. Every exchange locks the shared rpc object, so each request and its reply
 * stay together.
 */
using System;

using Garrovia.Rdm.Util;

namespace Garrovia.Rdm.Sql
{
    /// <summary>
    /// TCP/IP implementation of RsqlRow
    /// </summary>
    public sealed class RsqlTCPRow : RsqlRow {
        /// <summary>
        /// Passed to the string, binary and large-object columns.
        /// </summary>
        private int myMaxFieldSize;

        private RPC rpc;

        public RsqlTCPRow(RsqlTCPStatement statement, int maxFieldSize)
            : base(statement)
        {

            myMaxFieldSize = maxFieldSize;
            // Taken from the statement, so all rows and statements that share it also share the
            // lock used below.
            rpc 		= statement.Rpc;

            // Fetching happens in the constructor, so a finished object already holds its columns;
            // the end of data or a fetch error throws from here.
            Create();
        }

        private TimestampVal readTimestamp() {
            // The date is read before the time, because initializers run in the order they are
            // written and this order must match the stream.
            return new TimestampVal {
                Date = rpc.ReadInt32(),
                Time = rpc.ReadInt32(),
            };
        }

        private RsqlColumn createColumn(UInt16 column, int maxFieldSize)
        {
            // Every column starts with an Int16 type tag, which decides how many bytes and in what
            // format the value that follows is read.
            SqlType colType = Rsql.ConvertToSqlType(rpc.ReadInt16());

            switch (colType)
            {
                case SqlType.tNULL:
                    {
                        return new RsqlNullColumn();
                    }

                case SqlType.tCHAR:
                case SqlType.tVARCHAR:
                case SqlType.tWCHAR:
                case SqlType.tWVARCHAR:
                    {
                        return new RsqlStringColumn(rpc.ReadString(), maxFieldSize);
                    }

                case SqlType.tBINARY:
                case SqlType.tVARBINARY:
                    {
                        return new RsqlBinaryColumn(rpc.ReadBytes(), maxFieldSize);
                    }

                case SqlType.tBOOL:
                    // Sent as one signed byte; any non-zero value means true.
                    return new RsqlBoolColumn(rpc.ReadSByte() != 0);

                case SqlType.tTINYINT:
                    {
                        return new RsqlSByteColumn(rpc.ReadSByte());
                    }

                case SqlType.tSMALLINT:
                    {
                        return new RsqlShortColumn(rpc.ReadInt16());
                    }

                case SqlType.tINTEGER:
                    {
                        return new RsqlIntColumn(rpc.ReadInt32());
                    }

                case SqlType.tBIGINT:
                case SqlType.tROWID:
                    {
                        return new RsqlLongColumn(rpc.ReadInt64());
                    }

                case SqlType.tREAL:
                    {
                        return new RsqlRealColumn(rpc.ReadSingle());
                    }

                // FLOAT and DOUBLE both arrive as a double but produce different column types.
                case SqlType.tFLOAT:
                    {
                        return new RsqlFloatColumn(rpc.ReadDouble());
                    }

                case SqlType.tDOUBLE:
                    {
                        return new RsqlDoubleColumn(rpc.ReadDouble());
                    }

                case SqlType.tDATE:
                    {
                        return new RsqlDateColumn(rpc.ReadInt32());
                    }

                case SqlType.tTIME:
                    {
                        return new RsqlTimeColumn(rpc.ReadInt32());
                    }

                case SqlType.tTIMESTAMP:
                    {
                        return new RsqlTimestampColumn(this.readTimestamp());
                    }

                case SqlType.tGUID:
                    return new RsqlGuidColumn(rpc.ReadGuid());

                case SqlType.tDECIMAL:
                    return new RsqlDecimalColumn(rpc.ReadDecimal());

                case SqlType.tBLOB:
                    // The chunk requests use 1-based column numbers, so column 0 is requested as
                    // 1.
                    return new RsqlBlobColumn(this, (UInt16)(column + 1), maxFieldSize);

                case SqlType.tCLOB:
                    return new RsqlClobColumn(this, (UInt16)(column + 1), maxFieldSize);

                case SqlType.tWCLOB:
                    return new RsqlWClobColumn(this, (UInt16)(column + 1), maxFieldSize);

                default:
                    // An unrecognized type tag yields a null column with no value read.
                    return null;
            }
        }

        protected override RsqlErrorCode RsqlFetch()
        {
            RsqlErrorCode errorCode;
            UInt16        columnCount;
            UInt16        column;

            try
            {
                // Holding the lock from write to last read keeps other threads from interleaving
                // their requests on the same channel.
                lock (rpc)
                {
                    rpc.WriteFcnId("RSQL Fetch");
                    rpc.WriteUInt64(Statement.Handle);

                    rpc.Flush();

                    errorCode   = rpc.ReadErrorCode();

                    // Column data follows only on success or truncation; any other code has no
                    // payload and goes back to Create.
                    if (errorCode == RsqlErrorCode.errSUCCESS || errorCode == RsqlErrorCode.errTRUNCATE)
                    {
                        columnCount = rpc.ReadUInt16();

                        //Get column
                        for (column = 0; column < columnCount; column++)
                        {
                            // Goes through the indexer, which checks the index against the
                            // statement's column count.
                            this[column] = createColumn(column, myMaxFieldSize);
                        }
                    }
                }

                return errorCode;
            }
            catch (System.IO.IOException e)
            {
                // Channel I/O failures are reported as communication errors, with the original
                // exception kept as the inner exception.
                throw new RdmException(RsqlErrorCode.errCOMERROR, e);
            }
        }

        internal override UInt32 RsqlGetColumnBlob(UInt16 column, UInt32 offset, byte[] data, UInt32 length) 
        {
            UInt32 ret;

            // no buffer: request no data
            if (data == null)
            {
                // With no buffer the request asks for zero bytes, and no byte payload is read
                // back.
                length = 0;
            }

            try
            {
                byte[] temp = null;
                lock(rpc)
                {
                    rpc.WriteFcnId("RSQL GetColumnBlob");
                    rpc.WriteUInt64(Statement.Handle);
                    rpc.WriteUInt16(column);
                    rpc.WriteUInt32(offset);
                    rpc.WriteUInt32(length);

                    rpc.Flush();

                    RsqlErrorCode errorCode = rpc.ReadErrorCode();

                    if (errorCode == RsqlErrorCode.errNOMOREDATA)
                    {
                        // No more data returns 0 without reading further.
                        return 0;
                    }
                    else if (errorCode != RsqlErrorCode.errSUCCESS)
                    {
                        throw new RdmException(errorCode, "rsqlGetColumnBlob");
                    }
                    // The returned count is the UInt32 the server sends after the error code.
                    ret = rpc.ReadUInt32();
                    // Bytes follow only when a non-zero length was requested, so the read has to
                    // match the request.
                    if (length > 0)
                    {
                        temp = rpc.ReadBytes();
                    }
                }
                if (temp != null && temp.Length > 0)
                {
                    // Copying happens outside the lock, once the reply is fully read.
                    Array.Copy(temp, data, temp.Length);
                }
                return ret;
            }
            catch (System.IO.IOException e)
            {
                throw new RdmException(RsqlErrorCode.errCOMERROR, e);
            }
        }

        internal override UInt32 RsqlGetColumnClob(UInt16 column, UInt32 offset, Char[] data, UInt32 length) 
        {
            UInt32 ret;
            Char[] localStr;
            int strLen;

            /* no buffer: request no data */
            if (data == null) length = 0;

            try 
            {
                localStr = null;
                lock(rpc)
                {
                    rpc.WriteFcnId("RSQL GetColumnClob");
                    rpc.WriteUInt64(Statement.Handle);
                    rpc.WriteUInt16(column);
                    rpc.WriteUInt32(offset);
                    rpc.WriteUInt32(length);

                    rpc.Flush();

                    RsqlErrorCode errorCode = rpc.ReadErrorCode();

                    if (errorCode == RsqlErrorCode.errNOMOREDATA)
                    {
                        return 0;
                    }
                    else if (errorCode != RsqlErrorCode.errSUCCESS)
                    {
                        throw new RdmException(errorCode, "rsqlGetColumnClob");
                    }
                    ret = rpc.ReadUInt32();
                    if (length > 0)
                    {
                        localStr = rpc.ReadChars();
                    }
                }

                if (localStr != null && localStr.Length > 0)
                {
                    strLen = localStr.Length;
                    // A trailing NUL character is dropped: a reply of "abcd" plus NUL puts 4
                    // characters into data.
                    if (localStr[strLen-1] == 0) strLen--;
                    Array.Copy(localStr, data, strLen);
                }

                return ret;
            }
            catch (System.IO.IOException e)
            {
                throw new RdmException(RsqlErrorCode.errCOMERROR, e);
            }
        }


        internal override UInt32 RsqlGetColumnWClob(UInt16 column, UInt32 offset, Char[] data, UInt32 length) {
            UInt32 ret;
            Char[] localStr;
            int strLen;

            /* no buffer: request no data */
            if (data == null) length = 0;

            try 
            {
                localStr = null;
                lock(rpc)
                {
                    rpc.WriteFcnId("RSQL GetColumnWClob");
                    rpc.WriteUInt64(Statement.Handle);
                    rpc.WriteUInt16(column);
                    rpc.WriteUInt32(offset);
                    rpc.WriteUInt32(length);

                    rpc.Flush();

                    RsqlErrorCode errorCode = rpc.ReadErrorCode();

                    if (errorCode == RsqlErrorCode.errNOMOREDATA)
                    {
                        return 0;
                    }
                    else if (errorCode != RsqlErrorCode.errSUCCESS)
                    {
                        throw new RdmException(errorCode, "rsqlGetColumnWClob");
                    }
                    ret = rpc.ReadUInt32();
                    if (length > 0)
                    {
                        localStr = rpc.ReadChars();
                    }
                }

                if (localStr != null && localStr.Length > 0)
                {
                    strLen = localStr.Length;
                    // Same trailing-NUL trim as the CLOB path, applied to the wide-character
                    // reply.
                    if (localStr[strLen-1] == 0) strLen--;
                    Array.Copy(localStr, data, strLen);
                }

                return ret;
            }
            catch (System.IO.IOException e)
            {
                throw new RdmException(RsqlErrorCode.errCOMERROR, e);
            }
        }
    }
}
