/*
 * Pressing Enter in the create-tag text box runs the create-tag button's command with a null
 * parameter, the same as clicking the button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Gardezo.UnifyWindows.Views
{
    /// <summary>
    /// Interaction logic for TagsPaneView.xaml
    /// </summary>
    public partial class TagsPaneView : UserControl
    {
        public TagsPaneView()
        {
            InitializeComponent();
            m_createTagTextBox.KeyUp += OnCreateTagTextBoxKeyUp;
        }

        /// <summary>
        /// Runs on key release, and only when the command's CanExecute allows it for a null
        /// parameter.
        /// </summary>
        private void OnCreateTagTextBoxKeyUp(object sender, KeyEventArgs e)
        {
            //enter
            if (Key.Enter == e.Key &&
                m_createTagButton.Command.CanExecute(null))
            {
                m_createTagButton.Command.Execute(null);
            }
        }
    }
}
