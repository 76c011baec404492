/*
 * Builds the whole dialog in code. The constructor stacks one button per choice text, then the
 * destructive button, then the cancel button. A click on a choice stores that choice's text and
 * closes the window. Cancel, or Escape through IsCancel, closes the window without setting a
 * result.
 */
using System.Windows;
using System.Windows.Controls;

namespace Gardezo.UnifyWindows.Controls
{
    /// <summary>
    /// A choice between several buttons: TaskDialogResult is the text of the button clicked (the
    /// destructive one included), or null when cancelled or closed.
    /// </summary>
    public class SimpleTaskDialog : Window
    {
        readonly StackPanel m_panel = new StackPanel();
        /// <summary>
        /// Hidden until DestructiveCommand is given text. Setting it back to null hides it again.
        /// </summary>
        readonly Button m_destructiveButton = new Button { Visibility = Visibility.Collapsed };
        readonly Button m_cancelButton = new Button { IsCancel = true };

        public SimpleTaskDialog(params string[] buttons)
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Content = m_panel;

            // A null array gives a dialog with only the destructive and cancel buttons.
            foreach (string text in buttons ?? new string[0])
            {
                m_panel.Children.Add(CreateChoice(text));
            }
            // Reads the button's content at click time, so the result is whatever
            // DestructiveCommand was last set to.
            m_destructiveButton.Click += (s, e) => Choose((string)m_destructiveButton.Content);
            m_panel.Children.Add(m_destructiveButton);
            m_cancelButton.Click += (s, e) => Close();
            m_panel.Children.Add(m_cancelButton);
        }

        public string TaskDialogResult { get; private set; }

        public string DestructiveCommand
        {
            get => (string)m_destructiveButton.Content;
            set
            {
                m_destructiveButton.Content = value;
                m_destructiveButton.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public string CancelText
        {
            get => (string)m_cancelButton.Content;
            set => m_cancelButton.Content = value;
        }

        Button CreateChoice(string text)
        {
            var button = new Button { Content = text };
            // Captures the original text, so the result is that string whatever the button later
            // shows.
            button.Click += (s, e) => Choose(text);
            return button;
        }

        void Choose(string text)
        {
            TaskDialogResult = text;
            Close();
        }
    }
}
