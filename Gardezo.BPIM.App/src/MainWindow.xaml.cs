/*
 * Main window of the PIM server: it shows the log text, runs a system-tray icon with its own menu,
 * checks for updates and opens the portal, the reports folder and the settings. The constructor
 * builds the tray icon and menu and disables the three action buttons until PortalUrl is assigned.
 * OnLoaded creates the updater, and its callback shows at most one update dialog at a time. The
 * tray flag decides what OnClosing does: with it set, closing hides the window to the tray;
 * without it, the icon is disposed and the application shuts down. The Exit menu item clears that
 * flag before shutting down.
 */
using ApplicationUpdateFramework;
using Microsoft.Win32;
using System;
using System.IO;
using Gardezo.BPIM;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;

namespace Gardezo.BPIM
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : System.Windows.Window
	{
		/// <summary>
		/// Feed location passed to the updater in OnLoaded.
		/// </summary>
		private const string s_updateUrl = "https://software-updates.example/softwareupdates/PIMServer.xml";

		private NotifyIcon m_notifyIcon;
		private System.Windows.Forms.ContextMenuStrip m_ctxmenuNotify;
		private System.Windows.Forms.ToolStripMenuItem m_notifyExit;
		private System.Windows.Forms.ToolStripMenuItem m_notifyRestore;
		private BPIMServer m_pimServer;

		/// <summary>
		/// Set from configuration in the constructor or through MinimizeToSystemTray, and cleared
		/// by the Exit menu; OnClosing reads it.
		/// </summary>
		private bool m_minimizeToSystemTray;

		// AutoUpdate portion of the mainwindow
		private Updater m_updater = null;
		/// <summary>
		/// Holds the one open update dialog, or null; OnUpdateDialogClosed resets it so a later
		/// update can open a new one.
		/// </summary>
		private UpdateDialog m_updateDialog = null;

		/// <summary>
		/// Stays null until the PortalUrl setter runs.
		/// </summary>
		string m_portalUrl = null;


		public MainWindow( BPIMServer server )
		{
			InitializeComponent();

			m_pimServer = server;

			// Disabled until PortalUrl is assigned, which enables all three together.
			_launchButton.IsEnabled = false;
			_openProductionReportsButton.IsEnabled = false;
			_openSettingsDialogButton.IsEnabled = false;

			Loaded += new System.Windows.RoutedEventHandler( OnLoaded );

			// Init notificationicon
			m_ctxmenuNotify = new System.Windows.Forms.ContextMenuStrip();
			m_ctxmenuNotify.Opening += ContextMenuNotifyOpening;

			m_notifyExit = new System.Windows.Forms.ToolStripMenuItem( "Exit" );
			m_notifyExit.Click += new System.EventHandler( MenuNotifyExitOnClick );

			m_notifyRestore = new System.Windows.Forms.ToolStripMenuItem( "Restore" );
			m_notifyRestore.Click += new System.EventHandler( MenuNotifyRestoreOnClick );

			m_ctxmenuNotify.Items.Add( m_notifyExit );
			m_ctxmenuNotify.Items.Add( m_notifyRestore );

			m_notifyIcon = new NotifyIcon();
			// The icon is read from the application's packed resources.
			System.IO.Stream iconStream = System.Windows.Application.GetResourceStream( new Uri( "pack://application:,,,/kls-k.ico" ) ).Stream;
			m_notifyIcon.Icon = new System.Drawing.Icon( iconStream );
			m_notifyIcon.Text = "PIM Server Running";
			m_notifyIcon.Click += new System.EventHandler( NotifyIconOnClick );
			m_notifyIcon.DoubleClick += new System.EventHandler( NotifyIconMouseDoubleClick );
			m_notifyIcon.ContextMenuStrip = m_ctxmenuNotify;

			// Without this setting the tray icon stays hidden unless ShowNotifyIcon(true) is
			// called.
			if ( m_pimServer.SystemConfiguration.MinimizeSystemTray )
			{
				m_minimizeToSystemTray = true;
				m_notifyIcon.Visible = true;
			}
		}

		public bool MinimizeToSystemTray
		{
			set { m_minimizeToSystemTray = value; }
			get { return m_minimizeToSystemTray; }
		}

		public void ShowNotificationTip()
		{
			m_notifyIcon.ShowBalloonTip( 5000, "PIM Server", "PIM Server is still running in background", ToolTipIcon.Info );
		}

		public void ShowNotifyIcon( bool showIcon )
		{
			m_notifyIcon.Visible = showIcon;
		}

		/// <summary>
		/// Runs each time before the menu appears, so the label matches the current state;
		/// MenuNotifyRestoreOnClick branches on the same test.
		/// </summary>
		private void ContextMenuNotifyOpening( Object sender, CancelEventArgs cea )
		{
			if ( WindowState == WindowState.Minimized )
				m_notifyRestore.Text = "Restore";
			else
				m_notifyRestore.Text = "Minimize";
		}

		private void MenuNotifyRestoreOnClick( Object sender, System.EventArgs ea )
		{
			if ( WindowState == WindowState.Minimized )
			{
				// Show is needed because OnClosing may have hidden the window; Activate brings it
				// to the front.
				Show();
				WindowState = WindowState.Normal;
				Activate();
			}
			else
			{
				WindowState = WindowState.Minimized;
			}
		}

		private void NotifyIconOnClick( Object sender, System.EventArgs ea )
		{
			// Only show on left click
			if ( ( ea as MouseEventArgs ).Button != MouseButtons.Left )
				return;

			if ( WindowState == WindowState.Minimized )
			{
				Show();
				WindowState = WindowState.Normal;
			}
			else
			{
				// A maximized window matches neither branch; it is only activated.
				if ( WindowState == WindowState.Normal )
				{
					WindowState = WindowState.Minimized;
				}
			}

			Activate();
		}

		private void NotifyIconMouseDoubleClick( object sender, System.EventArgs e )
		{
			Show();
			WindowState = WindowState.Normal;
		}

		private void MenuNotifyExitOnClick( Object Sender, EventArgs e )
		{
			// Cleared first so that OnClosing, if it runs during shutdown, takes the shutdown
			// branch instead of hiding the window.
			m_minimizeToSystemTray = false;
			m_notifyIcon.Dispose();
			System.Windows.Application.Current.Shutdown();
		}

		/// <summary>
		/// The update state file and the downloads folder both go under the server's AppDataPath;
		/// the handler is hooked before the one-day check interval is set.
		/// </summary>
		private void OnLoaded( object sender, System.Windows.RoutedEventArgs e )
		{
			// creating the updater.. specifying the path where update information will be stored
			m_updater = Updater.CreateWithFile( Path.Combine( m_pimServer.AppDataPath, "updateData.json" ), Path.Combine( m_pimServer.AppDataPath, "updates" ), s_updateUrl );

			// hook the automatic update dialog.. you can roll your own update dialog and just hook this method
			// if you don't want to use an automatic update dialog
			m_updater.AutomaticUpdateFound += OnAutomaticUpdateFound;

			//set the frequency that the updater will check for updates
			m_updater.SetAutomaticCheckInterval( TimeSpan.FromDays( 1 ) );
		}

		/// <summary>
		/// UpdateLayout runs first so the scroll extent includes text just added; Double.MaxValue
		/// is then clamped to the bottom offset.
		/// </summary>
		private void ScrollTextBlockToBottom( object sender, EventArgs e )
		{
			_scrollViewer.UpdateLayout();
			_scrollViewer.ScrollToVerticalOffset( Double.MaxValue );
		}

		/// <summary>
		/// In tray mode the close is cancelled and the window is minimized, hidden and followed by
		/// a five-second balloon tip; otherwise the icon is disposed and the whole application
		/// shuts down. base.OnClosing runs in both cases.
		/// </summary>
		protected override void OnClosing( System.ComponentModel.CancelEventArgs e )
		{
			if ( m_minimizeToSystemTray )
			{
				e.Cancel = true;

				WindowState = WindowState.Minimized;

				Hide();

				ShowNotificationTip();
			}
			else
			{
				m_notifyIcon.Dispose();

				System.Windows.Application.Current.Shutdown();
			}

			base.OnClosing( e );
		}

		private void OnAutomaticUpdateFound( Updater sender, AppCastItem update )
		{
			// Dispatcher.Invoke runs the block on the window's UI thread. While a dialog is open,
			// further notifications are ignored.
			Dispatcher.Invoke( () => {
				if ( m_updateDialog==null )
				{
					m_updateDialog = new UpdateDialog( sender, update ) {
						Title = "New Update Available",
						MessageText = String.Format( "Version {0} of PIM Server is now available for download.", update.EnclosureVersion ),
						ReleaseNotesUrl = update.ReleaseNotesUrl,
						Owner = this
					};
					m_updateDialog.Closed += OnUpdateDialogClosed;
					m_updateDialog.Show();
				}
			} );
		}

		void OnUpdateDialogClosed( object sender, EventArgs e )
		{
			// Unhooking and clearing the field lets the next found update open a fresh dialog.
			m_updateDialog.Closed -= OnUpdateDialogClosed;
			m_updateDialog = null;
		}

		/// <summary>
		/// Address of the web portal; setting it enables the portal, reports and settings buttons.
		/// </summary>
		public string PortalUrl
		{
			// Any value, including null or empty, enables the buttons, and nothing disables them
			// again.
			set
			{
				m_portalUrl = value;
				_launchButton.IsEnabled = true;
				_openProductionReportsButton.IsEnabled = true;
				_openSettingsDialogButton.IsEnabled = true;
			}
			get { return m_portalUrl; }
		}

		public event EventHandler Clear;

		#region GUI triggered code

		private void OnLaunchPortal( object sender, EventArgs e )
		{
			// Launches web portal using default web browser.
			try
			{
				// If the URL cannot be started, the exception text is appended to the log and the
				// user is told to browse manually.
				Process.Start( new ProcessStartInfo( PortalUrl ) );
			}
			catch ( Exception ex )
			{
				_textBlock.Text += String.Format( "Unable to open the PIM Portal. Please check your default browser settings.\n{0}", ex );
				MessageBox.Show( "Browse to 'localhost' in your web browser to connect to the Portal. Please check that a default browser is selected.", "Unable to open the Portal" );
			}
		}

		private void OnClear( object sender, EventArgs e )
		{
			// The event is null when nothing has subscribed.
			if(Clear!=null)
			{
				Clear(this, EventArgs.Empty );
			}
		}

		private void OnCopy( object sender, EventArgs e )
		{
			// Clipboard access can fail while another process holds it, so the body is tried up to
			// 10 times with a 10 ms sleep after each failure. Success returns at once, and after
			// ten failures an error box is shown. Because the save prompt sits inside the try, an
			// exception while saving also leads to a retry that copies and asks again.
			for ( int x = 0; x < 10; ++x )
			{
				try
				{
					Clipboard.SetText( _textBlock.Text );

					if ( MessageBox.Show( "PIM Server log copied to clipboard.\nSave to file?", "PIM Server Log", MessageBoxButton.YesNo ) == MessageBoxResult.Yes )
					{
						var saveFileDialog = new SaveFileDialog {
							Filter = "Text file (*.txt)|*.txt",
							AddExtension = true,
						};

						// The dialog starts in Documents\Gardezo\PIM Server only if that folder
						// already exists; otherwise it uses its default.
						if ( Directory.Exists( System.IO.Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.Personal ), "Gardezo", "PIM Server" ) ) )
						{
							saveFileDialog.InitialDirectory = System.IO.Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.Personal ), "Gardezo", "PIM Server" );
						}
						if ( saveFileDialog.ShowDialog() == true )
						{
							File.WriteAllText( saveFileDialog.FileName, _textBlock.Text );
						}
					}
				}
				catch ( Exception )
				{
					// Try up to 10 times, with a delay of 10ms between each try. Then give up with error message.
					Thread.Sleep( 10 );
					continue;
				}
				return;
			}
			MessageBox.Show( "Error copying text to the clipboard. Please try again." );
		}

		private void OnOpenProductionReports( object sender, MouseButtonEventArgs e )
		{
			// Launches reports folder as defined in configuration file.

			try
			{
				// CreateDirectory does nothing when the folder exists and otherwise creates the
				// full path, so Explorer always has a folder to open; failures are logged and
				// reported.
				Directory.CreateDirectory( m_pimServer.SystemConfiguration.ReportsFolder );

				Process.Start( "explorer", m_pimServer.SystemConfiguration.ReportsFolder );
			}
			catch ( Exception ex )
			{
				_textBlock.Text += String.Format( "Unable to access reports folder.\n{0}", ex );
				MessageBox.Show( "Unable to access reports folder. Please check the location of the folder in the settings menu and your permissions to access the folder" );
			}
		}

		private void OnOpenSettingsDialog( object sender, MouseButtonEventArgs e )
		{
			// Opens modally, owned by this window, with the server and this window passed in.
			SettingsDialog dialog = new SettingsDialog( m_pimServer, this );
			dialog.Owner = this;
			dialog.ShowDialog();
		}
		#endregion
	}
}
