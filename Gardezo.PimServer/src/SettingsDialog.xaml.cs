using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using Forms = System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Controls;

using Gardezo.BpimBackEnd;
using Gardezo.PimServer;
using Gardezo.BpimCommon;

namespace Gardezo.PimServer {
    public partial class SettingsDialog : Window {
        private BpimServer m_pimServer = null;
        private MainWindow m_mainWindow = null;
        private bool m_restartRequired = false;

        /// <summary>
        /// Defaults applied by Reset to Defaults. The three ports must stay distinct, or Save
        /// rejects the reset values as duplicates.
        /// </summary>
        private const int DEFAULT_WEBSERVERPORT = 80;
        private const int DEFAULT_WEBSOCKETSERVERPORT = 8093;
        private const int DEFAULT_FASTCGISERVERPORT = 9000;

        /// <summary>
        /// Not const because the path depends on the current user's Documents folder at run time.
        /// Only Reset to Defaults uses it.
        /// </summary>
        private string DEFAULT_REPORTSFOLDER =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Gardezo", "PIM Server", "Reports");
        /// <summary>
        /// Default Tx timeout in seconds. It must stay within the 10 to 1000 range that Save
        /// enforces.
        /// </summary>
        private const int DEFAULT_TXTIMEOUT_S = 300;

        private const bool DEFAULT_LOWNOISE_STANDBY = false;
        private const bool DEFAULT_ENABLE_LOGGING = false;
        private const bool DEFAULT_SEND_CRASH_REPORTS = true;
        private const bool DEFAULT_MINIMIZE_SYSTEM_TRAY = true;
        private const bool DEFAULT_AUTOSTART_INSTRUMENT = true;
        private const bool DEFAULT_SIMULATED_INSTRUMENTS = false;
        private const bool DEFAULT_INSTRUMENT_SUBFOLDERS = true;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="server">The instance of the PIM server associated with this control</param>
        public SettingsDialog(BpimServer server, MainWindow mainWindow) {
            // Must run before any control is touched, since the named controls are only created
            // here.
            InitializeComponent();
            m_pimServer = server;
            m_mainWindow = mainWindow;

            // General tab
            checkBox_enableLogging.IsChecked = m_pimServer.SystemConfigurationManager.EnableLogging;
            checkBox_sendCrashReports.IsChecked = m_pimServer.SystemConfigurationManager.SendCrashReports;
            checkBox_lowNoiseStandby.IsChecked = m_pimServer.SystemConfigurationManager.LowNoiseStandby;
            checkBox_autoStartInstrument.IsChecked = m_pimServer.SystemConfigurationManager.AutoStartInstrument;
            checkBox_minimizesystemtray.IsChecked = m_pimServer.SystemConfigurationManager.MinimizeSystemTray;

            // Production tab
            textBox_reportsFolder.Text = m_pimServer.SystemConfigurationManager.ReportsFolder; 
            checkBox_instrumentSubfolders.IsChecked = m_pimServer.SystemConfigurationManager.ReportsUseInstrumentFolders;

            // Network tab
            textBox_webServerPort.Text = m_pimServer.SystemConfiguration.ServerPorts.WebServer.ToString();
            textBox_webSocketServerPort.Text = m_pimServer.SystemConfiguration.ServerPorts.WebSocketServer.ToString();
            textBox_fastCgiServerPort.Text = m_pimServer.SystemConfiguration.ServerPorts.FastCgiServer.ToString();

            // Hidden settings
            checkBox_enableSimulatedInstruments.IsChecked = m_pimServer.SystemConfigurationManager.EnableSimulatedInstruments;
            textBox_txTimeout_s.Text = m_pimServer.SystemConfigurationManager.TxTimeout_s.ToString();

            // Process the security & enable the relevant settings
            groupBox_advanced.IsEnabled = false;
            groupBox_network.IsEnabled = false;
            groupBox_production.IsEnabled = false;
            button_resetToDefaults.IsEnabled = false;
            button_save.IsEnabled = false;
            button_changePassword.Visibility = Visibility.Hidden;
            if(m_pimServer.SystemConfigurationManager.SupervisorMode) {
                EnableSupervisorMode();
            }

        }

        /// <summary>
        /// Unlocks the editable groups, Reset and Save, and marks the main window title. The
        /// Contains check stops repeated calls from appending the marker twice.
        /// </summary>
        public void EnableSupervisorMode() { 
            m_pimServer.SystemConfigurationManager.SupervisorMode = true;
            groupBox_advanced.IsEnabled = true;
            groupBox_network.IsEnabled = true;
            groupBox_production.IsEnabled = true;
            button_resetToDefaults.IsEnabled = true;
            button_save.IsEnabled = true;
            button_changePassword.Visibility = Visibility.Visible;
            button_supervisorMode.Content = "User Mode";
            if(!m_mainWindow.Title.Contains("SUPERVISOR")) {
                m_mainWindow.Title = m_mainWindow.Title + " --- SUPERVISOR MODE ---";
            }
            m_pimServer.SystemSettingsChanged();
        }
        /// <summary>
        /// Reverses EnableSupervisorMode. Leaving supervisor mode needs no password.
        /// </summary>
        public void DisableSupervisorMode() { 
            m_pimServer.SystemConfigurationManager.SupervisorMode = false;
            groupBox_advanced.IsEnabled = false;
            groupBox_network.IsEnabled = false;
            groupBox_production.IsEnabled = false;
            button_resetToDefaults.IsEnabled = false;
            button_save.IsEnabled = false;
            button_changePassword.Visibility = Visibility.Hidden;
            button_supervisorMode.Content = "Supervisor Mode";
            if(m_mainWindow.Title.Contains(" --- SUPERVISOR MODE ---")) {
                // Remove(index) drops everything from the marker to the end. For example, "PIM
                // Server --- SUPERVISOR MODE ---" becomes "PIM Server".
                int index = m_mainWindow.Title.IndexOf(" --- SUPERVISOR MODE ---");
                m_mainWindow.Title = m_mainWindow.Title.Remove(index);
            }
            m_pimServer.SystemSettingsChanged();
        }

        /// <summary>
        /// About button clicked - Open the About dialog window box and close this window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_About_Click(object sender, RoutedEventArgs e) {
            AboutDialog aboutDialog = new AboutDialog();
            aboutDialog.Owner = this;
            aboutDialog.ShowDialog();
        }

        /// <summary>
        /// Cancel button clicked - close this window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_cancel_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }

        /// <summary>
        /// Save button clicked - store the settings in the settings file
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_save_Click(object sender, RoutedEventArgs e) { 
            // Set when a changed value needs the servers rebuilt: logging, simulated instruments
            // or any of the three ports.
            bool restartRequired = m_restartRequired;

            // General tab
            if(checkBox_enableLogging.IsChecked != null) {
                // Compare before assigning, because the old value is lost once it is overwritten.
                if(m_pimServer.SystemConfigurationManager.EnableLogging != (bool)checkBox_enableLogging.IsChecked) {
                    restartRequired = true;
                }
                m_pimServer.SystemConfigurationManager.EnableLogging = (bool)checkBox_enableLogging.IsChecked;
            }
            if(checkBox_sendCrashReports.IsChecked != null) {
                // No restart required if this changes
                m_pimServer.SystemConfigurationManager.SendCrashReports = (bool)checkBox_sendCrashReports.IsChecked;
            }
            if(checkBox_lowNoiseStandby.IsChecked != null) {
                // No restart required if this changes
                m_pimServer.SystemConfigurationManager.LowNoiseStandby = (bool)checkBox_lowNoiseStandby.IsChecked;
            }
            if(checkBox_autoStartInstrument.IsChecked != null) {
                // No restart required if this changes
                m_pimServer.SystemConfigurationManager.AutoStartInstrument = (bool)checkBox_autoStartInstrument.IsChecked;
            }
            if(checkBox_minimizesystemtray.IsChecked != null) {
                // No restart required if this changes
                m_pimServer.SystemConfigurationManager.MinimizeSystemTray = (bool)checkBox_minimizesystemtray.IsChecked;
                // Applied to the main window straight away, so this setting never triggers a
                // restart.
                if(m_pimServer.SystemConfigurationManager.MinimizeSystemTray) {
                    m_mainWindow.ShowNotifyIcon(true);
                    m_mainWindow.MinimizeToSystemTray = true;
                }
                else {
                    m_mainWindow.ShowNotifyIcon(false);
                    m_mainWindow.MinimizeToSystemTray = false;
                }
            }

            // Hidden tab
            if(checkBox_enableSimulatedInstruments.IsChecked != null) {
                if(m_pimServer.SystemConfigurationManager.EnableSimulatedInstruments != (bool)checkBox_enableSimulatedInstruments.IsChecked) {
                    restartRequired = true;
                }

                m_pimServer.SystemConfigurationManager.EnableSimulatedInstruments = (bool)checkBox_enableSimulatedInstruments.IsChecked;
                
            }
            // Kept across a Save that a bad value below stops, as the settings above are already set.
            m_restartRequired = restartRequired;

            // Network tab
            int newWebServerPort = DEFAULT_WEBSERVERPORT;
            // Convert.ToInt32 throws on empty text or on a number beyond the Int32 range, and both
            // cases end in the catch.
            try {
                newWebServerPort = Convert.ToInt32(textBox_webServerPort.Text);
            }
            catch {
                System.Windows.Forms.MessageBox.Show("Invalid Web Server Port selection. Valid values are integers in the range 1 to 65535");
                return;
            }
            // Catches values that parse but are not usable ports, such as 0 or 70000. Both bounds
            // are inclusive.
            if(newWebServerPort < 1 || newWebServerPort > 65535) {
                System.Windows.Forms.MessageBox.Show("Invalid Web Server Port selection. Valid values are integers in the range 1 to 65535");
                return;
            }
            int newWebSocketServerPort = DEFAULT_WEBSOCKETSERVERPORT;
            try { 
                newWebSocketServerPort = Convert.ToInt32(textBox_webSocketServerPort.Text);
            }
            catch {
                System.Windows.Forms.MessageBox.Show("Invalid Web Socket Server Port selection. Valid values are integers in the range 1 to 65535");
                return;
            }
            if(newWebSocketServerPort < 1 || newWebSocketServerPort > 65535) {
                System.Windows.Forms.MessageBox.Show("Invalid Web Socket Server Port selection. Valid values are integers in the range 1 to 65535");
                return;
            }
            int newFastCgiServerPort = DEFAULT_FASTCGISERVERPORT;
            try {
                newFastCgiServerPort = Convert.ToInt32(textBox_fastCgiServerPort.Text);
            }
            catch {
                System.Windows.Forms.MessageBox.Show("Invalid FastCGI Server Port selection. Valid values are integers in the range 1 to 65535");
                return;
            }
            if(newFastCgiServerPort < 1 || newFastCgiServerPort > 65535) {
                System.Windows.Forms.MessageBox.Show("Invalid FastCGI Server Port selection. Valid values are integers in the range 1 to 65535");
                return;
            }
            // Each server needs its own port, so any matching pair is rejected. For example, 80,
            // 8093, 8093 fails.
            if(newWebServerPort == newWebSocketServerPort || newWebServerPort == newFastCgiServerPort || newWebSocketServerPort == newFastCgiServerPort) {
                System.Windows.Forms.MessageBox.Show("Invalid Port selection. Cannot use a port number more than once");
                return;
            }
            // Must come before the assignments below, which overwrite the current ports.
            if((m_pimServer.SystemConfiguration.ServerPorts.WebServer != newWebServerPort) || 
                (m_pimServer.SystemConfiguration.ServerPorts.WebSocketServer != newWebSocketServerPort) ||
                (m_pimServer.SystemConfiguration.ServerPorts.FastCgiServer != newFastCgiServerPort)) {
                restartRequired = true;
            }
            m_restartRequired = restartRequired;

            // Production tab
            string reportsFolder = textBox_reportsFolder.Text;
            try {
                // GetFullPath resolves relative input against the current directory and throws on
                // malformed paths. Either failure sends the user back with a message.
                reportsFolder = Path.GetFullPath(reportsFolder);
                if(!Path.IsPathRooted(reportsFolder)) {
                    throw new Exception();
                }
            }
            catch {
                System.Windows.Forms.MessageBox.Show("Invalid Reports Folder selection. Please enter a valid path");
                return;
            }
            m_pimServer.SystemConfigurationManager.ReportsFolder = reportsFolder;

            m_pimServer.SystemConfigurationManager.ReportsUseInstrumentFolders = (bool)checkBox_instrumentSubfolders.IsChecked;

            int newTimeoutS = DEFAULT_TXTIMEOUT_S;
            try { 
                newTimeoutS = Convert.ToInt32(textBox_txTimeout_s.Text);
            }
            catch {
                System.Windows.Forms.MessageBox.Show("Invalid Tx Timeout selection. Valid values are integers in the range 10 to 1000 seconds");
                return;
            }
            // Inclusive bounds: 10 and 1000 are accepted, while 9 and 1001 are rejected.
            if(newTimeoutS < 10 || newTimeoutS > 1000) {
                System.Windows.Forms.MessageBox.Show("Invalid Tx Timeout selection. Valid values are integers in the range 10 to 1000 seconds");
                return;
            }
            // The ports are stored only after the last check, so a Save that stops keeps the running ports.
            m_pimServer.SystemConfiguration.ServerPorts.WebServer = newWebServerPort;
            m_pimServer.SystemConfiguration.ServerPorts.WebSocketServer = newWebSocketServerPort;
            m_pimServer.SystemConfiguration.ServerPorts.FastCgiServer = newFastCgiServerPort;
            m_pimServer.SystemConfigurationManager.TxTimeout_s = newTimeoutS;

            // Order matters: stop the servers, wait, save, then create and start new servers from
            // the updated configuration. This is how new ports, logging and simulated instruments
            // take effect.
            if(restartRequired) {
                m_pimServer.Stop();
                Thread.Sleep(1000);     // Delay to ensure that the servers are closed
                m_pimServer.SaveSystemConfiguration();
                bool startedOk;
                // If starting throws a WebException, the message is shown and the dialog stays
                // open so other ports can be tried. The configuration has already been saved at
                // this point.
                try {
                   m_pimServer.CreateAndConfigureServers();
                   m_pimServer.Start();
                   startedOk = true;
                }
                catch(System.Net.WebException we) {
                    System.Windows.Forms.MessageBox.Show(we.Message, "Failed to start server");
                    startedOk = false;
                }
                if(startedOk) {
                    m_mainWindow.PortalUrl = $"http://127.0.0.1:{m_pimServer.SystemConfiguration.ServerPorts.WebServer}/";

                    this.Close();
                }
            } else {
                // Nothing here needs a server rebuild, so the running servers are left alone and
                // only the configuration is saved.
                m_pimServer.SaveSystemConfiguration();
                m_mainWindow.PortalUrl = $"http://127.0.0.1:{m_pimServer.SystemConfiguration.ServerPorts.WebServer}/";
                this.Close();
            }
        }

        /// <summary>
        /// Open the Browse For Folder dialog box to let the user identify the Reports location
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_browseFolder_Click(object sender, RoutedEventArgs e) {
            Forms.FolderBrowserDialog dlg = new Forms.FolderBrowserDialog();

            // Cancelling, or an empty selection, leaves the current text unchanged.
            if(dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                if(!string.IsNullOrWhiteSpace(dlg.SelectedPath)) {
                    textBox_reportsFolder.Text = dlg.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Click handler to the Reset to Defaults button
        /// Reset all the controls in this window to the default values
        /// </summary>
        /// <param name="sender">Unused</param>
        /// <param name="e">Unused</param>
            private void Button_resetToDefaults_Click(object sender, RoutedEventArgs e) {
            // General tab
            checkBox_enableLogging.IsChecked = DEFAULT_ENABLE_LOGGING;
            // This method only sets controls. Nothing reaches the configuration until Save, so
            // Cancel discards the reset.
            checkBox_sendCrashReports.IsChecked = DEFAULT_SEND_CRASH_REPORTS;
            checkBox_lowNoiseStandby.IsChecked = DEFAULT_LOWNOISE_STANDBY;
            checkBox_autoStartInstrument.IsChecked = DEFAULT_AUTOSTART_INSTRUMENT;
            checkBox_minimizesystemtray.IsChecked = DEFAULT_MINIMIZE_SYSTEM_TRAY;

            // Hidden settings tab
            checkBox_enableSimulatedInstruments.IsChecked = DEFAULT_SIMULATED_INSTRUMENTS;

            // Production tab
            textBox_reportsFolder.Text = DEFAULT_REPORTSFOLDER;
            checkBox_instrumentSubfolders.IsChecked = DEFAULT_INSTRUMENT_SUBFOLDERS;

            // Network tab
            textBox_webServerPort.Text = DEFAULT_WEBSERVERPORT.ToString();
            textBox_webSocketServerPort.Text = DEFAULT_WEBSOCKETSERVERPORT.ToString();
            textBox_fastCgiServerPort.Text = DEFAULT_FASTCGISERVERPORT.ToString();

            // Hidden settings tab
            textBox_txTimeout_s.Text = DEFAULT_TXTIMEOUT_S.ToString();
        }

        /// <summary>
        /// Invoked as the user hits a key in the port number text box.  Limit the keys to valid digits
        /// as otherwise this will cause an error the user has to deal with.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBox_SetPort_PreviewTextInput(object sender, TextCompositionEventArgs e) {
            // Setting Handled to true swallows the input. Save still parses and range-checks the
            // whole value, because this check only sees one input chunk at a time.
            e.Handled = !IsTextAllowed(e.Text);
        }

        /// <summary>
        /// Go through the string and verify that its all digits
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private static bool IsTextAllowed(string text) {
            // A single keystroke passes only if it parses as a whole integer, that is, a digit.
            // Letters, '.', '-' and spaces on their own are blocked.
            int result;
            bool success = int.TryParse(text, out result);
            return success;
        }

        /// <summary>
        /// Invoked as the user hits a key in the Tx Timeout text box.  Limit the keys to valid digits
        /// as otherwise this will cause an error the user has to deal with.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBox_txTimeout_s_PreviewTextInput(object sender, TextCompositionEventArgs e) {
            e.Handled = !IsTextAllowed(e.Text);
        }

        /// <summary>
        /// Toggle the state for supervisor mode
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_supervisorMode_Click(object sender, RoutedEventArgs e) {
            // In user mode the password dialog decides. On a correct password it calls
            // EnableSupervisorMode on this dialog itself.
            if(!m_pimServer.SystemConfigurationManager.SupervisorMode) {
                SupervisorDialog dlg = new SupervisorDialog(m_pimServer, this);
                dlg.Owner = this;
                dlg.ShowDialog();
            }
            else {
                DisableSupervisorMode();
            }
        }

        /// <summary>
        /// Click handler for the change password button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_changePassword_Click(object sender, RoutedEventArgs e) {
            ChangePasswordDialog dlg = new ChangePasswordDialog(m_pimServer);
            dlg.Owner = this;
            dlg.ShowDialog();
        }

        /// <summary>
        /// Bundle up all the log files so that the can be sent to Gardezo support for aiding in diagnostics
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_generateErrorReport_Click(object sender, RoutedEventArgs e) {
            // CollectLogFiles returns the bundle's path. Explorer's "/select," switch opens the
            // containing folder with that file highlighted.
            string file = LogAggregator.CollectLogFiles(m_pimServer.AppDataPath, Path.Combine(m_pimServer.AppDataPath, "Logs"), 
                m_pimServer.ActiveInstruments, m_pimServer.ActiveInstrumentGroups);
            // Only launching Explorer is guarded here, and a failure to launch it is ignored.
            try {
                string filename = "/select, " + file;
                Process.Start("explorer.exe", filename);
            } catch {
                // Do nothing
            }
        }

        /// <summary>
        /// Unlock all instruments
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_unlockAllInstruments_Click(object sender, RoutedEventArgs e) {
            m_pimServer.UnlockAllInstruments();
        }

        /// <summary>
        /// Click handler for the API documentation.  Open the API Doc in a native PDF viewer
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_ApiDoc_Click(object sender, RoutedEventArgs e) {
            // Built from the application folder rather than the working directory, so the guide is
            // found however the server was started.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Documents", "PIMServerAPIProgrammersGuide.pdf");
            try {
                // Shell execution lets Windows pick the PDF viewer. On .NET it defaults to false,
                // and a .pdf cannot be started as a process directly.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });   // UseShellExecute required
            }
            catch (Exception ex) {
                System.Console.WriteLine($"Error opening API Doc. {ex}");

                MessageBox.Show($"Error opening API User guide. Use your PDF viewer to open the file at {path}");
            }
        }
    }
}
