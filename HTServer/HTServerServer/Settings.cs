/*
 * Holds the service configuration in static fields shared by the whole process.
 * LoadSettingsFromReg fills them from the service's Parameters key under the local machine
 * registry and must run before the getters are used; the log default and the output, error, input
 * and temporary directories come from the ApplicationData folder instead. The Get*Directory
 * methods create their directory when it is missing, and the Use* methods turn the integer flags
 * into booleans.
 */
#region

using System;
using System.IO;
using System.Net;
using Microsoft.Win32;
using System.Reflection;
using Logging;

#endregion

namespace HTServerServer
{
    public static class Settings
    {
        /// <summary>
        /// Shared logger; Server.Run attaches a file writer to it, and the other classes log
        /// through it.
        /// </summary>
        public static Logger logger = new Logger(); 

        public static int USE_TCP_LISTENER;
        public static IPAddress SERVER_IP;
        public static int SERVER_PORT;
        public static int SERVER_BUFFERSIZE;
        public static string CORDEL_PATH;
        public static int USE_FTP_UPLOAD;
        public static string FTP_UPLOAD_HOST;
        public static int FTP_UPLOAD_PORT;
        public static string FTP_UPLOAD_REMOTEDIR;
        public static string FTP_UPLOAD_FILENAME;
        public static string FTP_UPLOAD_USERNAME;
        public static string FTP_UPLOAD_PASSWORD;
        public static string FTP_DOWNLOAD_HOST;
        public static int FTP_DOWNLOAD_PORT;
        public static string FTP_DOWNLOAD_REMOTEDIR;
        public static int USE_FOLDER_WATCHER;
        public static string WATCHER_PATH;
        public static string WATCHER_FILTER;
        public static int USE_HTTP_WATCHER;
        public static string HTTP_WATCHER_URL;
        public static int HTTP_WATCHER_INTERVAL;
        public static int HENTEORDRE_NR;
        public static string LOG_PATH;
		public static string OUTPUT_DIRECTORY;
		public static string ERROR_DIRECTORY;
		public static string INPUT_DIRECTORY;
		public static string TMP_DIRECTORY;
		/// <summary>
		/// Directory of the entry assembly's file, computed once when the class is first used.
		/// </summary>
		public static string APPLICATION_ROOT = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

		/// <summary>
		/// When left null, the registry lookup uses the service name "htserver2".
		/// </summary>
		public static string SERVICE_NAME;
		
		public static void LoadSettingsFromReg()
        {
            var localService = SERVICE_NAME ?? "htserver2";
	        var serviceConfig = String.Format(@"SYSTEM\CurrentControlSet\services\{0}\Parameters", localService);

            // OpenSubKey returns null when the key does not exist, so the first GetValue then
            // throws NullReferenceException and none of the settings below is loaded.
            using (var serviceKey = Registry.LocalMachine.OpenSubKey(serviceConfig))
            {
				// The int casts expect DWORD values; a value stored as a string makes the cast
				// throw InvalidCastException. An absent UseTcpListener defaults to 1, which
				// enables the listener, while the other Use flags default to 0.
				USE_TCP_LISTENER = (int)serviceKey.GetValue("UseTcpListener", 1);
                // ServerIP defaults to an empty string, which IPAddress.Parse rejects with
                // FormatException, so this value must be present and valid. CordelPath has no
                // default, so if it is absent, ToString throws NullReferenceException.
                SERVER_IP = IPAddress.Parse(serviceKey.GetValue("ServerIP", "").ToString());
                SERVER_PORT = Int32.Parse(serviceKey.GetValue("ServerPort", "21").ToString());
                SERVER_BUFFERSIZE = Int32.Parse(serviceKey.GetValue("BufferSize", "1024").ToString());
                CORDEL_PATH = serviceKey.GetValue("CordelPath").ToString();
                USE_FTP_UPLOAD = (int)serviceKey.GetValue("UseFtpUpload", 0);
                FTP_UPLOAD_HOST = (string)serviceKey.GetValue("FtpUploadHost", "");
                FTP_UPLOAD_PORT = 21;
                // The 21 default only covers an absent value: TryParse writes 0 into the field
                // when the text is not a number, so "abc" leaves the port at 0.
                int.TryParse(serviceKey.GetValue("FtpUploadPort", "21").ToString(), out FTP_UPLOAD_PORT);
                FTP_UPLOAD_REMOTEDIR = (string)serviceKey.GetValue("FtpUploadRemotePath", ".");
                FTP_UPLOAD_FILENAME = (string)serviceKey.GetValue("FtpUploadFilename", "htermdata.dat");
                FTP_UPLOAD_USERNAME = (string)serviceKey.GetValue("FtpUploadUsername", "");
                FTP_UPLOAD_PASSWORD = (string)serviceKey.GetValue("FtpUploadPassword", "");
                FTP_DOWNLOAD_HOST = (string)serviceKey.GetValue("FtpDownloadHost", "");
                FTP_DOWNLOAD_PORT = 21;
                // Unlike the upload port, this value is cast to string, so a DWORD stored here
                // throws InvalidCastException.
                int.TryParse((string)serviceKey.GetValue("FtpDownloadPort", "21"), out FTP_DOWNLOAD_PORT);
                FTP_DOWNLOAD_REMOTEDIR = (string)serviceKey.GetValue("FtpDownloadRemoteDir", "");
                USE_FOLDER_WATCHER = (int)serviceKey.GetValue("UseFolderWatcher", 0);
                WATCHER_PATH = (string)serviceKey.GetValue("FolderWatcherPath", "");
                WATCHER_FILTER = (string)serviceKey.GetValue("FolderWatcherFilter", "");
                USE_HTTP_WATCHER = (int)serviceKey.GetValue("UseHttpWatcher", 0);
                HTTP_WATCHER_URL = (string)serviceKey.GetValue("HttpWatcherUrl", "");
                HTTP_WATCHER_INTERVAL = 10000;
                // A non-numeric interval keeps the default 10000.
                if (!int.TryParse(serviceKey.GetValue("HttpWatcherInterval", "10000").ToString(), out HTTP_WATCHER_INTERVAL))
                    HTTP_WATCHER_INTERVAL = 10000;
                HENTEORDRE_NR = 0;
                // A non-numeric PickupOrderNumber also ends up as 0, because TryParse writes 0 on
                // failure.
                int.TryParse(serviceKey.GetValue("PickupOrderNumber", "0").ToString(), out HENTEORDRE_NR);
                // The default applies only when LogPath is absent; an existing but empty value is
                // replaced by the same ApplicationData\HTServer\Logs path below.
                LOG_PATH = (string)serviceKey.GetValue("LogPath", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"HTServer\\Logs"));
                if (LOG_PATH.Length == 0)
                {
					LOG_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"HTServer\\Logs");
                }

                // The four working directories are not read from the registry and always sit under
                // ApplicationData\HTServer.
                OUTPUT_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"HTServer\\Out");
                if (OUTPUT_DIRECTORY.Length == 0)
                {
                    OUTPUT_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"HTServer\\Out");
                }

                ERROR_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"HTServer\\Error");
                if (ERROR_DIRECTORY.Length == 0)
                {
                    ERROR_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HTServer\\Error");
                }
                INPUT_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HTServer\\In");
                if (INPUT_DIRECTORY.Length == 0)
                {
                    INPUT_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HTServer\\In");
                }
                TMP_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HTServer\\Tmp");
                if (TMP_DIRECTORY.Length == 0)
                {
                    TMP_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HTServer\\Tmp");
                }
            }

        }

        public static string GetFtpUploadUriString()
        {
	        // Appends "/" and the file name to the base URI; with no host configured the base is
	        // empty, so the default name gives just "/htermdata.dat".
	        System.Text.StringBuilder sb = new System.Text.StringBuilder(GetFtpUploadUri());
			sb.Append("/" + FTP_UPLOAD_FILENAME);
            return sb.ToString();
        }

        public static string GetFtpUploadUri()
        {
            var sb = new System.Text.StringBuilder("");
            // Unless both a host and a file name are set, the result is the empty string.
            if ((FTP_UPLOAD_HOST.Length > 0) && (FTP_UPLOAD_FILENAME.Length > 0))
            {
                sb.Append("ftp://");
                // Credentials are embedded only when both the user name and the password are set.
                if ((FTP_UPLOAD_USERNAME.Length > 0) && (FTP_UPLOAD_PASSWORD.Length > 0))
                {
                    sb.Append(FTP_UPLOAD_USERNAME + ":" + FTP_UPLOAD_PASSWORD + "@");
                }
                sb.Append(FTP_UPLOAD_HOST + ":" + FTP_UPLOAD_PORT);
                if (FTP_UPLOAD_REMOTEDIR.Length > 0)
                {
                    sb.Append("/" + FTP_UPLOAD_REMOTEDIR);
                }
            }

            return sb.ToString();
        }

        public static string GetWatcherPath()
        {
            return WATCHER_PATH;
        }


        public static string GetWatcherFilter()
        {
            return WATCHER_FILTER;
        }

        public static string GetHttpWatcherUrl()
        {
            return HTTP_WATCHER_URL;

        }

        public static int GetHttpWatcherInterval()
        {
            return HTTP_WATCHER_INTERVAL;
        }

        public static int GetHenteordreNr()
        {
            return HENTEORDRE_NR;

        }

        public static bool UseFtpUpload()
        {
            // Any positive value enables the feature; 0 or a negative value disables it.
            return (USE_FTP_UPLOAD > 0);
        }

        public static bool UseFolderWatcher()
        {
            return (USE_FOLDER_WATCHER > 0);
        }

        public static bool UseTcpListener()
        {
            return (USE_TCP_LISTENER > 0);
        }

        public static bool UseHttpWatcher()
        {
            return (USE_HTTP_WATCHER > 0);

        }

        public static string GetLogPath()
        {
            return LOG_PATH;
        }

        public static string GetFtpUploadFileName()
        {
            return FTP_UPLOAD_FILENAME;
        }

        public static string GetOutputDirectory()
        {
			// Creating the directory on demand means callers get a directory that exists on
			// return, or the exception thrown by CreateDirectory.
			if (! Directory.Exists(OUTPUT_DIRECTORY))
			{
				Directory.CreateDirectory(OUTPUT_DIRECTORY);
			}

			return OUTPUT_DIRECTORY;
        }

        public static string GetErrorDirectory()
        {
			if (! Directory.Exists(ERROR_DIRECTORY))
			{
				Directory.CreateDirectory(ERROR_DIRECTORY);
			}

			return ERROR_DIRECTORY;
        }

        public static string GetInputDirectory()
        {
			if (! Directory.Exists(INPUT_DIRECTORY))
			{
				Directory.CreateDirectory(INPUT_DIRECTORY);
			}

			return INPUT_DIRECTORY;
        }

        public static string GetTmpDirectory()
        {
			if (! Directory.Exists(TMP_DIRECTORY))
			{
				Directory.CreateDirectory(TMP_DIRECTORY);
			}

			return TMP_DIRECTORY;
        }

    }
}
