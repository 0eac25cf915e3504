/*
 * Represents an SQL NULL parameter: it carries no value, binds through the statement's
 * AssignNullParam and always reports Null as true.
 */
namespace Garrovia.Rdm.Sql
{
  public class RsqlNullParameter : RsqlParameter
  {
    public RsqlNullParameter(RsqlStatement stmt, string parameterName)
        : base(stmt, parameterName)
    {
      this.AssignMethod = new AssignMethod(stmt.AssignNullParam);
    }

    public override bool Null
    {
      get
      {
        return true;
      }
    }
  }
}
