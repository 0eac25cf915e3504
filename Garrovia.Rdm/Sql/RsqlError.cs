namespace Garrovia.Rdm.Sql
{
  /// <summary>
  /// One entry of the error table: the SQLSTATE and the message text of an error code. Entries
  /// are shared by every caller that looks the code up, so they never change.
  /// </summary>
  public sealed class RsqlError
  {
    private readonly string mySqlState;
    private readonly string myErrMessage;

    /// <param name="errName">The symbolic name of the code, for example "errSYNTAX"; it only
    /// labels the table entry and is not kept.</param>
    /// <param name="sqlState">The five-character SQLSTATE.</param>
    /// <param name="errMessage">The message text.</param>
    public RsqlError(string errName, string sqlState, string errMessage)
    {
      mySqlState = sqlState;
      myErrMessage = errMessage;
    }

    public string SqlState {
      get { return mySqlState; }
    }

    public string ErrMessage {
      get { return myErrMessage; }
    }
  }
}
