using GalaSoft.MvvmLight.Command;
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.ViewModels;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Gardezo.UnifyWindows.Views
{
    /// <summary>
    /// Interaction logic for NotificationsView.xaml
    /// </summary>
    public partial class NotificationsView : UserControl
    {
        /// <summary>
        /// Static so the one command is shared by every NotificationsView instance and is reachable
        /// from item templates.
        /// </summary>
        public static RelayCommand<NotificationViewModel> CopyNotificationTextCommand { get; protected set; }

        static NotificationsView()
        {
            CopyNotificationTextCommand = new RelayCommand<NotificationViewModel>((vm) => {
                const int copyMaxAttempts = 10; // Attempt 10 Times to copy
                int i = 0;
                // The clipboard can be held by another process, so SetText is retried up to 10
                // times, 10 ms apart, which gives roughly 100 ms in all.
                while (i < copyMaxAttempts)
                {
                    try
                    {
                        // Title, summary and details are copied on separate lines, for example
                        // "T\r\nS\r\nD" on Windows.
                        Clipboard.SetText(string.Format(@"{0}{3}{1}{3}{2}", vm.Title, vm.Summary, vm.Details, Environment.NewLine));
                        // Returns on the first success; all exceptions from SetText are swallowed
                        // until the attempts run out.
                        return;
                    }
                    catch
                    {
                    }
                    Thread.Sleep(10); // Wait 0.01s between attempts
                    i++;
                }
                // Raised only after all ten attempts have failed.
                throw new ApplicationException("Error copying notification text to the clipboard. The clipboard is currently in use by another application");
            });
        }

        /// <summary>
        /// Private data member for the NotificationsView's ViewModel
        /// </summary>
        private NotificationsViewModel m_vm;

        /// <summary>
        /// Constructor
        /// </summary>
        public NotificationsView()
        {
            // DataContext is read right after InitializeComponent, so m_vm is null unless a
            // context was already set or inherited by this point.
            InitializeComponent();

            // Get reference to NotificationsView's ViewModel
            m_vm = DataContext as NotificationsViewModel;
        }

        /// <summary>
        /// Fires OnCreatedRelative change to update the humanized time
        /// </summary>
        private void OnToolTipOpening(object sender, ToolTipEventArgs e)
        {
            ((NotificationViewModel)((ContentPresenter)e.Source).Content).FireCreatedRelativePropertyChanged();
        }
    }
}
