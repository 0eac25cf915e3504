namespace Garrovia.Rdm.Util {
	/// <summary>
	/// Represents host information
	/// </summary>
	public class RdmHostInfo
	{
		/// <summary>
		/// Default Host IP address: localhost
		/// </summary>
		private string host;
		/// <summary>
		/// Default port: 21555
		/// </summary>
		private int port;

		/// <summary>
		/// Default constructor - says host is localhost and port 21555
		/// </summary>
		public RdmHostInfo() {
			host = "localhost";
			port = 21555;
		}

		/// <summary>
		/// Lets the user construct host info by specifying the host and port
		/// </summary>
		/// <param name="host"></param>
		/// <param name="port"></param>
		public RdmHostInfo(string host, int port) {
			this.host = host;
			this.port = port;
		}

		/// <summary>
		/// Accessor for the host member variable
		/// </summary>
		public string Host {
			get { return host; }
			set { host = value; }
		}

		/// <summary>
		/// Accessor for the Port member variable
		/// </summary>
		public int Port {
			get { return port; }
			set { port = value; }
		}
	}
}
