/*
 * Changes the supervisor password through the server's configuration manager. OK checks the old
 * password first, then that the new password and its confirmation match, and then saves. If either
 * check fails, the dialog stays open for another try. If saving fails, a message is shown and the
 * dialog still closes. Enter acts as OK and Escape cancels.
 */
using System.Windows;
using Gardezo.BpimBackEnd;
using System.Windows.Input;

namespace Gardezo.PimServer
{
    /// <summary>
    /// Interaction logic for ChangePasswordDialog.xaml
    /// </summary>
    public partial class ChangePasswordDialog : Window
    {
        BpimServer m_bpimserver;

        public ChangePasswordDialog(BpimServer server)
        {
            m_bpimserver = server;
            InitializeComponent();
        }

        private void button_cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void button_ok_Click(object sender, RoutedEventArgs e)
        {
            if (!m_bpimserver.SystemConfigurationManager.CheckSupervisorPassword(passwordBox_old.Password))
            {
                MessageBox.Show("Incorrect password. Please re-enter your old supervisor password.");
                return;
            }
            // Exact string comparison, so two empty boxes match and an empty password is passed on
            // to be saved.
            if (passwordBox_new.Password != passwordBox_confirm.Password)
            {
                MessageBox.Show("Passwords do not match. Please verify your new password.");
                return;
            }
            if (!m_bpimserver.SystemConfigurationManager.SaveSupervisorPassword(passwordBox_new.Password))
            {
                MessageBox.Show("Failed to save new password.");
            }
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // Marked handled first so Enter does not also reach a focused control.
                button_ok_Click(this, new RoutedEventArgs());
                return;
            }
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        }
    }
}
