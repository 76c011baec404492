/*
 * Main server window: it shows the log text, buttons for the portal, reports folder and settings,
 * and a system tray icon. The portal, reports and settings buttons start disabled, and setting
 * PortalUrl enables all three. The tray icon's clicks and context menu toggle the window between
 * minimized and normal. Closing the window either hides it to the tray, when MinimizeToSystemTray
 * is set, or disposes the icon and shuts the application down. Clearing the log is left to whoever
 * subscribes to Clear.
 */
using Gardezo.BpimBackEnd;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace Gardezo.PimServer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The tray icon uses Windows Forms types because WPF has no tray icon of its own.
        /// </summary>
        private System.Windows.Forms.NotifyIcon m_notifyIcon;
        private System.Windows.Forms.ContextMenuStrip m_ctxmenuNotify;
        private System.Windows.Forms.ToolStripMenuItem m_notifyExit;
        private System.Windows.Forms.ToolStripMenuItem m_notifyRestore;

        private BpimServer m_pimServer;
        private bool m_minimizeToSystemTray;
        private string m_portalUrl;

        public MainWindow(BpimServer server)
        {
            InitializeComponent();
            m_pimServer = server;
            // These stay disabled until the PortalUrl setter enables them; EnableSettingsButton
            // can enable settings earlier.
            _launchButton.IsEnabled = false;
            _openProductionReportsButton.IsEnabled = false;
            _openSettingsDialogButton.IsEnabled = false;

            // System Tray Icon and menu
            m_ctxmenuNotify = new System.Windows.Forms.ContextMenuStrip();
            // Relabels the Restore item just before the menu appears, so it names the action a
            // click will take.
            m_ctxmenuNotify.Opening += new CancelEventHandler(ContextMenuNotifyOpening);
            m_notifyExit = new System.Windows.Forms.ToolStripMenuItem("Exit");
            m_notifyExit.Click += new EventHandler(MenuNotifyExitOnClick);
            m_notifyRestore = new System.Windows.Forms.ToolStripMenuItem("Restore");
            m_notifyRestore.Click += new EventHandler(MenuNotifyRestoreOnClick);
            m_ctxmenuNotify.Items.Add(m_notifyExit);
            m_ctxmenuNotify.Items.Add(m_notifyRestore);

            m_notifyIcon = new System.Windows.Forms.NotifyIcon();
            Stream iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/kls-k.ico")).Stream;
            m_notifyIcon.Icon = new System.Drawing.Icon(iconStream);
            m_notifyIcon.Text = "PIM Server Running";
            m_notifyIcon.Click += new EventHandler(NotifyIconOnClick);
            m_notifyIcon.DoubleClick += new EventHandler(NotifyIconMouseDoubleClick);
            m_notifyIcon.ContextMenuStrip = m_ctxmenuNotify;

            // If the system configuration minimize option is enabled, minimize to the system tray
            // and show the notification icon
            if(m_pimServer.SystemConfigurationManager.MinimizeSystemTray)
            {
                m_minimizeToSystemTray = true;
                m_notifyIcon.Visible = true;
            }
        }
        
        /// <summary>
        /// Read by OnClosing to choose between hiding and shutting down; MenuNotifyExitOnClick
        /// clears it.
        /// </summary>
        public bool MinimizeToSystemTray
        {
            get
            {
                return m_minimizeToSystemTray;
            }

            set
            {
                m_minimizeToSystemTray = value;
            }
        }

        public void ShowNotificationTip()
        {
            // The balloon timeout is given in milliseconds, so 5000 is five seconds.
            m_notifyIcon.ShowBalloonTip(5000, "PIM Server", "PIM Server is still running in background", System.Windows.Forms.ToolTipIcon.Info);
        }

        public void ShowNotifyIcon(bool showIcon)
        {
            m_notifyIcon.Visible = showIcon;
        }
                
        private void ContextMenuNotifyOpening(object obj, CancelEventArgs cea)
        {
            // Uses the same Minimized test as MenuNotifyRestoreOnClick, so the label and the
            // action always agree.
            if (WindowState == WindowState.Minimized)
            {
                m_notifyRestore.Text = "Restore";
            }
            else
            {
                m_notifyRestore.Text = "Minimize";
            }
        }

        private void MenuNotifyRestoreOnClick(object obj, EventArgs ea)
        {
            if (WindowState == WindowState.Minimized)
            {
                // Show is needed because OnClosing hid the window; changing WindowState alone
                // would not make a hidden window visible.
                this.Show();
                this.WindowState = System.Windows.WindowState.Normal;
                this.Activate();
            }
            else
            {
                WindowState = System.Windows.WindowState.Minimized;
            }
        }

        private void NotifyIconOnClick(Object obj, EventArgs ea)
        {   // Single Clicl Left mouse
            // Right clicks open the context menu, so only a left click toggles the window.
            if ((ea as System.Windows.Forms.MouseEventArgs).Button != System.Windows.Forms.MouseButtons.Left) return;


            if (WindowState == WindowState.Minimized)
            {
                this.Show();
                this.WindowState = System.Windows.WindowState.Normal;
            }
            else if (WindowState == WindowState.Normal)
            {
                this.WindowState = System.Windows.WindowState.Minimized;
            }
            this.Activate();

        }
 
        private void NotifyIconMouseDoubleClick(object sender, EventArgs e)
        {
            // Restore Window
            this.Show();
            this.WindowState = System.Windows.WindowState.Normal;
        }

        private void MenuNotifyExitOnClick(Object sender, EventArgs e)
        {
            // Cleared first so that the close raised during shutdown is not cancelled back into
            // the tray.
            m_minimizeToSystemTray = false;
            // Disposing removes the icon from the tray at once.
            m_notifyIcon.Dispose();
            Application.Current.Shutdown();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (m_minimizeToSystemTray)
            {
                // Cancelling keeps the window alive; it is set to Minimized before hiding, so the
                // tray handlers treat it as minimized and restore it.
                e.Cancel = true;
                WindowState = System.Windows.WindowState.Minimized;
                this.Hide();
                this.ShowNotificationTip();
            }
            else
            {
                // With tray mode off, closing the main window ends the whole application.
                m_notifyIcon.Dispose();
                Application.Current.Shutdown();
            }
            base.OnClosing(e);
        }

        public string PortalUrl
        {
            get
            {
                return m_portalUrl;
            }
            set
            {
                // Assigning any value, even null, enables all three buttons.
                m_portalUrl = value;
                _launchButton.IsEnabled = true;
                _openProductionReportsButton.IsEnabled = true;
                _openSettingsDialogButton.IsEnabled = true;
            }
        }

        public void EnableSettingsButton()
        {
            _openSettingsDialogButton.IsEnabled = true;
        }

        /// <summary>
        /// Raised by OnClear; the window does not clear _textBlock itself, so any clearing is done
        /// by the subscriber.
        /// </summary>
        public event EventHandler Clear;

        private void ScrollTextBlockToBottom(object sender, EventArgs e)
        {
            // UpdateLayout runs first so the scroll extent includes newly added text;
            // double.MaxValue is clamped to the bottom.
            _scrollViewer.UpdateLayout();
            _scrollViewer.ScrollToVerticalOffset(double.MaxValue);
        }

        private void OnLaunchPortal(object sender, EventArgs e)
        {
            try
            {
                // UseShellExecute must be true for a URL to open in the default browser rather
                // than being run as a program.
                System.Diagnostics.Process.Start(new ProcessStartInfo(this.PortalUrl) { UseShellExecute = true});
            }
            catch(Exception ex)
            {
                _textBlock.Text += string.Format("Unable to open the PIM Portal. Please check your default browser settings.\n{0}", ex);
                MessageBox.Show("Browse to 'localhost' in your web browser to connect to the Portal. Please check that a default browser is selected.", "Unable to open the Portal");
            }
        }

        private void OnClear(object sender, EventArgs e)
        {
            Clear?.Invoke(this, EventArgs.Empty);
        }

        private void OnCopy(object sender, EventArgs e)
        {
            // The clipboard can be briefly locked by another process, making SetText throw. Up to
            // ten attempts with 10 ms pauses give roughly 100 ms of retries.
            int retryCount = 10;
            for (int i = 0; i < retryCount; ++i)
            {
                try
                {
                    // The catch covers the whole try block, so any exception in the save prompt or
                    // the file write also leads to another attempt.
                    Clipboard.SetText(_textBlock.Text);

                    MessageBoxResult result = MessageBox.Show("PIM Server log copied to clipboard.\nSave to file?", "PIM Server Log", MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.Yes)
                    {
                        Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
                        dialog.Filter = "Text file (*.txt)|*.txt";
                        dialog.AddExtension = true;
                        // The Documents\Gardezo\PIM Server folder is offered as the starting
                        // folder only if it already exists; otherwise the dialog uses its default.
                        if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Gardezo", "PIM Server")))
                        {
                            dialog.InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Gardezo", "PIM Server");
                        }

                        bool? res = dialog.ShowDialog();
                        if (res.HasValue && res.Value == true)
                        {
                            File.WriteAllText(dialog.FileName, _textBlock.Text);
                        }
                    }
                }
                catch
                {
                    Thread.Sleep(10);
                    continue;
                }
                // A successful pass returns here, so the error message below appears only after
                // all ten attempts have thrown.
                return;
            }

            MessageBox.Show("Error copying text to the clipboard. Please try again.");
        }

        private void OnOpenProductionReports(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // CreateDirectory does nothing for an existing folder and creates any missing
                // parents, so Explorer always has a folder to open.
                Directory.CreateDirectory(m_pimServer.SystemConfigurationManager.ReportsFolder);
                Process.Start("explorer", m_pimServer.SystemConfigurationManager.ReportsFolder);
            }
            catch(Exception ex)
            {
                _textBlock.Text += string.Format("Unable to access reports folder.\n{0}", ex);
                MessageBox.Show("Unable to access reports folder. Please check the location of the folder in the settings menu and your permissions to access the folder");
            }
        }

        private void OnOpenSettingsDialog(object sender, MouseButtonEventArgs e)
        {
            // The dialog receives this window as well as the server; Owner keeps it centred over
            // and above the main window, and ShowDialog blocks until it closes.
            SettingsDialog dlg = new SettingsDialog(m_pimServer, this);
            dlg.Owner = this;
            dlg.ShowDialog();
        }
    }
}
