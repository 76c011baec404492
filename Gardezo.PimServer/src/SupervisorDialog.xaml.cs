/*
 * Asks for the supervisor password and, when the configuration manager accepts it, switches the
 * settings dialog passed in to supervisor mode and then closes. A wrong password shows a message
 * and leaves this dialog open for another try. Enter and Escape in the password box act like the
 * OK and Cancel buttons.
 */
using System.Windows;
using System.Windows.Input;

using Gardezo.BpimBackEnd;
using Gardezo.PimServer;

namespace Gardezo.PimServer {
    public partial class SupervisorDialog : Window {
        private BpimServer m_pimServer = null;
        private SettingsDialog m_settingsDialog = null;

        public SupervisorDialog(BpimServer server, SettingsDialog settingsDialog) {
            m_pimServer = server;
            m_settingsDialog = settingsDialog;
            InitializeComponent();
        }

        private void button_cancel_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }

        private void button_ok_Click(object sender, RoutedEventArgs e) {
            // EnableSupervisorMode also sets the stored supervisor flag and marks the main window
            // title, so nothing more is needed here.
            if(m_pimServer.SystemConfigurationManager.CheckSupervisorPassword(passWordBox.Password)) {
                m_settingsDialog.EnableSupervisorMode();
                this.Close();
            }
            else {
                MessageBox.Show("Incorrect password entered");
            }
        }

        private void passWordBox_KeyDown(object sender, KeyEventArgs e) {
            if(e.Key == Key.Enter) {
                e.Handled = true;       // On enter key - emulate clicking the Ok Button
                button_ok_Click(this, new RoutedEventArgs());
            }
            else if(e.Key == Key.Escape) {
                e.Handled = true;       // On escape key - close this dialog
                this.Close();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            passWordBox.Focus();
        }
    }
}
