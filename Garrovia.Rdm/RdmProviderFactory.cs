/*
 * ADO.NET provider factory that hands out new Rdm command, connection, connection-string builder,
 * data adapter and parameter objects, each made with its parameterless constructor. Command
 * builders, data source enumerators and code access permissions are not supported and throw
 * NotSupportedException, and CanCreateDataSourceEnumerator reports false to match.
 */
namespace Garrovia.Rdm
{
  using System;
  using System.Data.Common;
  using System.Security;
  using System.Security.Permissions;

  public class RdmProviderFactory : DbProviderFactory
  {
    /// <summary>
    /// Shared instance. The public constructor still allows separate factories, and they behave the
    /// same because the factory holds no state.
    /// </summary>
    public static readonly RdmProviderFactory Instance = new RdmProviderFactory();

    public RdmProviderFactory()
    {
    }

    public override bool CanCreateDataSourceEnumerator
    {
      get
      {
        return false;
      }
    }

    public override DbCommand CreateCommand()
    {
      return new RdmCommand();
    }

    public override DbCommandBuilder CreateCommandBuilder()
    {
      throw new NotSupportedException();
    }

    public override DbConnection CreateConnection()
    {
      return new RdmConnection();
    }

    public override DbConnectionStringBuilder CreateConnectionStringBuilder()
    {
      return new RdmConnectionStringBuilder();
    }

    public override DbDataAdapter CreateDataAdapter()
    {
      return new RdmDataAdapter();
    }

    public override DbDataSourceEnumerator CreateDataSourceEnumerator()
    {
      throw new NotSupportedException();
    }

    public override DbParameter CreateParameter()
    {
      return new RdmParameter();
    }

    public override CodeAccessPermission CreatePermission(PermissionState state)
    {
      throw new NotSupportedException();
    }
  }
}
