/*
 * Lets the user view and edit the PIM server's system configuration in a modal window, with
 * editing unlocked only in supervisor mode. The constructor copies each setting from
 * SystemConfiguration into the controls. Save validates the text fields, writes them back and
 * persists the configuration; when logging or any port changed, it also stops, reconfigures and
 * restarts the server. Supervisor mode is switched on through SupervisorDialog, which calls back
 * EnableSupervisorMode. Both toggles persist the flag at once and add or strip a suffix on the
 * main window's title. Reset to defaults only refills the controls, and nothing is stored until
 * Save succeeds.
 */
using System;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using Wellebex.BPIM_1;


namespace Gardezo.BPIM
{
    /// <summary>
    /// Interaction logic for SettingsDialog.xaml
    /// </summary>
    public partial class SettingsDialog : Window
    {
        BPIMServer m_pimServer;
        MainWindow m_mainWindow;
        /// <summary>
        /// Set by Save once logging or a port differs from the stored configuration, and read back
        /// at the start of the next Save. So a change found by a Save that a later check stopped
        /// still leads to the server restart when the user retries.
        /// </summary>
        bool m_serverSettingChanged;

        /// <summary>
        /// Readonly rather than const because the path is built at run time under the user's
        /// Personal (Documents) folder.
        /// </summary>
        readonly string DEFAULT_REPORTSFOLDER =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                         "Gardezo", "PIM Server", "Reports");
        /// <summary>
        /// Defaults written into the controls by Reset to defaults. The numeric ones also seed the
        /// locals in Save before parsing, but a failed parse returns without using them.
        /// </summary>
        const bool DEFAULT_REPORTSUSEINSTRUMENTFOLDERS = true;
        const int DEFAULT_WEBSERVERPORT = 80;
        const int DEFAULT_WEBSOCKETSERVERPORT = 8093;
        const int DEFAULT_FASTCGISERVERPORT = 9000;
        const int DEFAULT_TXTIMEOUT_S = 300;
        const bool DEFAULT_LOWNOISE_STANDBY = false;
        const bool DEFAULT_ENABLE_LOGGING = false;
        const bool DEFAULT_MINIMIZE_SYSTEM_TRAY = true;

        public SettingsDialog(BPIMServer server, MainWindow mainWindow)
        {
            this.InitializeComponent();
            m_pimServer = server;
            m_mainWindow = mainWindow;
            checkBox_enableLogging.IsChecked = m_pimServer.SystemConfiguration.EnableLogging;
            checkBox_lowNoiseStandby.IsChecked = m_pimServer.SystemConfiguration.LowNoiseStandby;
            checkBox_minimizesystemtray.IsChecked = m_pimServer.SystemConfiguration.MinimizeSystemTray;
            textBox_reportsFolder.Text = m_pimServer.SystemConfiguration.ReportsFolder;
            checkBox_instrumentSubfolders.IsChecked = m_pimServer.SystemConfiguration.ReportsUseInstrumentFolders;
            textBox_txTimeout_s.Text = m_pimServer.SystemConfiguration.TxTimeout_s.ToString();
            textBox_webServerPort.Text = m_pimServer.SystemConfiguration.Ports.WebServer.ToString();
            textBox_webSocketServerPort.Text = m_pimServer.SystemConfiguration.Ports.WebSocketServer.ToString();
            textBox_fastCgiServerPort.Text = m_pimServer.SystemConfiguration.Ports.FastCgiServer.ToString();
            // All edit groups and the Save and reset buttons start locked. The supervisor check
            // below unlocks them when the stored configuration already has supervisor mode on.
            groupBox_advanced.IsEnabled = false;
            groupBox_network.IsEnabled = false;
            groupBox_production.IsEnabled = false;
            
            button_resetToDefaults.IsEnabled = false;
            button_save.IsEnabled = false;
            button_changePassword.Visibility = System.Windows.Visibility.Hidden;

            if (m_pimServer.SystemConfiguration.SupervisorMode == true)
            {
                EnableSupervisorMode();
            }
        }

        /// <summary>
        /// Unlocks editing and persists SupervisorMode = true at once, independent of Save. The
        /// title suffix is added only when "SUPERVISOR" is absent, so a repeated call does not
        /// stack it.
        /// </summary>
        public void EnableSupervisorMode()
        {
            m_pimServer.SystemConfiguration.SupervisorMode = true;
            groupBox_advanced.IsEnabled = true;
            groupBox_network.IsEnabled = true;
            groupBox_production.IsEnabled = true;
            button_resetToDefaults.IsEnabled = true;
            button_save.IsEnabled = true;
            button_changePassword.Visibility = System.Windows.Visibility.Visible;

            this.button_supervisorMode.Content = "User Mode";

            if (!m_mainWindow.Title.Contains("SUPERVISOR"))
            {
                m_mainWindow.Title = string.Format("{0} --- SUPERVISOR MODE ---", m_mainWindow.Title);
            }

            m_pimServer.SaveSystemConfiguration(); // make the setting persistent
        }

        public void DisableSupervisorMode()
        {
            m_pimServer.SystemConfiguration.SupervisorMode = false;
            groupBox_advanced.IsEnabled = false;
            groupBox_network.IsEnabled = false;
            groupBox_production.IsEnabled = false;
            button_resetToDefaults.IsEnabled = false;
            button_save.IsEnabled = false;
            button_changePassword.Visibility = System.Windows.Visibility.Hidden;

            this.button_supervisorMode.Content = "Supervisor Mode";

            if (m_mainWindow.Title.Contains(" --- SUPERVISOR MODE ---"))
            {
                // Cuts from the suffix's first occurrence to the end, e.g. "App --- SUPERVISOR
                // MODE ---" becomes "App".
                m_mainWindow.Title = m_mainWindow.Title.Remove(m_mainWindow.Title.IndexOf(" --- SUPERVISOR MODE ---"));
            }

            m_pimServer.SaveSystemConfiguration(); // make the setting persistent
        }

        private void button_About_Click(object sender, RoutedEventArgs e)
        {
            AboutDialog dlg = new AboutDialog();
            dlg.Owner = this;
            dlg.ShowDialog();
        }

        private void button_cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Applies the checkboxes first, then parses and range-checks each text field in turn,
        /// showing a message and returning on the first bad value. Only a Save that passes every
        /// check stores the ports and timeout, persists the configuration and closes the window.
        /// </summary>
        private void button_save_Click(object sender, RoutedEventArgs e)
        {
            bool serverSettingChanged = m_serverSettingChanged;
            // IsChecked is a nullable bool; an indeterminate box leaves the stored value as it is.
            if (checkBox_enableLogging.IsChecked.HasValue)
            {
                if (m_pimServer.SystemConfiguration.EnableLogging
                     != checkBox_enableLogging.IsChecked.Value)
                {
                    serverSettingChanged = true;
                }
                m_pimServer.SystemConfiguration.EnableLogging
                     = checkBox_enableLogging.IsChecked.Value;
            }
            // Kept across a Save that a bad value below stops, as the logging flag is already set.
            m_serverSettingChanged = serverSettingChanged;
            // Low-noise standby and the tray option are stored before any field check, so they
            // stay in SystemConfiguration even when a later check stops the Save. Neither one
            // marks the server for restart.
            if (checkBox_lowNoiseStandby.IsChecked.HasValue)
            {
                m_pimServer.SystemConfiguration.LowNoiseStandby
                     = checkBox_lowNoiseStandby.IsChecked.Value;
            }

            if (checkBox_minimizesystemtray.IsChecked.HasValue)
            {
                m_pimServer.SystemConfiguration.MinimizeSystemTray
                     = checkBox_minimizesystemtray.IsChecked.Value;
                // The tray choice is pushed to the main window right away, not at the next start.
                if (m_pimServer.SystemConfiguration.MinimizeSystemTray)
                {
                    m_mainWindow.ShowNotifyIcon(true);
                    m_mainWindow.MinimizeToSystemTray = true;
                }
                else
                {
                    m_mainWindow.ShowNotifyIcon(false);
                    m_mainWindow.MinimizeToSystemTray = false;
                }
            }

            // Convert.ToInt32 throws on empty or non-numeric text and on values beyond Int32, and
            // the catch reports these. Text such as "70000" parses and is then rejected by the
            // range check.
            int webServerPort = DEFAULT_WEBSERVERPORT;
            try
            {
                webServerPort = Convert.ToInt32(textBox_webServerPort.Text);
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Invalid Web Server Port selection. Valid values are integers in the range 1 to 65535");
                return;
            }
            if ((webServerPort < 1) || (webServerPort > 65535))
            {
                System.Windows.Forms.MessageBox.Show("Invalid Web Server Port selection. Valid values are integers in the range 1 to 65535");
                return;
            }

            int webSocketServerPort = DEFAULT_WEBSOCKETSERVERPORT;
            try
            {
                webSocketServerPort = Convert.ToInt32(textBox_webSocketServerPort.Text);
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Invalid Web Socket Server Port selection. Valid values are integers in the range 1 to 65535");
                return;
            }
            if ((webSocketServerPort < 1) || (webSocketServerPort > 65535))
            {
                System.Windows.Forms.MessageBox.Show("Invalid Web Socket Server Port selection. Valid values are integers in the range 1 to 65535");
                return;
            }
            int fastCgiPort = DEFAULT_FASTCGISERVERPORT;
            try
            {
                fastCgiPort = Convert.ToInt32(textBox_fastCgiServerPort.Text);
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Invalid FastCGI Server Port selection. Valid values are integers in the range 1 to 65535");
                return;
            }
            if ((fastCgiPort < 1) || (fastCgiPort > 65535))
            {
                System.Windows.Forms.MessageBox.Show("Invalid FastCGI Server Port selection. Valid values are integers in the range 1 to 65535");
                return;
            }

            // Compares against the stored ports, which are still the running ones because the new
            // values are assigned only further down. For example, changing only the FastCGI port
            // from 9000 to 9001 sets the flag.
            if ((m_pimServer.SystemConfiguration.Ports.WebServer != webServerPort)
            ||  (m_pimServer.SystemConfiguration.Ports.WebSocketServer != webSocketServerPort)
            ||  (m_pimServer.SystemConfiguration.Ports.FastCgiServer != fastCgiPort))
            {
                serverSettingChanged = true;
            }
            m_serverSettingChanged = serverSettingChanged;


            // GetFullPath resolves a relative entry against the process's current directory and
            // throws on empty or malformed paths. The catch reports those as an invalid folder.
            string reportsFolder = textBox_reportsFolder.Text;
            try
            {
                reportsFolder = System.IO.Path.GetFullPath(reportsFolder);
                if (!System.IO.Path.IsPathRooted(reportsFolder))
                {
                    throw new Exception();
                }
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Invalid Reports Folder selection. Please enter a valid path");
                return;
            }
            // The folder is stored here even if the timeout check below then stops the Save.
            m_pimServer.SystemConfiguration.ReportsFolder = reportsFolder;
            m_pimServer.SystemConfiguration.ReportsUseInstrumentFolders
                     = checkBox_instrumentSubfolders.IsChecked.Value;


            int txTimeout_s = DEFAULT_TXTIMEOUT_S;
            try
            {
                txTimeout_s = Convert.ToInt32(textBox_txTimeout_s.Text);
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Invalid Tx Timeout selection. Valid values are integers in the range 10 to 1000 seconds");
                return;
            }
            // The range is 10 to 1000 seconds; e.g. "5" and "1200" are rejected, while "300" is
            // accepted.
            if ((txTimeout_s < 10) || (txTimeout_s > 1000))
            {
                System.Windows.Forms.MessageBox.Show("Invalid Tx Timeout selection. Valid values are integers in the range 10 to 1000 seconds");
                return;
            }
            // The ports are stored only after the last check, so a Save that stops keeps the running ports.
            m_pimServer.SystemConfiguration.Ports.WebServer = webServerPort;
            m_pimServer.SystemConfiguration.Ports.WebSocketServer = webSocketServerPort;
            m_pimServer.SystemConfiguration.Ports.FastCgiServer = fastCgiPort;
            m_pimServer.SystemConfiguration.TxTimeout_s = txTimeout_s;

            // if any "Server" settings have been modified requiring re-configuration of the server...
            if (serverSettingChanged)
            {
                ((Server)m_pimServer).Stop();
                // Waits one second after Stop. The servers are rebuilt only after the new settings
                // are saved, and they are started only after that.
                System.Threading.Thread.Sleep(1000);
                // save and re-configure the servers
                m_pimServer.SaveSystemConfiguration();
                m_pimServer.CreateAndConfigureServers();
                // and then get them running
                ((Server)m_pimServer).Start();
            }
            else
            {
                // save the settings (which are now stored in the SystemConfiguration object)
                m_pimServer.SaveSystemConfiguration();
            }

            // update portal URL to (potentially) reflect newly selected web server port
            m_mainWindow.PortalUrl = string.Format("http://127.0.0.1:{0}/",
                                                   m_pimServer.SystemConfiguration.Ports.WebServer);

            // Closes only after a complete Save; every early return above leaves the dialog open
            // for correction.
            this.Close();
        }


        /// <summary>
        /// The chosen path only fills the text box; Save validates and stores it. Cancel or a blank
        /// selection leaves the box unchanged.
        /// </summary>
        private void button_browseFolder_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowserDlg = new System.Windows.Forms.FolderBrowserDialog();
            if ((folderBrowserDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            &&  (!string.IsNullOrWhiteSpace(folderBrowserDlg.SelectedPath)))
            {
                textBox_reportsFolder.Text = folderBrowserDlg.SelectedPath;
            }
        }


        /// <summary>
        /// Refills the controls only. Nothing reaches SystemConfiguration until Save, and
        /// supervisor mode is not touched.
        /// </summary>
        private void button_resetToDefaults_Click(object sender, RoutedEventArgs e)
        {
            checkBox_enableLogging.IsChecked = DEFAULT_ENABLE_LOGGING;
            checkBox_lowNoiseStandby.IsChecked = DEFAULT_LOWNOISE_STANDBY;
            checkBox_minimizesystemtray.IsChecked = DEFAULT_MINIMIZE_SYSTEM_TRAY;
            textBox_reportsFolder.Text = DEFAULT_REPORTSFOLDER;
            textBox_webServerPort.Text = DEFAULT_WEBSERVERPORT.ToString();
            textBox_webSocketServerPort.Text = DEFAULT_WEBSOCKETSERVERPORT.ToString();
            textBox_fastCgiServerPort.Text = DEFAULT_FASTCGISERVERPORT.ToString();
            textBox_txTimeout_s.Text = DEFAULT_TXTIMEOUT_S.ToString();
        }

        /// <summary>
        /// Blocks each typed chunk that int.TryParse cannot read as an integer, so "7" passes while
        /// "a", "-" and "." are blocked. Only typed input passes through here, and Save still
        /// validates the full text.
        /// </summary>
        private void textBox_SetPort_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsTextAllowed(e.Text);
        }

        private static bool IsTextAllowed(string text)
        {
            int Result;
            return (int.TryParse(text, out Result));
        }

        private void textBox_txTimeout_s_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsTextAllowed(e.Text);
        }

        private void button_supervisorMode_Click(object sender, RoutedEventArgs e)
        {
            // When supervisor mode is off, the password dialog turns it on through
            // EnableSupervisorMode on success. When it is on, it is switched off with no password.
            if (!m_pimServer.SystemConfiguration.SupervisorMode)
            {
                SupervisorDialog dlg = new SupervisorDialog(m_pimServer, this);
                dlg.Owner = this;
                dlg.ShowDialog();
            }
            else
            {
                this.DisableSupervisorMode();
            }
        }

        private void button_changePassword_Click(object sender, RoutedEventArgs e)
        {
            ChangePasswordDialog dlg = new ChangePasswordDialog(m_pimServer);
            dlg.Owner = this;
            dlg.ShowDialog();
        }

        private void button_generateErrorReport_Click(object sender, RoutedEventArgs e)
        {
            // Passes the app data folder, its Logs subfolder and the active instruments to
            // LogAggregator.CollectLogFiles, then opens Explorer with the returned path selected.
            // A failure to start Explorer is ignored, so the user sees no message.
            string filePath = LogAggregator.CollectLogFiles(m_pimServer.AppDataPath,
                                                            Path.Combine(m_pimServer.AppDataPath, "Logs"),
                                                            m_pimServer.ActiveInstruments);
            try
            {
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + filePath + "\"");
            }
            catch
            {
            }
        }

    }
}
