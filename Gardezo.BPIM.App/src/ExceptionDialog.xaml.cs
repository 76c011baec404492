/*
 * Displays an unhandled exception's full text and lets the user continue, quit, restart the
 * program, or reveal the error log in Explorer. When the error is terminating, the continue button
 * is hidden, leaving only quit, restart and the log.
 */
using System;
using System.Windows;
using System.Diagnostics;

namespace Gardezo.BPIM
{
    /// <summary>
    /// Interaction logic for ExceptionDialog.xaml
    /// </summary>
    public partial class ExceptionDialog : Window
    {
        private string m_logFile;

        public ExceptionDialog(Exception exception, string logFile, bool isTerminating)
        {
            InitializeComponent();

            m_logFile = logFile;
            // ToString includes the exception type, message, stack trace and any inner exceptions.
            m_exceptionText.Text = exception.ToString();
            if (isTerminating == true)
            {
                m_warningText.Content = "PIM Server needs to be closed. Sorry for the inconvenience.";
                // Hidden rather than Collapsed, so the button's space in the layout is kept.
                m_continueButton.Visibility = Visibility.Hidden;
            }
        }

        private void m_continueButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void m_quitButton_Click(object sender, RoutedEventArgs e)
        {
            App.Current.Shutdown();
        }

        private void m_restartButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag is written to the saved settings before the new process is started.
            Properties.Settings.Default.IsRestarting = true;
            Properties.Settings.Default.Save();
            try
            {
                // Launch failures are ignored and Shutdown still runs, so a failed restart simply
                // ends the program.
                System.Diagnostics.Process.Start(Environment.ProcessPath);
            }
            catch
            { }
            App.Current.Shutdown();
        }

        private void m_viewErrorReportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The /select argument opens the containing folder with the log file highlighted.
                Process.Start("explorer.exe", "/select, " + m_logFile);
            }
            catch
            {
            }
        }
    }
}
