/*
 * Binds a window to a channel view model, places it from the saved limits-dialog info, and then
 * writes each DialogInfo reported by its DialogInfoManager back to the app state. The saved info
 * is read before the manager is created and subscribed, so restoring the position never runs the
 * change handler.
 */
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Gardezo.UnifyWindows.Dialogs
{
    /// <summary>
    /// Interaction logic for LimitsConfigurationDialog.xaml
    /// </summary>
    public partial class LimitsConfigurationDialog : Window
    {
        DialogInfoManager m_dialogInfoManager = null;

        public LimitsConfigurationDialog(ChannelViewModel vm)
        {
            InitializeComponent();

            this.DataContext = vm;

            //
            // Must get this now before subscribing to changes in order to avoid deadlock
            // when the event handler attempts to get the Limits Configuration dialog info.
            //
            ApplyDialogInfo(AppResources.ConfigurationManager.AppState.LimitsConfigurationDialogInfo);

            m_dialogInfoManager = new DialogInfoManager(this);
            m_dialogInfoManager.Changed += OnDialogInfoChanged;
        }

        private void ApplyDialogInfo(Gardezo.UnifyShared.DialogInfo info)
        {
            if (info != null)
            {
                // Clamps the saved X so the whole window width stays inside the virtual screen;
                // with a screen from 0 to 1920 and Width 400, X 1800 gives 1520 and X -50 gives 0.
                this.Left = Math.Max(SystemParameters.VirtualScreenLeft, Math.Min(info.X, SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - this.Width));
                this.Top = Math.Max(SystemParameters.VirtualScreenTop, Math.Min(info.Y, SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 64));
            }
            else
            {
                this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            }
        }

        private void OnDialogInfoChanged(object sender, DialogInfo e)
        {
            // This window keeps no expander state, so Extras is always stored as an empty list.
            e.Extras = new System.Collections.Generic.List<string>();
            AppResources.ConfigurationManager.AppState.LimitsConfigurationDialogInfo = e;
        }

        private void OnDoneClicked(object sender, RoutedEventArgs e)
        {
            FocusManager.SetFocusedElement(this, null);
        }
    }
}
