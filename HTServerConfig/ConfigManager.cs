/*
 * Maps Config to values under a service's Parameters key in HKEY_LOCAL_MACHINE. The constructor
 * opens the key once and keeps the handle in a field that LoadFromRegistry and SaveToRegistry both
 * use, so one manager can read, change and write back the same settings. Text settings are stored
 * as strings and the three switches as DWORDs, with value names matching property names except
 * where the properties are spelled Wathcer or ServerIp.
 */
using System;
using Microsoft.Win32;

namespace HTServerConfig
{
    public class ConfigManager
    {
        private RegistryKey _regConfig; 
        /// <summary>
        /// The initial value is always replaced by the constructor argument.
        /// </summary>
        private string _serviceName = "HTServer";

        public ConfigManager(string serviceName)
        {
            _serviceName = serviceName;

            // CreateSubKey opens the key if it exists or creates it, returning a writable handle;
            // under HKEY_LOCAL_MACHINE this needs write rights to that hive or it throws.
            _regConfig = Registry.LocalMachine.CreateSubKey(String.Format(@"SYSTEM\CurrentControlSet\Services\{0}\Parameters", _serviceName));
        }

        public Config LoadFromRegistry()
        {
            var config = new Config();
            // Missing values come back as empty strings; a value stored as another registry type
            // makes the string cast throw.
            config.CordelPath = (string)this._regConfig.GetValue("CordelPath", "");
            config.ServerIp = (string)this._regConfig.GetValue("ServerIP", "");
            config.ServerPort = (string)this._regConfig.GetValue("ServerPort", "");
            config.LogPath = (string)this._regConfig.GetValue("LogPath", "");

            config.FtpUploadHost = (string)this._regConfig.GetValue("FtpUploadHost", "");
            config.FtpUploadPort = (string)this._regConfig.GetValue("FtpUploadPort", "");
            config.FtpUploadUsername = (string)this._regConfig.GetValue("FtpUploadUsername", "");
            config.FtpUploadPassword = (string)this._regConfig.GetValue("FtpUploadPassword", "");
            config.FtpUploadRemotePath = (string)this._regConfig.GetValue("FtpUploadRemotePath", "");
            config.FtpUploadFilename = (string)this._regConfig.GetValue("FtpUploadFilename", "");

            config.HttpWatcherUrl = (string)this._regConfig.GetValue("HttpWatcherUrl", "");
            config.HttpWatcherInterval = (string)this._regConfig.GetValue("HttpWatcherInterval", "");

            config.FolderWatcherPath = (string)this._regConfig.GetValue("FolderWatcherPath", "");
            config.FolderWathcerFilter = (string)this._regConfig.GetValue("FolderWatcherFilter", "");

            // Absent switches default to 0 and read as false; any positive DWORD, such as 2, reads
            // as true.
            config.UseFtpUpload = 0 < (int)this._regConfig.GetValue("UseFtpUpload", 0);
            config.UseHttpWathcer = 0 < (int)this._regConfig.GetValue("UseHttpWatcher", 0);
            config.UseFolderWatcher = 0 < (int)this._regConfig.GetValue("UseFolderWatcher", 0);
            
            return config;
        }

        public void  SaveToRegistry(Config config)
        {
 	        // SetValue writes each text setting as a string value and throws if a property is
 	        // null, so every text setting must be set before saving.
 	        this._regConfig.SetValue("CordelPath", config.CordelPath);
            this._regConfig.SetValue("ServerIP", config.ServerIp);
            this._regConfig.SetValue("ServerPort", config.ServerPort);
            this._regConfig.SetValue("LogPath", config.LogPath);

            this._regConfig.SetValue("FtpUploadHost", config.FtpUploadHost);
            this._regConfig.SetValue("FtpUploadPort", config.FtpUploadPort);
            this._regConfig.SetValue("FtpUploadUsername", config.FtpUploadUsername);
            this._regConfig.SetValue("FtpUploadPassword", config.FtpUploadPassword);
            this._regConfig.SetValue("FtpUploadRemotePath", config.FtpUploadRemotePath);
            this._regConfig.SetValue("FtpUploadFilename", config.FtpUploadFilename);

            this._regConfig.SetValue("HttpWatcherUrl", config.HttpWatcherUrl);
            this._regConfig.SetValue("HttpWatcherInterval", config.HttpWatcherInterval);

            this._regConfig.SetValue("FolderWatcherPath", config.FolderWatcherPath);
            this._regConfig.SetValue("FolderWatcherFilter", config.FolderWathcerFilter);

            // The switches are written as DWORDs so that the int cast in LoadFromRegistry reads
            // them back.
            this._regConfig.SetValue("UseFtpUpload", config.UseFtpUpload, RegistryValueKind.DWord);
            this._regConfig.SetValue("UseHttpWatcher", config.UseHttpWathcer, RegistryValueKind.DWord);
            this._regConfig.SetValue("UseFolderWatcher", config.UseFolderWatcher, RegistryValueKind.DWord);
        }
    }
}
