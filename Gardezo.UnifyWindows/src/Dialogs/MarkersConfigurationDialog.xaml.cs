/*
 * Shows a marker settings window for a channel view model, restoring its saved position and the
 * open or closed state of its marker expander. A DialogInfoManager reports changes, and toggling
 * the expander also fires that manager's change handler, so the expander state is saved along with
 * the window info. On each change the handler rewrites Extras as the names of expanded expanders
 * and stores the info in the app state.
 */
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Gardezo.UnifyWindows.Dialogs
{
    /// <summary>
    /// Interaction logic for MarkersConfigurationDialog.xaml
    /// </summary>
    public partial class MarkersConfigurationDialog : Window
    {
        DialogInfoManager m_dialogInfoManager = null;

        public MarkersConfigurationDialog(ChannelViewModel vm)
        {
            InitializeComponent();

            this.DataContext = vm;

            //
            // Must get this now before subscribing to changes in order to avoid deadlock
            // when the event handler attempts to get the Markers Configuration dialog info.
            //
            ApplyDialogInfo(AppResources.ConfigurationManager.AppState.MarkersConfigurationDialogInfo);

            m_dialogInfoManager = new DialogInfoManager(this);
            m_dialogInfoManager.Changed += OnDialogInfoChanged;
            DependencyPropertyDescriptor.FromProperty(Expander.IsExpandedProperty, typeof(Expander)).AddValueChanged(m_markerExpander, m_dialogInfoManager.FireChangedHandler);
        }

        private void ApplyDialogInfo(Gardezo.UnifyShared.DialogInfo info)
        {
            if (info != null)
            {
                this.Left = Math.Max(SystemParameters.VirtualScreenLeft, Math.Min(info.X, SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - this.Width));
                // Top may not go above the virtual screen and stays at least 64 units above its
                // bottom edge; with height 1080, a saved Y of 1100 becomes 1016.
                this.Top = Math.Max(SystemParameters.VirtualScreenTop, Math.Min(info.Y, SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 64));

                // Extras holds expander names; the expander opens only if its Name is listed.
                var expandersExpanded = new System.Collections.Generic.HashSet<string>(info.Extras);
                m_markerExpander.IsExpanded = expandersExpanded.Contains(m_markerExpander.Name);
            }
            else
            {
                this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            }
        }

        private void OnDialogInfoChanged(object sender, DialogInfo e)
        {
            var expandersExpanded = new System.Collections.Generic.List<string>();
            if (m_markerExpander.IsExpanded) expandersExpanded.Add(m_markerExpander.Name);
            e.Extras = expandersExpanded;
            AppResources.ConfigurationManager.AppState.MarkersConfigurationDialogInfo = e;
        }
    }
}
