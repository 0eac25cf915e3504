/*
 * Tests the installer pieces against the registry and a real Windows Forms dialog. The dialog test
 * adds one server key, reaches the dialog's private combo box and OK button by reflection, and
 * checks that OK follows the box's text. The install test removes all server keys, expects Install
 * to fail naming the missing setting, then saves a config under the test service name and checks
 * that Uninstall removes its Parameters key.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using HTServer.Examples;
using HTServerConfig;
using Microsoft.Win32;
using Xunit;

namespace HTServer.Tests
{
    /// <summary>Runs under Xvfb (the README's command), since the dialog is a real window.</summary>
    public class InstallerTests
    {
        /// <summary>
        /// Server names are read as subkeys of this path.
        /// </summary>
        private const string Servers = "Software\\Cordel\\Servers";

        private static T Control<T>(Form form, string name)
        {
            // GetField finds the private instance field by name. If that field is renamed, it
            // returns null and this line throws NullReferenceException.
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        [Fact]
        public void OkIsEnabledOnlyWhileTheBoxHoldsAServerName()
        {
            // Adds exactly one server, so index 0 in the box is that server.
            Registry.CurrentConfig.CreateSubKey(Servers + "\\CordelTf1").Close();
            try
            {
                using (var dialog = new FormSelectDependency())
                {
                    var box = Control<ComboBox>(dialog, "comboBoxTfServers");
                    var ok = Control<Button>(dialog, "buttonOk");
                    Assert.False(ok.Enabled);

                    // Selecting the only entry puts a name in the box, which must enable OK and
                    // set DependentTfServer.
                    box.SelectedIndex = 0;
                    Assert.True(ok.Enabled);
                    Assert.Equal("CordelTf1", dialog.DependentTfServer, ignoreCase: true);

                    box.Text = "";
                    Assert.False(ok.Enabled);
                }
            }
            finally
            {
                // Removes the whole Servers tree, and false keeps this from throwing if it is
                // already gone.
                Registry.CurrentConfig.DeleteSubKeyTree(Servers, false);
            }
        }

        [Fact]
        public void InstallWithNoServerListedFailsAndUninstallRemovesTheParameters()
        {
            // With no server keys, Install must fail with a message naming the CordelTfServer
            // setting.
            Registry.CurrentConfig.DeleteSubKeyTree(Servers, false);
            var error = Assert.Throws<Exception>(() => new InstallUtil("HTServerInstallTest").Install());
            Assert.Contains("CordelTfServer", error.Message);

            // Every field is an empty string, just enough to give Uninstall parameters to remove.
            new ConfigManager("HTServerInstallTest").SaveToRegistry(new Config
            {
                ServerIp = "", ServerPort = "", CordelPath = "", LogPath = "", FtpUploadHost = "", FtpUploadPort = "",
                FtpUploadUsername = "", FtpUploadPassword = "", FtpUploadRemotePath = "", FtpUploadFilename = "",
                FolderWatcherPath = "", FolderWathcerFilter = "", HttpWatcherUrl = "", HttpWatcherInterval = ""
            });
            new InstallUtil("HTServerInstallTest").Uninstall();

            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\HTServerInstallTest\Parameters"));
        }
    }
}
