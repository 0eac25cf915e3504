/*
 * Dialog for choosing which CordelTfServer the service depends on, listing the subkey names under
 * Software\Cordel\Servers in the current-config registry hive.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace HTServer
{
    public partial class FormSelectDependency : Form
    {
        public string DependentTfServer { get; private set; }

        public FormSelectDependency()
        {
            InitializeComponent();
            // OK stays disabled until the combo box text is non-empty. That text can be typed in
            // as well as picked from the list.
            buttonOk.Enabled = false;
            using (RegistryKey key = Registry.CurrentConfig.OpenSubKey("Software\\Cordel\\Servers"))
                comboBoxTfServers.Items.AddRange(key.GetSubKeyNames());
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Close();
        }

        private void comboBoxTfServers_TextChanged(object sender, EventArgs e)
        {
            DependentTfServer = comboBoxTfServers.Text;
            buttonOk.Enabled = DependentTfServer.Length > 0;
        }

        private void buttonAvbryt_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
