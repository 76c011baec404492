/*
 * Code-behind for the general settings panel. It keeps the TCP API server port box to whole
 * numbers from 1 to 65535 while typing, and resets the box when it is left blank.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Gardezo.UnifyWindows.SettingsPanels
{
    /// <summary>
    /// Interaction logic for GeneralSettingsPanel.xaml
    /// </summary>
    public partial class GeneralSettingsPanel : UserControl
    {
        public GeneralSettingsPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The typed text is first checked alone, which rejects letters and punctuation. The box
        /// text is then rebuilt as it would be after the keystroke, with any selection replaced,
        /// and that result is parsed. Example: "6553" with the caret at the end plus "6" gives
        /// 65536, which is rejected. Selecting everything and typing "0" gives 0, which is also
        /// rejected.
        /// </summary>
        private void TextBox_TcpApiServerPort_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            bool acceptInput = uint.TryParse(e.Text, out var number);
            if (!acceptInput)
            {
                e.Handled = true;
                return;
            }

            //parse the textbox content including the new character
            var textBox = (TextBox)e.Source;
            var newInsertedText = textBox.Text;
            if (textBox.SelectionLength > 0)
            {
                newInsertedText = newInsertedText.Remove(textBox.SelectionStart, textBox.SelectionLength);
            }
            newInsertedText = newInsertedText.Insert(textBox.SelectionStart, e.Text);

            //check is the new content is a valid TCP port address
            acceptInput = uint.TryParse(newInsertedText, out number);
            if (!acceptInput || number <= 0 || number >= 65536)
            {
                e.Handled = true;
                return;
            }

            e.Handled = false;
        }

        private void TextBox_TcpApiServerPort_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            var tb = (TextBox)sender;
            // Deletions do not pass through PreviewTextInput, so the box can become empty. Leaving
            // it blank resets it to 1, the lowest accepted port.
            if (string.IsNullOrWhiteSpace(tb.Text))
            {
                tb.Text = "1";
            }
        }
    }
}
