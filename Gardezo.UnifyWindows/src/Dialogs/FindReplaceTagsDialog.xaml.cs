using System;
using System.Windows;
using System.Windows.Input;
using Gardezo.UnifyShared.ViewModels;

namespace Gardezo.UnifyWindows.Dialogs
{
    public partial class FindReplaceTagsDialog : Window
    {
        private readonly FindReplaceTagsViewModel m_vm;

        public FindReplaceTagsDialog(FindReplaceTagsViewModel vm)
        {
            InitializeComponent();
            this.m_vm = vm;
            DataContext = vm;

            // We can't rely on binding to tell
            // us when to close the dialog
            //
            // Instead, listen for an event from the viewmodel to
            // request that the dialog close
            m_vm.RequestClose += OnRequestClose;
            this.Loaded += (s, e) => this.m_findComboBox.Focus();
        }

        private void OnRequestClose(object sender, EventArgs e)
        {
            // Unsubscribing before Close lets the view model drop its reference to this window,
            // and a repeated request cannot close it twice.
            m_vm.RequestClose -= OnRequestClose;
            this.Close();
        }

        // We need to catch keystrokes coming from the Replace
        // textbox because the Find textbox will listen to
        // its own keystrokes independently
        private void OnTextBoxKeyUp(object sender, KeyEventArgs e)
        {
            // Enter only replaces when the command allows it; Escape always runs cancel, which is
            // expected to raise RequestClose.
            switch (e.Key) {
                case Key.Enter:
                    if (m_vm.ReplaceCommand.CanExecute(null)) {
                        m_vm.ReplaceCommand.Execute(null);
                    }
                    break;
                case Key.Escape:
                    m_vm.CancelCommand.Execute(null);
                    break;
            }
        }
    }
}
