/*
 * Shows the running program's version and an embedded credits page, and hands any link the user
 * follows on that page to the operating system shell instead of the embedded browser. Escape
 * closes the window.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;

namespace Gardezo.BPIM
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window
    {
        /// <summary>
        /// Lets exactly one navigation through, the one that loads the credits page itself. It is
        /// set just before Source is assigned and is cleared by the first Navigating event.
        /// </summary>
        private bool firstLoading = false;

        public AboutDialog()
        {
            InitializeComponent();

            // The version shown is the executing assembly's version.
            labelHeader.Content = string.Format("PIM Server v{0}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);

            Uri creditsUri;
            // The credits file is looked up in the application's base directory, not in the
            // current working directory.
            Uri.TryCreate(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"PIMServerCredits.mhtml"), UriKind.Absolute, out creditsUri);
            firstLoading = true;
            CreditsWindow.Source = creditsUri;
        }

        private void CreditsWindow_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            // Only the initial page load gets past this point. Every later navigation is cancelled
            // and started as a separate process below.
            if (firstLoading == true)
            {
                firstLoading = false;
                return;
            }

            e.Cancel = true;
            // The link's URI is passed to Process.Start. Any launch failure is swallowed, so the
            // dialog stays open and nothing is shown to the user.
            var ps = new System.Diagnostics.ProcessStartInfo(e.Uri.ToString());
            try
            {
                System.Diagnostics.Process.Start(ps);
            }
            catch (Exception)
            {
                // The process cannot be started. Probably because the link is not a web link
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
                e.Handled = true;
            }
        }
    }
}
