/*
 * Shows an unhandled exception to the user and offers to continue, quit or restart, while keeping
 * the crash-report opt-in in step with the server's system configuration. The constructor fills in
 * the exception text. It hides the continue button when the exception is terminating, and hides
 * the error-report controls when the log file is missing. The continue, quit and restart handlers
 * first write any change of the check box back through UpdateSystemConfiguration, then close the
 * dialog or shut the application down.
 */
using Gardezo.BpimBackEnd;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Gardezo.PimServer
{
    public partial class ExceptionDialog : Window
    {
        private string m_logFile;
        private BpimServer m_pimServer;

        public ExceptionDialog(Exception exception, string logFile, bool isTerminating, BpimServer server)
        {
            InitializeComponent();
            m_logFile = logFile;
            m_pimServer = server;

            // Get the current state of the send crash reports check box on the system configuration and
            // display it in this window for the current state (on/off)
            checkBox_sendCrashReports.IsChecked = m_pimServer.SystemConfigurationManager.SendCrashReports;

            m_exceptionText.Text = exception.ToString();
            if(isTerminating)
            {
                m_warningText.Content = "PIM Server needs to be closed. Sorry for the inconvenience.";
                m_continueButton.Visibility = Visibility.Hidden;
            }

            if (!File.Exists(m_logFile))
            {
                m_reportErrorText.Visibility = Visibility.Hidden;
                m_viewErrorReportButton.Visibility = Visibility.Hidden;
            }
        }


        private void UpdateSystemConfiguration()
        {
            try
            {
                // IsChecked is a nullable bool, and it is null only for an indeterminate
                // three-state box, in which case nothing is written.
                if (checkBox_sendCrashReports.IsChecked != null)
                {
                    // The configuration is saved only when the user actually changed the box, so
                    // an unchanged choice does not rewrite the file.
                    if (checkBox_sendCrashReports.IsChecked.Value != m_pimServer.SystemConfigurationManager.SendCrashReports)
                    {
                        m_pimServer.SystemConfigurationManager.SendCrashReports = checkBox_sendCrashReports.IsChecked.Value;
                        m_pimServer.SaveSystemConfiguration();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only printed, so the close or shutdown that follows in every caller
                // still happens.
                Console.WriteLine("Error updating system configuration file - " + ex.ToString());
            }
        }
 
        private void m_continueButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateSystemConfiguration();
            this.Close();
        }

        private void m_quitButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateSystemConfiguration();
            Application.Current.Shutdown();
        }

        private void m_restartButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateSystemConfiguration();
            // The restart flag is persisted to user settings before the new process is started and
            // this one shuts down.
            Properties.Settings.Default.IsRestarting = true;
            Properties.Settings.Default.Save();
            try
            {
                // Launches a second copy of the running executable; a failure is swallowed so
                // shutdown below still runs.
                Process.Start(Environment.ProcessPath);
            }
            catch
            {
                // User will need to manually restart PIM Server
            }
            Application.Current.Shutdown();
        }

        private void m_viewErrorReportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (File.Exists(m_logFile))
                {
                    // The /select switch opens the folder in Explorer with the log file
                    // highlighted.
                    Process.Start("explorer.exe", "/select, " + m_logFile);
                }
            }
            catch
            {
            }
        }
    }
}
