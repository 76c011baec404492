/*
 * Edits one report item through a ReportItemEditViewModel and turns the view model's events into
 * window actions. Window placement, size and maximized state are restored from saved app state
 * before the DialogInfoManager is subscribed, and each later change is saved back with the current
 * maximized state. Requests for traces, markers and limits each open at most one modeless child
 * window owned by this editor, while a tag edit request opens a modal TagEditDialog. Closing asks
 * whether to save unsaved changes, and once closed the handlers are detached and the view model is
 * disposed.
 */
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Linq;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight.Command;
using Gardezo.UnifyWindows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Resources;

namespace Gardezo.UnifyWindows.Dialogs
{
    /// <summary>
    /// Interaction logic for ReportItemEditDialog.xaml
    /// </summary>
    public partial class ReportItemEditDialog : Window
    {
        private Gardezo.UnifyShared.ViewModels.ReportItemEditViewModel m_vm = null;
        DialogInfoManager m_dialogInfoManager = null;
        /// <summary>
        /// Each child dialog field is null while that dialog is not open; its Closed handler resets
        /// it, which is how the request handlers know whether to create a new dialog or just focus
        /// the open one.
        /// </summary>
        TracesConfigurationDialog m_tracesDialog = null;
        MarkersConfigurationDialog m_markersDialog = null;
        LimitsConfigurationDialog m_limitsDialog = null;
        TagEditDialog m_editTagDialog = null;

        public ReportItemEditDialog(Gardezo.UnifyShared.ViewModels.ReportItemEditViewModel vm)
        {
            InitializeComponent();

            this.DataContext = m_vm = vm;

            this.Closed += OnClosed;

            //
            // Must get this now before subscribing to changes in order to avoid deadlock
            // when the event handler attempts to get the ReportItem edit dialog info.
            //
            ApplyDialogInfo(AppResources.ConfigurationManager.AppState.ReportItemEditDialogInfo);

            m_dialogInfoManager = new DialogInfoManager(this);
            m_dialogInfoManager.Changed += OnDialogInfoChanged;

            m_vm.PropertyChanged += OnViewModelPropertyChanged;
            m_vm.CloseRequest += OnCloseRequest;
            m_vm.TracesConfigurationRequest += OnTracesConfigurationRequest;
            m_vm.MarkersConfigurationRequest += OnMarkersConfigurationRequest;
            m_vm.LimitsConfigurationRequest += OnLimitsConfigurationRequest;
            m_vm.TagsViewModel.EditTagRequest += OnEditTagRequest;
        }

        private void ApplyDialogInfo(Gardezo.UnifyShared.DialogInfo info)
        {
            if (info != null)
            {
                // Left is clamped with the window width in effect before the saved Width is
                // applied below; for a 1920-wide virtual screen and Width 800, a saved X of 1500
                // becomes 1120.
                this.Left = Math.Max(SystemParameters.VirtualScreenLeft, Math.Min(info.X, SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - this.Width));
                this.Top = Math.Max(SystemParameters.VirtualScreenTop, Math.Min(info.Y, SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 64));
                this.Width = info.Width;
                this.Height = info.Height;

                // Only the maximized state is restored; any other saved state leaves WindowState
                // as it is.
                if (info.State == DialogInfo.DialogState.Maximized)
                {
                    this.WindowState = WindowState.Maximized;
                }
            }
            else
            {
                this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            }
        }

        private void OnDialogInfoChanged(object sender, DialogInfo e)
        {
            // The state is read from the window at the moment of the change, so the saved info
            // records whether the editor was maximized.
            e.State = WindowState == WindowState.Maximized ? DialogInfo.DialogState.Maximized : DialogInfo.DialogState.Normal;
            AppResources.ConfigurationManager.AppState.ReportItemEditDialogInfo = e;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (m_vm.IsModified)
            {
                SimpleMessageBox mb = new SimpleMessageBox()
                {
                    Title = Strings.T("UnsavedChanges"),
                    MessageText = Strings.T("Reports_ItemUnsavedChanges_SaveConfirmation"),
                    MessageBoxType = MessageBoxButton.YesNoCancel,
                    YesButtonText = Strings.T("Save"),
                    NoButtonText = Strings.T("DontSave"),
                    CancelButtonText = Strings.T("Cancel"),
                    Owner = this,
                };

                mb.ShowDialog();

                // Yes saves and lets the close go on, No closes without saving, and Cancel sets
                // e.Cancel so the window stays open; any other result throws.
                switch (mb.MessageBoxResult)
                {
                    case MessageBoxResult.Yes:
                        m_vm.Save();
                        break;

                    case MessageBoxResult.No:
                        break;

                    case MessageBoxResult.Cancel:
                        e.Cancel = true;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException("Invalid MessageBoxResult: {0}", mb.MessageBoxResult.ToString());
                }
            }

            base.OnClosing(e);
        }

        private void OnClosed(object sender, EventArgs e)
        {
            m_vm.PropertyChanged -= OnViewModelPropertyChanged;
            m_vm.MarkersConfigurationRequest -= OnMarkersConfigurationRequest;
            m_vm.TracesConfigurationRequest -= OnTracesConfigurationRequest;
            m_vm.CloseRequest -= OnCloseRequest;
            // This runs only after closing has gone ahead, so a cancelled close never disposes the
            // view model.
            m_vm.Dispose();
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e?.PropertyName == "Channel")
            {
                // Invoke runs the rebind synchronously on the main thread whichever thread raised
                // the event, so the channel view shows the new channel.
                AppResources.MainThreadDispatcher.Invoke(() => m_channelView.DataContext = m_vm.Channel);
            }
        }

        private void OnCloseRequest(object sender, EventArgs e)
        {
            this.Close();
        }

        private void OnImageClicked(object sender, RoutedEventArgs e)
        {
            // ImageSource is handled as either a file path, shown through the app's file viewer,
            // or raw image bytes; any other value does nothing.
            var imgsrc = m_vm.ImageSource;
            if (imgsrc is string)
            {
                AppResources.FileViewer.View(null, imgsrc as string);
            }
            else if (imgsrc is byte[])
            {
                // The bytes are written to a temporary path ending in .png and opened with the
                // shell's default handler; any write or launch error is ignored.
                string filename = System.IO.Path.GetTempFileName() + ".png";
                try
                {
                    File.WriteAllBytes(filename, imgsrc as byte[]);
                    Process.Start(new ProcessStartInfo(filename) { UseShellExecute = true });
                }
                catch { }
            }
        }

        private void OnTracesConfigurationRequest(object sender, EventArgs e)
        {
            // A second request while the dialog is open just focuses it instead of opening
            // another.
            if (m_tracesDialog == null)
            {
                m_tracesDialog = new TracesConfigurationDialog(m_vm.Channel);
                m_tracesDialog.Owner = this;
                m_tracesDialog.Closed += (s, ev) => { m_tracesDialog = null; };
                m_tracesDialog.Show();
            }
            else
            {
                m_tracesDialog.Focus();
            }
        }

        private void OnMarkersConfigurationRequest(object sender, EventArgs e)
        {
            if (m_markersDialog == null)
            {
                m_markersDialog = new MarkersConfigurationDialog(m_vm.Channel);
                m_markersDialog.Owner = this;
                m_markersDialog.Closed += (s, ev) => { m_markersDialog = null; };
                m_markersDialog.Show();
            }
            else
            {
                m_markersDialog.Focus();
            }
        }

        private void OnLimitsConfigurationRequest(object sender, EventArgs e)
        {
            if (m_limitsDialog == null)
            {
                m_limitsDialog = new LimitsConfigurationDialog(m_vm.Channel);
                m_limitsDialog.Owner = this;
                m_limitsDialog.Closed += (s, ev) => { m_limitsDialog = null; };
                m_limitsDialog.Show();
            }
            else
            {
                m_limitsDialog.Focus();
            }
        }

        private void OnEditTagRequest(object sender, GalaSoft.MvvmLight.Messaging.NotificationMessageAction<string> e)
        {
            m_editTagDialog = new TagEditDialog(e.Notification)
            {
                Title = Strings.T("EditTag"),
                Validate = () =>
                {
                    // Save is enabled only for a nonblank name that differs from the current tag
                    // and from every other tag; with current tag Alpha and tags Alpha and Beta,
                    // Beta and Alpha are rejected and Gamma is accepted.
                    var empty = string.IsNullOrWhiteSpace(m_editTagDialog.TextResult);
                    var otherExists = m_editTagDialog.TextResult != e.Notification && AppResources.ConfigurationManager.UserState.Tagset.Any(s => s.Equals(m_editTagDialog.TextResult));
                    var same = m_editTagDialog.TextResult == e.Notification;
                    return !empty && !otherExists && !same;
                },
                UpdateReportsVisible = false,
            };
            m_editTagDialog.Closing += (s, a) =>
            {
                // The callback receives the new text only when the dialog closed with a true
                // DialogResult, as the Save command sets; Escape and other closes do not call it.
                if (m_editTagDialog.DialogResult.GetValueOrDefault()) e.Execute(m_editTagDialog.TextResult);
            };
            m_editTagDialog.ShowActivated = true;
            // The tag dialog is owned by the main window, not by this editor, and ShowDialog
            // blocks until it closes.
            m_editTagDialog.Owner = Application.Current.MainWindow;
            m_editTagDialog.ShowDialog();
        }
    }
}
