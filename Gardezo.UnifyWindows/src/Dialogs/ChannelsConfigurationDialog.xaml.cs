/*
 * Opens the channel configuration window bound to a ModeViewModel and restores its position from
 * AppState.ChannelsConfigurationDialogInfo. The position is clamped to the virtual screen in the
 * same way as the other dialogs, or the window is centred on its owner when nothing has been
 * saved. Each Changed event from the DialogInfoManager replaces that saved slot.
 */
using System;
using System.Windows;
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.ViewModels;

namespace Gardezo.UnifyWindows.Dialogs
{
    public partial class ChannelsConfigurationDialog : Window
    {
        private DialogInfoManager m_dialogInfoManager;

        public ChannelsConfigurationDialog(ModeViewModel vm)
        {
            InitializeComponent();
            this.DataContext = vm;
            ApplyDialogInfo(AppResources.ConfigurationManager.AppState.ChannelsConfigurationDialogInfo);
            m_dialogInfoManager = new DialogInfoManager(this);
            m_dialogInfoManager.Changed += OnDialogInfoChanged;
        }

        private void ApplyDialogInfo(DialogInfo info)
        {
            if (info != null) {
                // The clamp uses the window's current width, which at this point comes from the
                // XAML, so that the right edge stays on the screen.
                this.Left = Math.Max(SystemParameters.VirtualScreenLeft, Math.Min(info.X, SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - this.Width));
                // Only the top 64 units are kept above the bottom of the screen, so a window saved
                // lower than that is pulled up.
                this.Top = Math.Max(SystemParameters.VirtualScreenTop, Math.Min(info.Y, SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 64));
            } else {
                this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            }
        }

        private void OnDialogInfoChanged(object sender, DialogInfo e)
        {
            AppResources.ConfigurationManager.AppState.ChannelsConfigurationDialogInfo = e;
        }
    }
}
