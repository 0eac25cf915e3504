/*
 * Fetches the description of one result column over the statement's RPC connection. Each override
 * sends a function name, the statement handle and the column number, flushes, reads an error code
 * and then reads the reply fields in a fixed order. The connection is locked for the whole request
 * and reply so other users of it cannot interleave. An IOException becomes an RdmException with
 * errCOMERROR.
 */
using System;
using System.IO;
using Garrovia.Rdm.Util;

namespace Garrovia.Rdm.Sql
{
	public sealed class RsqlTCPDescriptor : RsqlDescriptor
	{
		public RsqlTCPDescriptor(RsqlTCPStatement statement, int column) : base(statement, column)
		{
			this.rpc = statement.Rpc;
			this.Populate();
		}

		protected override void RsqlGetColDescr()
		{
			RsqlErrorCode e;
			lock(this.rpc)
			{
				try
				{
					this.rpc.WriteFcnId("RSQL GetColDescr");
					this.rpc.WriteUInt64(this.Statement.Handle);
					this.rpc.WriteInt16(this.ColumnNumber);
					this.rpc.Flush();

					e = this.rpc.ReadErrorCode();
					if(e != RsqlErrorCode.errSUCCESS)
						throw new RdmException(e, "rsqlGetColDescr");

					this.ColumnName = this.rpc.ReadString();
					this.ColumnType = Rsql.ConvertToSqlType(this.rpc.ReadInt16());
					this.Width = this.rpc.ReadInt16();
					this.Precision = this.rpc.ReadInt16();
					this.Scale = this.rpc.ReadInt16();
					this.Nullable = this.rpc.ReadInt16() != 0;
				}
				catch(IOException exception)
				{
					throw new RdmException(RsqlErrorCode.errCOMERROR, exception);
				}
			}
		}

		protected override void RsqlGetTableName()
		{
			RsqlErrorCode e;
			lock(this.rpc)
			{
				try
				{
					this.rpc.WriteFcnId("RSQL GetTableName");
					this.rpc.WriteUInt64(this.Statement.Handle);
					this.rpc.WriteInt16(this.ColumnNumber);
					this.rpc.Flush();

					e = this.rpc.ReadErrorCode();
					if (e != RsqlErrorCode.errSUCCESS)
						throw new RdmException(e, "rsqlGetTableName");

					this.DatabaseName = this.rpc.ReadString();
					this.TableName = this.rpc.ReadString();
				}
				catch(IOException exception)
				{
					throw new RdmException(RsqlErrorCode.errCOMERROR, exception);
				}
			}
		}
	
		private RPC rpc;
	}
}
