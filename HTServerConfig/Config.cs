/*
 * Holds the service settings as plain properties with no validation: every value is a string
 * except the three on/off switches, so ports and the poll interval stay text that callers must
 * parse.
 */
namespace HTServerConfig
{
    public class Config
    {
        public string ServerIp { get; set; }
        public string ServerPort { get; set; }

        public string CordelPath { get; set; }
        public string LogPath { get; set; }

        public bool UseFtpUpload { get; set; }
        public string FtpUploadHost { get; set; }
        public string FtpUploadPort { get; set; }
        public string FtpUploadUsername { get; set; }
        public string FtpUploadPassword { get; set; }
        public string FtpUploadRemotePath { get; set; }
        public string FtpUploadFilename { get; set; }

        public bool UseFolderWatcher { get; set; }
        public string FolderWatcherPath { get; set; }
        /// <summary>
        /// ConfigManager reads and writes this property under the registry value name
        /// FolderWatcherFilter.
        /// </summary>
        public string FolderWathcerFilter { get; set; }
        
        public bool UseHttpWathcer { get; set; }
        public string HttpWatcherUrl { get; set; }
        public string HttpWatcherInterval { get; set; }
    }
}
