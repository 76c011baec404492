/*
 * Offers the user a single update: the window starts its download through the Updater, shows the
 * progress and hands the finished download back to the Updater to install. The constructor hooks
 * the AppCastItem's progress, completion and failure events, and OnClosing unhooks them. Each
 * handler does its UI work through Dispatcher.Invoke, so controls are only touched on the window's
 * own thread. DownloadProgress and DownloadProgressText raise PropertyChanged so that bound
 * controls refresh.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using ApplicationUpdateFramework;

namespace Gardezo.BPIM
{
    /// <summary>
    /// Interaction logic for UpdateDialog.xaml
    /// </summary>
    public partial class UpdateDialog : Window, INotifyPropertyChanged
    {
        private double m_downloadProgress;
        private string m_downloadProgressText;
        private Updater m_updater;
        private AppCastItem m_update;
        /// <summary>
        /// Stays null until ReleaseNotesUrl is set; OnLoaded navigates to whatever value it holds
        /// at that time.
        /// </summary>
        private Uri m_releaseNotesUrl = null;

        public UpdateDialog(Updater updater, AppCastItem newUpdate)
        {
            InitializeComponent();

            m_updater = updater;
            m_update = newUpdate;

            // The setter may run before the window has loaded, so navigation is repeated once
            // loading finishes.
            this.Loaded += OnLoaded;

            m_update.DownloadProgressChanged += OnUpdateDownloadProgressChanged;
            m_update.DownloadCompleted += OnUpdateDownloadCompleted;
            m_update.DownloadFailed += OnUpdateDownloadFailed;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            m_releaseNotesBrowser.Navigate(this.ReleaseNotesUrl);
        }

        void OnUpdateDownloadProgressChanged(AppCastItem sender, long bytesDownloaded, long contentLength)
        {
            this.Dispatcher.Invoke(
                new Action(() =>
                {
                    // Converts bytes to a percentage, so 512000 of 1024000 bytes gives 50.
                    this.DownloadProgress = (double)bytesDownloaded / (double)contentLength * 100;
                    // Integer division by 1000 truncates, so 1536999 bytes shows as 1536 KB.
                    this.DownloadProgressText = string.Format("{0} KB / {1} KB", bytesDownloaded / 1000, contentLength / 1000);
                })
            );
        }

        public string MessageText
        {
            get { return m_messageText.Text; }
            set
            {
                m_messageText.Text = value;
            }
        }

        public Uri ReleaseNotesUrl
        {
            get { return m_releaseNotesUrl; }
            set
            {
                m_releaseNotesUrl = value;
                m_releaseNotesBrowser.Navigate(value);
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Unhooking stops the AppCastItem from calling back into a window that has closed.
            m_update.DownloadFailed -= OnUpdateDownloadFailed;
            m_update.DownloadProgressChanged -= OnUpdateDownloadProgressChanged;
            m_update.DownloadCompleted -= OnUpdateDownloadCompleted;
            this.Loaded -= OnLoaded;

            base.OnClosing(e);
        }

        public double DownloadProgress
        {
            get
            {
                return m_downloadProgress;
            }
            set
            {
                m_downloadProgress = value;
                // PropertyChanged is null when nothing is bound or subscribed, so the event is
                // raised only when it has listeners.
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs("DownloadProgress"));
            }
        }

        public string DownloadProgressText
        {
            get
            {
                return m_downloadProgressText;
            }
            set
            {
                m_downloadProgressText = value;
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs("DownloadProgressText"));
            }
        }

        private void OnDownloadButtonClick(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.Invoke(
                new Action(() =>
                {
                    // Replaces the download button with the progress controls and the install
                    // button. OnUpdateDownloadCompleted sets the install button's IsEnabled to
                    // true.
                    m_loadingProgressText.Visibility = System.Windows.Visibility.Visible;
                    m_loadingProgress.Visibility = System.Windows.Visibility.Visible;
                    m_downloadButton.Visibility = System.Windows.Visibility.Hidden;
                    m_installButton.Visibility = System.Windows.Visibility.Visible;

                })
            );

            // Starts the download only after the UI has switched. Progress then arrives through
            // OnUpdateDownloadProgressChanged.
            m_updater.BeginDownload(m_update);
        }

        private void OnCancelButtonClick(object sender, RoutedEventArgs e)
        {
            // Removed before cancelling, so that if the cancellation is reported as a failure, the
            // error box does not appear on a normal cancel.
            m_update.DownloadFailed -= OnUpdateDownloadFailed;
            m_update.CancelDownload();

            this.Dispatcher.Invoke(
                new Action(() =>
                {
                    this.Close();
                })
            );
        }

        private void OnInstallButtonClick(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.Invoke(
                new Action(() =>
                {
                    // Disabled first so that repeated clicks cannot call InstallDownload more than
                    // once.
                    m_installButton.IsEnabled = false;
                    m_updater.InstallDownload(m_update);
                })
            );
        }

        void OnUpdateDownloadCompleted(AppCastItem sender, long contentLength)
        {
            this.Dispatcher.Invoke(
                new Action(() =>
                {
                    // The install button is enabled only once the whole download is reported
                    // complete.
                    m_installButton.IsEnabled = true;
                })
            );
        }

        void OnUpdateDownloadFailed(AppCastItem sender, Exception ex)
        {
            // Stops the download before the error is shown. Closing the window then runs
            // OnClosing, which unhooks every handler.
            m_update.CancelDownload();

            this.Dispatcher.Invoke(
                new Action(() =>
                {
                    System.Windows.MessageBox.Show(this, "The new update failed to download. Please check your internet connection.", "Download Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    this.Close();
                })
            );
        }
    }
}
