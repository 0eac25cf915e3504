/*
 * Runs SQL text or stored-procedure calls against an RdmConnection through one RsqlStatement that
 * it holds, and hands results to RdmDataReader. Each execution calls _validate first, which checks
 * the connection and creates the statement on demand. Next comes Prepare, but only when myPrepared
 * is false, then Execute with the parameters in order, and finally _updateData to record the
 * column count. The command keeps at most one open reader, held in Reader, and each new execution
 * closes the previous one. Assigning Connection registers the command with that connection. Close
 * and ConnectionClosed free the statement, and only Close also detaches the command.
 */
using System;
using System.Text;
using System.Data.Common;
using System.Data;
using System.Diagnostics.CodeAnalysis;

using Garrovia.Rdm;
using Garrovia.Rdm.Util;
using Garrovia.Rdm.Sql;

namespace Garrovia.Rdm {
	public sealed class RdmCommand : DbCommand, IDbCommand {
		/// <summary>
		/// Changed only through the Connection setter, which calls RemoveCommand on the old
		/// connection and AddCommand on the new one.
		/// </summary>
		private RdmConnection myConnection;
		/// <summary>
		/// The one reader open on this command; assigning the Reader property closes whatever
		/// reader was held before.
		/// </summary>
		private RdmDataReader myReader;
		private RdmParameterCollection myParameterCollection;
		private UpdateRowSource myUpdatedRowSource;
		/// <summary>
		/// Obtained from Connection.NewSQLStatement inside _validate and released by FreeSqlStmt;
		/// null while no statement is held.
		/// </summary>
		private RsqlStatement mySqlStmt;
		/// <summary>
		/// True only after PrepareStatement succeeds. Setting CommandText or changing CommandType
		/// clears it, and so does getting a fresh statement in _validate, so the next execution
		/// prepares again.
		/// </summary>
		private bool myPrepared;
		private int myColumnCount;
		private int myTimeout;
		private string myText = "";
		private CommandType myType = CommandType.Text;
		private bool myVisible = true;

		public RdmCommand() {
			init(null, null);
		}

		public RdmCommand(RdmConnection connection) {
			init(null, connection);
		}

		public RdmCommand(string text) {
			init(text, null);
		}

		public RdmCommand(string text, RdmConnection connection) {
			init(text, connection);
		}

		public override string CommandText {
			get { return myText; }
			set {
				myPrepared = false;
				// A null text is stored as an empty string, so myText is never null.
				myText = (value == null) ? "" : value;
			}
		}

		public override int CommandTimeout {
			get { return myTimeout; }
			set {
				// Only zero is accepted: a negative value raises ArgumentException and any
				// positive value raises NotSupportedException.
				if (value < 0)
					throw new ArgumentException("Invalid CommandTimeout value");
				if (value != 0)
					throw new NotSupportedException();
				myTimeout = value;
			}
		}

		public override CommandType CommandType {
			get { return myType; }
			set {
				if (value != myType) {
					// Text and StoredProcedure are accepted; StoredProcedure makes Prepare build a
					// call with placeholders instead of using the text as is.
					if (value == CommandType.TableDirect)
						throw new NotSupportedException("The specified command type is not supported");
					myPrepared = false;
					myType = value;
				}
			}
		}

		protected override DbConnection DbConnection {
			get { return Connection; }
			set {
				RdmConnection conn = value as RdmConnection;
				// A connection from another provider is rejected, while null passes through and
				// detaches the command.
				if (conn == null && value != null)
					throw new ArgumentException("Invalid connection type", "value");
				Connection = conn;
			}
		}

		public RdmConnection Connection {
			get { return myConnection; }
			set {
				// Assigning the current connection again does nothing, so the statement survives.
				if (myConnection != value) {
					if (myConnection != null) {
						// The statement was made by the old connection, so it is freed before the
						// command leaves; the next execution makes a new one on the new
						// connection.
						FreeSqlStmt();
						myConnection.RemoveCommand(this);
					}
					myConnection = value;
					if (myConnection != null) {
						myConnection.AddCommand(this);
					}
				}
			}
		}

		IDbConnection IDbCommand.Connection {
			get { return myConnection; }
			set {
				RdmConnection conn = value as RdmConnection;
				if (conn == null && value != null)
					throw new ArgumentException("Invalid connection type", "value");
				Connection = conn;
			}
		}

		protected override DbParameterCollection DbParameterCollection {
			get { return myParameterCollection; }
		}

		public RdmParameterCollection Parameters {
			get { return myParameterCollection; }
		}

		IDataParameterCollection IDbCommand.Parameters {
			get { return Parameters; }
		}

		protected override DbTransaction DbTransaction {
			get { return Transaction; }
			set {
				// This setter never stores a value: null, a foreign type and an RdmTransaction
				// each throw, with different exception types.
				if (value == null)
					throw new ArgumentNullException("value");
				RdmTransaction trans = value as RdmTransaction;
				if (trans == null)
					throw new ArgumentException("Invalid transaction type");
				throw new InvalidOperationException("transactions must be set at the connection level");
			}
		}

		internal bool IsSelectStatement {
			get { return mySqlStmt.IsSelectStatement; }
		}

		public RdmTransaction Transaction {
			// The command keeps no transaction of its own and returns the connection's current
			// one.
			get { return myConnection.Transaction; }
			set { throw new NotSupportedException(); }
		}

		IDbTransaction IDbCommand.Transaction {
			get { return Transaction; }
			set {
				RdmTransaction trans = value as RdmTransaction;
				if (trans == null && value != null)
					throw new ArgumentException("The specified IDbTransaction is not an instance of an RdmTransaction", "value");
				// After the type check this reaches the Transaction setter, which throws
				// NotSupportedException.
				Transaction = trans;
				}
			}

		public override bool DesignTimeVisible {
			get { return myVisible; }
			set { myVisible = value; }
		}

		public override UpdateRowSource UpdatedRowSource {
			get { return myUpdatedRowSource; }
			set { myUpdatedRowSource = value; }
		}
    
        internal RsqlStatement Statement {
			get { return mySqlStmt; }
		}

		/// <summary>
		/// Delete the SQL statement and its parameter bindings
		/// </summary>
		internal void FreeSqlStmt() {
			if (mySqlStmt != null) {
				mySqlStmt.Free();
				mySqlStmt = null;
			}
		}

		internal int ColumnCount
		{
			get { return myColumnCount; }
		}

		internal RdmDataReader Reader {
			get { return myReader; }
			set {
				// myReader is cleared before Close runs, so if closing the reader comes back to
				// this setter, it finds no reader to close a second time.
				if (myReader != null && value != myReader) {
					RdmDataReader reader = myReader;
					myReader = null;
					reader.Close();
				}
				myReader = value;
			}
		}

		public override void Cancel() {
		}

		protected override DbParameter CreateDbParameter() {
			return CreateParameter();
		}

		public RdmParameter CreateParameter() {
			return new RdmParameter();
		}

		IDbDataParameter IDbCommand.CreateParameter() {
			return CreateParameter();
		}

		protected override void Dispose(bool disposing) {
			// Closes the reader, frees the statement and leaves the connection, as Close does.
			if (disposing) {
				Close();
			}
		}

		private void executeWithParams() {
			// Values go in collection order, so they bind to the statement's placeholders by
			// position.
			RsqlParameter[] list = new RsqlParameter[Parameters.Count];
			for (int i = 0; i < Parameters.Count; i++)
				list[i] = Parameters[i].Parameter;
			mySqlStmt.Execute(list);
		}

		private void _execute(CommandBehavior behavior) {
			// _validate has to run first, because it ensures an open connection and a non-null
			// mySqlStmt for the Close, Prepare and Execute calls that follow.
			_validate();
			mySqlStmt.Close();
			// An unchanged, already prepared statement is reused; preparing happens only after the
			// text, the type or the statement changed.
			if (!myPrepared)
				Prepare();
			// For SchemaOnly the statement is only prepared, which is enough to describe the
			// columns without running it.
			if ((behavior & CommandBehavior.SchemaOnly) != CommandBehavior.SchemaOnly)
				executeWithParams();
			// The column count is refreshed after every run, including SchemaOnly, so
			// ExecuteNonQuery and a new reader see the current value.
			_updateData();
			// Closes any reader left from an earlier execution; ExecuteReader assigns the new one
			// right after this.
			Reader = null;
		}

		public override int ExecuteNonQuery() {
			_execute(CommandBehavior.Default);
			// A statement that produced columns reports -1 instead of a row count.
			if (myColumnCount != 0)
				return -1;
			return GetRowCount();
		}

		internal int GetRowCount() {
			UInt64 rc = mySqlStmt.RowCount;
			// The count is clamped to fit an int: for example, 5,000,000,000 affected rows come
			// back as 2,147,483,647.
			if (rc > (UInt64)Int32.MaxValue)
				rc = Int32.MaxValue;
			return (Int32)rc;
		}

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) {
			return ExecuteReader(behavior);
		}

		public RdmDataReader ExecuteReader() {
			return ExecuteReader(CommandBehavior.Default);
		}

		public RdmDataReader ExecuteReader(CommandBehavior behavior) {
			_execute(behavior);
			// Stored in Reader so that the next execution, Close or ConnectionClosed will close
			// it.
			Reader = new RdmDataReader(this, behavior);
			return Reader;
		}

		IDataReader IDbCommand.ExecuteReader() {
			return ExecuteReader();
		}

		IDataReader IDbCommand.ExecuteReader(CommandBehavior behavior) {
			return ExecuteReader(behavior);
		}

		public override object ExecuteScalar() {
			RdmDataReader r = ExecuteReader(CommandBehavior.Default);
			// With no rows the reader is closed as well, so no result set stays open.
			if (!r.Read())
			{
				r.Close();
				return null;
			}

			object result = r.GetValue(0);
			r.Close();

			return result;
		}

		private void PrepareStatement(string text) {
			mySqlStmt.Prepare(text);

			myPrepared = true;
		}

		public override void Prepare() {
			_validate();
			if (CommandType == CommandType.Text) {
				PrepareStatement(CommandText);
				return;
			}
			// For a stored procedure one placeholder is appended per parameter: "proc" with three
			// parameters becomes "proc(?,?,?)", and with none it stays "proc".
			StringBuilder sb = new StringBuilder(CommandText);
			if (Parameters.Count > 0) {
				sb.Append("(");
				for (int i = 0; i < Parameters.Count; i++) {
					if (i > 0)
						sb.Append(",");
					sb.Append("?");
				}
				sb.Append(")");
			}
			PrepareStatement(sb.ToString());
		}

		internal RsqlRow Fetch() {
			_validate();
			return mySqlStmt.Fetch();
		}

		internal void Close() {
			// The reader is closed before the statement is freed, since it fetches through this
			// command's statement.
			Reader = null;
			FreeSqlStmt();
			// The Connection setter removes this command from the connection.
			Connection = null;
		}

		/// <summary>
		/// Unlike Close, this keeps the command attached to its connection; a later execution gets
		/// a new statement through _validate.
		/// </summary>
		internal void ConnectionClosed() {
			Reader = null;
			FreeSqlStmt();
		}

		private void _validate() {
			if (Connection == null)
				throw new RdmException(RsqlErrorCode.errSYSTEM, "Command not associated with a connection");
			if (Connection.State == ConnectionState.Closed)
				throw new RdmException(RsqlErrorCode.errNOTOPEN);
			if (mySqlStmt == null) {
				mySqlStmt = Connection.NewSQLStatement();
				if (mySqlStmt == null) {
					throw new RdmException(RsqlErrorCode.errSYSTEM, "Could not get a new SQL Statment");
				}
				// A new statement has nothing prepared yet, so the flag is cleared even if the old
				// text was prepared.
				myPrepared = false;
			}
		}

		private void _updateData() {
			StmtType ST;
			ST = mySqlStmt.StatementType;
			// Only SELECT and EXECUTE take the statement's column count; every other kind gets 0,
			// which ExecuteNonQuery turns into a row count.
			if (ST == StmtType.sqlSELECT || ST == StmtType.sqlEXECUTE) {
				myColumnCount = mySqlStmt.ColumnCount;
			}
			else {
				myColumnCount = 0;
			}
		}

		internal RsqlDescriptor DescribeCol(int col)
		{
			_validate();
			return mySqlStmt.DescribeCol(col);
		}

		internal bool MoreResults() {
			_validate();
			return mySqlStmt.MoreResults();
		}
        
		private void init(string text, RdmConnection connection) {
			// A null text becomes "" here, and a null connection leaves the command unattached
			// until one is assigned.
			CommandText = text;
			Connection = connection;
			myParameterCollection = new RdmParameterCollection(this);
		}
	}
}
