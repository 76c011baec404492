/*
 * Shows a trace hold settings window for one trace view model, placing it from the saved
 * trace-hold dialog info or centering it on its owner when none is saved. Each DialogInfo its
 * DialogInfoManager reports is stored in the app state as received, with no Extras or State set
 * here.
 */
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;


namespace Gardezo.UnifyWindows.Dialogs
{
    /// <summary>
    /// Interaction logic for TraceHoldConfigurationDialog.xaml
    /// </summary>
    public partial class TraceHoldConfigurationDialog : Window
    {
        DialogInfoManager m_dialogInfoManager = null;

        public TraceHoldConfigurationDialog(TraceViewModel vm)
        {
            InitializeComponent();

            this.DataContext = vm;

            //
            // Must get this now before subscribing to changes in order to avoid deadlock
            // when the event handler attempts to get the TraceHold Configuration dialog info.
            //
            ApplyDialogInfo(AppResources.ConfigurationManager.AppState.TraceHoldConfigurationDialogInfo);

            m_dialogInfoManager = new DialogInfoManager(this);
            m_dialogInfoManager.Changed += OnDialogInfoChanged;
        }

        private void ApplyDialogInfo(Gardezo.UnifyShared.DialogInfo info)
        {
            if (info != null)
            {
                // Left stays between the virtual screen's left edge and the point where the full
                // width still fits; with a screen from 0 to 1920 and Width 300, X 2000 becomes
                // 1620.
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
            AppResources.ConfigurationManager.AppState.TraceHoldConfigurationDialogInfo = e;
        }
    }
}
