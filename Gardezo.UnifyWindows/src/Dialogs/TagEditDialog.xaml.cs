/*
 * Asks for one line of text in a modal window, starting from the caller's text. The caller's
 * optional Validate function sets whether the Save button is enabled; Save, or Enter while it is
 * enabled, sets DialogResult to true and closes, and Escape closes with false. TextResult then
 * gives the entered text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Gardezo.UnifyShared;

namespace Gardezo.UnifyWindows.Dialogs
{
    /// <summary>
    /// Interaction logic for TagEditDialog.xaml
    /// </summary>
    public partial class TagEditDialog : Window
    {
        ViewModel m_vm;

        public TagEditDialog(string initialText)
        {
            InitializeComponent();

            m_vm = new ViewModel() { Text = initialText };
            m_vm.SaveCommand = new RelayCommand(() => { this.DialogResult = true; this.Close(); });
            this.DataContext = m_vm;

            MainTextBox.GotKeyboardFocus += MainTextBox_GotKeyboardFocus;

            // Runs the TextChanged check once; it does nothing while Validate is still null.
            OnMainTextBoxTextChanged(this, null);
        }

        public bool UpdateReports { get { return m_updateReports.IsChecked; } }
        public bool UpdateReportsVisible
        {
            // IsVisible is also false while this window itself is not shown, so the getter can
            // differ from the value last set.
            get { return m_updateReportsDock.IsVisible; }
            set { m_updateReportsDock.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Selects all text on focus so typing replaces the initial text.
        /// </summary>
        private void MainTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            (sender as TextBox).SelectAll();
        }

        public string TextResult { get { return m_vm.Text; } }

        private void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    // Both checks must pass, so Enter respects the Validate result shown on the
                    // Save button.
                    if (m_vm.SaveCommand.CanExecute(null) && m_saveBtn.IsEnabled)
                    {
                        m_vm.SaveCommand.Execute(null);
                    }
                    break;
                case Key.Escape:
                    this.DialogResult = false;
                    this.Close();
                    break;
            }
        }

        private void OnMainTextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.Validate != null)
            {
                var valid = this.Validate();
                m_saveBtn.IsEnabled = valid;
            }
        }

        public Func<bool> Validate { get; set; }

        private class ViewModel : ViewModelBase
        {
            public string Text { get; set; }
            public RelayCommand SaveCommand { get; set; }
        }
    }
}
