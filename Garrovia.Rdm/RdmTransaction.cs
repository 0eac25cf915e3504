/*
 * Wraps a transaction on an RdmConnection. The constructor begins the transaction on the
 * connection, and Commit or Rollback ends it there. Either call then marks this object disposed,
 * so a second Commit or Rollback throws. Snapshot is the only isolation level passed through, as a
 * true flag on Begin, Commit and Rollback; every other level sends false.
 */
namespace Garrovia.Rdm
{
  using System;
  using System.Data;
  using System.Data.Common;

  public sealed class RdmTransaction : DbTransaction, IDbTransaction
  {
    private bool myDisposed;

    private RdmConnection myConnection;
    private IsolationLevel myIsolationLevel;

    internal RdmTransaction(RdmConnection conn, string name, IsolationLevel il)
    {
      // A null name becomes "Trans_" followed by this object's ToString text.
      if (name == null) name = "Trans_" + ToString();
      init(conn, name, il);
    }
	
    private void init(RdmConnection conn, string name, IsolationLevel il)
    {
      if (conn == null)
      {
        throw new InvalidOperationException("Invalid transaction");
      }

      myConnection = conn;
      myIsolationLevel = il;  
	  
      // IsolationLevel reads myIsolationLevel, so that field must be assigned on the line above
      // before Begin is called.
      myConnection.Begin(name, IsolationLevel == IsolationLevel.Snapshot ? true : false);
    }

    protected override DbConnection DbConnection
    {
      get
      {
        return myConnection;
      }
    }

    public new RdmConnection Connection
    {
      get
      {
        return myConnection;
      }
    }

    IDbConnection IDbTransaction.Connection
    {
      get
      {
        return Connection;
      }
    }

    public override IsolationLevel IsolationLevel
    {
      get
      {
        return myIsolationLevel; 
      }
    }

    public override void Commit()
    {
      if (myDisposed)
      {
        throw new InvalidOperationException("Invalid transaction");
      }

      myConnection.Commit(IsolationLevel == IsolationLevel.Snapshot ? true : false);
      // Marks this object disposed. It rolls back again only if the connection still reports this
      // object as its transaction.
      Dispose(true);
    }

    public override void Rollback()
    {
      if (myDisposed)
      {
        throw new InvalidOperationException("Invalid transaction");
      }

      myConnection.Rollback(IsolationLevel == IsolationLevel.Snapshot ? true : false);
      Dispose(true);
    }

    /// <summary>
    /// A transaction still active on its connection, neither committed nor rolled back, is rolled
    /// back here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      // Rolls back only while the connection still reports this object as its transaction.
      // myDisposed is set even when disposing is false.
      if (disposing && myConnection.Transaction == this)
      {
        myConnection.Rollback(IsolationLevel == IsolationLevel.Snapshot ? true : false);
      }
      myDisposed = true;
    }
  }
}
