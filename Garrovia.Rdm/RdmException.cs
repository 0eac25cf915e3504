using System;
using System.Data.Common;
#if NETCF
using System.Data.SqlServerCe;
#else
#endif
using Garrovia.Rdm.Sql;
using System.Text;

namespace Garrovia.Rdm
{
	/// <summary>
	/// Robust error handling - error class
	/// </summary>
#if !NETCF
	[Serializable]
#endif
		public sealed class RdmException : DbException
	{
		/// <summary>
		/// SQL state
		/// </summary>
#if !NETCF
		[NonSerialized]
#endif
		private string myState;
		/// <summary>
		/// Procedure name
		/// </summary>
#if !NETCF
		[NonSerialized]
#endif
		private string myProcedure;
		/// <summary>
		/// Constructor - takes only the error code
		/// </summary>
		/// <param name="errCode">errorcode</param>
		internal RdmException(RsqlErrorCode errCode) : base(getMessage(errCode))
		{
			setState(errCode);
		}

		/// <summary>
		///  Constructor takes the error code and inner exception
		/// </summary>
		/// <param name="errCode">errorcode</param>
		/// <param name="innerException">inner exception</param>
		internal RdmException(RsqlErrorCode errCode, Exception innerException) : base(getMessage(errCode),innerException)
		{
			setState(errCode);
		}

		/// <summary>
		/// Constructor - takes name of the procedure and errcode
		/// </summary>
		/// <param name="errCode"> errorcode</param>
		/// <param name="procedure">procedure name</param>
		internal RdmException(RsqlErrorCode errCode, string procedure) : base(getMessage(errCode))
		{
			setState(errCode);
			myProcedure = procedure;
		}

		/// <summary>
		/// Gives procedure name
		/// </summary>
		public string Procedure
		{

			get
			{
				return myProcedure;
			}
		}

		/// <summary>
		/// Gives SQL State
		/// </summary>
		public string SqlState
		{

			get
			{
				return myState;
			}
		}


		/// <summary>
		/// Sets the SQL state for the error code
		/// </summary>
		/// <param name="errCode"> errorcode to be passed</param>
		private void setState(RsqlErrorCode errCode)
		{
			myState = RsqlErrors.GetError(errCode).SqlState;
		}

		/// <summary>
		/// gives error message
		/// </summary>
		/// <param name="errCode">errorcode to be passed</param>
		/// <returns>SQL error message</returns>
		private static string getMessage(RsqlErrorCode errCode)
		{
			return RsqlErrors.GetError(errCode).ErrMessage;
		}

		/// <summary>
		/// Convert the error parameters to string
		/// </summary>
		/// <returns>string representation of the error</returns> 
		/// <remarks>Used mainly for diagnostic purposes.</remarks>
		public override string ToString() {
			StringBuilder sb = new StringBuilder();
			sb.AppendLine();
			sb.Append("Garrovia Database Manager Error");
			if (myState != null) {
				sb.Append(" [SQLState: ");
				sb.Append(myState);
				sb.Append("]");
			}
			sb.Append(": ");
			sb.Append(this.Message);
			sb.AppendLine();
			sb.Append(this.StackTrace);
			return sb.ToString();
		}
	}
}
