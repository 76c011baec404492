/*
 * Opens an info window that takes its saved position and size from
 * AppState.ConnectionDiagramDialogInfo. A DialogInfoManager writes later changes back to that same
 * slot. Any key press or mouse press closes the window.
 */
using System;
using System.Windows;
using Gardezo.UnifyShared;

namespace Gardezo.UnifyWindows.Dialogs
{
    public partial class InfoDialog : Window
    {
        private DialogInfoManager m_dialogInfoManager;

        public InfoDialog()
        {
            InitializeComponent();
            ApplyDialogInfo(AppResources.ConfigurationManager.AppState.ConnectionDiagramDialogInfo);
            // KeyDown and MouseDown both close the window, so any click inside it dismisses it.
            KeyDown += (s, e) => this.Close();
            MouseDown += (s, e) => this.Close();
            m_dialogInfoManager = new DialogInfoManager(this);
            m_dialogInfoManager.Changed += OnDialogInfoChanged;
        }

        private void ApplyDialogInfo(DialogInfo info)
        {
            if (info != null) {
                // Left is clamped against the width the window has before the saved Width is
                // applied two lines below. A saved width larger than that starting width can
                // therefore still run past the right edge.
                this.Left = Math.Max(SystemParameters.VirtualScreenLeft, Math.Min(info.X, SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - this.Width));
                this.Top = Math.Max(SystemParameters.VirtualScreenTop, Math.Min(info.Y, SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 64));
                // Unlike the other dialogs, the saved size is restored here as well as the
                // position.
                this.Width = info.Width;
                this.Height = info.Height;
            } else {
                this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            }
        }

        private void OnDialogInfoChanged(object sender, DialogInfo e)
        {
            AppResources.ConfigurationManager.AppState.ConnectionDiagramDialogInfo = e;
        }
    }
}
