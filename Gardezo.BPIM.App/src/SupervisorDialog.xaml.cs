/*
 * Asks for the supervisor password and, when SystemConfiguration accepts it, turns on supervisor
 * mode through the SettingsDialog that opened it, then closes. A wrong password shows a message
 * and keeps the dialog open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Gardezo.BPIM
{
    /// <summary>
    /// Interaction logic for SupervisorDialog.xaml
    /// </summary>
    public partial class SupervisorDialog : Window
    {
        BPIMServer m_pimServer;
        /// <summary>
        /// Its EnableSupervisorMode also persists the flag immediately.
        /// </summary>
        SettingsDialog m_settingsDialog;

        public SupervisorDialog(BPIMServer server, SettingsDialog settingsDialog)
        {
            m_pimServer = server;
            m_settingsDialog = settingsDialog;            
            this.InitializeComponent();
        }

        private void button_cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void button_ok_Click(object sender, RoutedEventArgs e)
        {
            if (m_pimServer.SystemConfiguration.CheckSupervisorPassword(this.passWordBox.Password))
            {
                // turn on supervisor mode
                m_settingsDialog.EnableSupervisorMode();
                this.Close();
            }
            else // notify user and remain in dialog
            {
                MessageBox.Show("Incorrect password entered");
            }
        }

        /// <summary>
        /// Return runs the same check as OK, and Escape closes without it. Both are marked handled
        /// so the key goes no further.
        /// </summary>
        private void passWordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                this.button_ok_Click(this, new RoutedEventArgs());
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                this.Close();
               
            }
        }

        /// <summary>
        /// Focus goes to the password box so typing can start at once.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            passWordBox.Focus();
        }

    }
}
