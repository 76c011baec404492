/*
 * Replaces the supervisor password kept in the server's system configuration. The old password
 * must pass the configuration's check, and the new one must be typed identically in both boxes,
 * before it is saved. Return runs the same path as the OK button, and Escape closes the dialog
 * without changing anything.
 */
using System.Windows;
using System.Windows.Input;

namespace Gardezo.BPIM
{
    /// <summary>
    /// Interaction logic for ChangePasswordDialog.xaml
    /// </summary>
    public partial class ChangePasswordDialog : Window
    {
        /// <summary>
        /// The server whose SystemConfiguration both checks and stores the password. It is set once
        /// by the constructor.
        /// </summary>
        private BPIMServer m_bpimserver;

        public ChangePasswordDialog(BPIMServer server)
        {
            m_bpimserver = server;
            InitializeComponent();
        }

        private void button_cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void button_ok_Click(object sender, RoutedEventArgs e)
        {
            // Each failed check shows a message and returns early, so the dialog stays open for
            // another try.
            if (m_bpimserver.SystemConfiguration.CheckSupervisorPassword(this.passwordBox_old.Password) == false)
            {
                MessageBox.Show("Incorrect password. Please re-enter your old supervisor password.");
                return;
            }
            // This is an exact string comparison. Two empty boxes count as a match and go on to
            // the save.
            if (passwordBox_new.Password != passwordBox_confirm.Password)
            {
                MessageBox.Show("Passwords do not match. Please verify your new password.");
                return;
            }
            // A failed save is reported, but execution still falls through to Close, so the dialog
            // closes either way.
            if (!m_bpimserver.SystemConfiguration.SaveSupervisorPassword(passwordBox_new.Password))
            {
                MessageBox.Show("Failed to save new password.");
            }
            
            this.Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // The key is marked handled before the OK logic runs, so Return is not processed
                // further by other handlers.
                e.Handled = true;
                button_ok_Click(this, new RoutedEventArgs());
            }
            else if (e.Key == Key.Escape)
            {
                this.Close();
                e.Handled = true;
            }
        }
    }
}
