/*
 * Builds a modal-style message window that records which choice closed it in MessageBoxResult. The
 * constructor loads the markup, sets the button layout to OK, and gives each of the four buttons a
 * command that stores its result and closes the window. The MessageBoxType setter chooses which
 * buttons are visible and which one starts focused. An optional input box maps Escape and Enter to
 * the result that fits the current layout. The window also exposes its message text, button
 * captions and input text by reading and writing the named elements directly.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Gardezo.UnifyWindows.Controls
{
    public partial class SimpleMessageBox : Window
    {
        /// <summary>
        /// Backing field for MessageBoxType. Writing it directly changes what Escape and Enter
        /// return, but skips the setter's visibility and focus updates.
        /// </summary>
        protected MessageBoxButton m_messageBoxType;
        
        public SimpleMessageBox()
        {
            InitializeComponent();

            // These assignments must come after InitializeComponent, because the MessageBoxType
            // setter touches the named buttons. MessageBoxResult starts as None, so a window
            // closed any other way reports None.
            MessageBoxType = MessageBoxButton.OK;
            MessageBoxResult = MessageBoxResult.None;

            // Each button stores its own result before calling Close, so the value is already set
            // when code that waited on the window reads it.
            m_okButton.Command = new GalaSoft.MvvmLight.Command.RelayCommand(()=>
            {
                MessageBoxResult = MessageBoxResult.OK;
                Close();
            });

            m_cancelButton.Command = new GalaSoft.MvvmLight.Command.RelayCommand(()=>
            {
                MessageBoxResult = MessageBoxResult.Cancel;
                Close();
            });

            m_yesButton.Command = new GalaSoft.MvvmLight.Command.RelayCommand(()=>
            {
                MessageBoxResult = MessageBoxResult.Yes;
                Close();
            });

            m_noButton.Command = new GalaSoft.MvvmLight.Command.RelayCommand(()=>
            {
                MessageBoxResult = MessageBoxResult.No;
                Close();
            });

            // Attached only to the input box, so Escape and Enter are handled here only while
            // keyboard focus is inside it. Other keys reach the box normally.
            m_textbox.PreviewKeyDown += (s, e) =>
            {
                switch (e.Key)
                {
                    // Escape maps to the cancelling choice of the current layout: OK for OK alone,
                    // Cancel where a Cancel button exists, and No for YesNo. An unrecognised
                    // layout throws before the window closes.
                    case System.Windows.Input.Key.Escape:
                        switch (m_messageBoxType)
                        {
                            case MessageBoxButton.OK:
                                MessageBoxResult = MessageBoxResult.OK;
                                break;
                            case MessageBoxButton.OKCancel:
                            case MessageBoxButton.YesNoCancel:
                                MessageBoxResult = MessageBoxResult.Cancel;
                                break;
                            case MessageBoxButton.YesNo:
                                MessageBoxResult = MessageBoxResult.No;
                                break;
                            default:
                                throw new InvalidOperationException();
                        }
                        Close();
                        break;
                    // Enter maps to the affirmative choice: OK for the two OK layouts and Yes for
                    // the two Yes layouts.
                    case System.Windows.Input.Key.Enter:
                        switch (m_messageBoxType)
                        {
                            case MessageBoxButton.OK:
                            case MessageBoxButton.OKCancel:
                                MessageBoxResult = MessageBoxResult.OK;
                                break;
                            case MessageBoxButton.YesNo:
                            case MessageBoxButton.YesNoCancel:
                                MessageBoxResult = MessageBoxResult.Yes;
                                break;
                            default:
                                throw new InvalidOperationException();
                        }
                        Close();
                        break;
                }
            };
        }

        /// <summary>
        /// Besides showing the matching buttons, the setter gives default focus to the least
        /// committing visible button: OK, Cancel, No and Cancel for the four layouts in order. Any
        /// other enum value throws after the field has already been stored.
        /// </summary>
        public MessageBoxButton MessageBoxType
        {
            get { return m_messageBoxType; }
            set
            {
                m_messageBoxType = value;
                switch (m_messageBoxType)
                {
                    case MessageBoxButton.OK:
                        m_yesButton.Visibility = Visibility.Collapsed;
                        m_noButton.Visibility = Visibility.Collapsed;
                        m_okButton.Visibility = Visibility.Visible;
                        m_cancelButton.Visibility = Visibility.Collapsed;
                        FocusManager.SetFocusedElement(this, m_okButton);
                        break;
                    case MessageBoxButton.OKCancel:
                        m_yesButton.Visibility = Visibility.Collapsed;
                        m_noButton.Visibility = Visibility.Collapsed;
                        m_okButton.Visibility = Visibility.Visible;
                        m_cancelButton.Visibility = Visibility.Visible;
                        FocusManager.SetFocusedElement(this, m_cancelButton);
                        break;
                    case MessageBoxButton.YesNo:
                        m_yesButton.Visibility = Visibility.Visible;
                        m_noButton.Visibility = Visibility.Visible;
                        m_okButton.Visibility = Visibility.Collapsed;
                        m_cancelButton.Visibility = Visibility.Collapsed;
                        FocusManager.SetFocusedElement(this, m_noButton);
                        break;
                    case MessageBoxButton.YesNoCancel:
                        m_yesButton.Visibility = Visibility.Visible;
                        m_noButton.Visibility = Visibility.Visible;
                        m_okButton.Visibility = Visibility.Collapsed;
                        m_cancelButton.Visibility = Visibility.Visible;
                        FocusManager.SetFocusedElement(this, m_cancelButton);
                        break;
                    default:
                        throw new InvalidOperationException();
                }
            }
        }

        public string MessageText
        {
            get { return m_messageText.Text; }
            set { m_messageText.Text = value; }
        }

        public string YesButtonText
        {
            get { return m_yesButton.Content.ToString(); }
            set { m_yesButton.Content = value; }
        }

        public string NoButtonText
        {
            get { return m_noButton.Content.ToString(); }
            set { m_noButton.Content = value; }
        }

        public string OkButtonText
        {
            get { return m_okButton.Content.ToString(); }
            set { m_okButton.Content = value; }
        }

        public string CancelButtonText
        {
            get { return m_cancelButton.Content.ToString(); }
            set { m_cancelButton.Content = value; }
        }

        /// <summary>
        /// Showing the box moves focus into it and overrides the button focus chosen by
        /// MessageBoxType. Set this after MessageBoxType for the input box to keep focus.
        /// </summary>
        public bool ShowTextBox
        {
            get { return m_textbox.Visibility == Visibility.Visible; }
            set
            {
                m_textbox.Visibility = value ? Visibility.Visible : Visibility.Collapsed;

                if (value)
                {
                    FocusManager.SetFocusedElement(this, m_textbox);
                }
            }
        }

        public string TextBoxInput { 
            get => m_textbox.Text;
            set
            {
                m_textbox.Text = value;
            }
        }

        /// <summary>
        /// Only this class and subclasses can set it; callers read it once the window has closed.
        /// </summary>
        public MessageBoxResult MessageBoxResult { get; protected set; }
    }
}
