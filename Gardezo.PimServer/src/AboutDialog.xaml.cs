/*
 * Shows an about window with a version header and two embedded browser panes, one for credits and
 * one for release notes, both loaded from the Documents folder beside the executable. The credits
 * pane is allowed to load its own page once. Any later navigation in that pane, such as a clicked
 * link, is cancelled and opened externally by the shell. Escape closes the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;

namespace Gardezo.PimServer
{
    public partial class AboutDialog : Window
    {
        /// <summary>
        /// Lets exactly one Navigating event through, the one raised by the initial credits load.
        /// </summary>
        private bool firstLoading;

        public AboutDialog()
        {
            InitializeComponent();

            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            labelHeader.Content = $"PIM Server v{version.Major}.{version.Minor}.{version.Build}";

            Uri.TryCreate(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Documents", "PIMServerCredits.mhtml"), UriKind.Absolute, out Uri creditsUri);
            // Must be set before Source is assigned, since that assignment raises the Navigating
            // event this flag lets through.
            firstLoading = true;
            CreditsWindow.Source = creditsUri;

            Uri.TryCreate(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Documents", "ReleaseNotes-Release-Full.html"), UriKind.Absolute, out Uri releaseNotesUri);
            ReleaseNotesWindow.Source = releaseNotesUri;
        }

        private void CreditsWindow_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (firstLoading)
            {
                firstLoading = false;
                return;
            }

            // Cancelling keeps the credits page in place, and the link goes to the shell's default
            // handler. Any failure to start that handler is ignored.
            e.Cancel = true;
            var startInfo = new ProcessStartInfo
            {
                FileName = e.Uri.ToString(),
                UseShellExecute = true
            };
            try
            {
                Process.Start(startInfo);
            }
            catch (Exception) { }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }
    }
}
