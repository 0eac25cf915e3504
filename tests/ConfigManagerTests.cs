/*
 * Saves a Config under a test name, loads it back through a second ConfigManager and compares each
 * public property by reflection, so a property that the save or load drops fails the test.
 */
using HTServerConfig;
using Xunit;

namespace HTServer.Tests
{
    public class ConfigManagerTests
    {
        [Fact]
        public void SavedConfigLoadsBackThroughTheRegistry()
        {
            // UseFtpUpload and UseHttpWathcer are true and UseFolderWatcher is false, so both
            // boolean values make the round trip.
            var config = new Config
            {
                ServerIp = "127.0.0.1", ServerPort = "5000", CordelPath = "cordel", LogPath = "/tmp/log",
                UseFtpUpload = true, FtpUploadHost = "localhost", FtpUploadPort = "21",
                FtpUploadUsername = "user", FtpUploadPassword = "pw", FtpUploadRemotePath = "/in",
                FtpUploadFilename = "ht.txt", UseFolderWatcher = false, FolderWatcherPath = "/tmp/in",
                FolderWathcerFilter = "*.txt", UseHttpWathcer = true, HttpWatcherUrl = "http://localhost/x",
                HttpWatcherInterval = "60"
            };
            new ConfigManager("HTServerConfigTest").SaveToRegistry(config);

            var loaded = new ConfigManager("HTServerConfigTest").LoadFromRegistry();

            foreach (var property in typeof(Config).GetProperties())
                Assert.Equal(property.GetValue(config), property.GetValue(loaded));
        }
    }
}
