/*
 * Gives a menu button user control six bindable dependency properties: a main command, a configure
 * command, a text label and its visibility flag, an icon image, and a tooltip string. The
 * code-behind only calls InitializeComponent. It adds no callbacks, validation or logic to these
 * values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Gardezo.UnifyWindows.Controls
{
    public partial class MenuButton : UserControl
    {
        /// <summary>
        /// Both commands default to null, since they are registered without metadata.
        /// </summary>
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register("Command", typeof(ICommand), typeof(MenuButton));
        public static readonly DependencyProperty ConfigureCommandProperty = DependencyProperty.Register("ConfigureCommand", typeof(ICommand), typeof(MenuButton));
        /// <summary>
        /// Text defaults to an empty string rather than null, and IsTextVisible defaults to false,
        /// so the label starts hidden until a caller sets it.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(MenuButton), new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty IsTextVisibleProperty = DependencyProperty.Register("IsTextVisible", typeof(bool), typeof(MenuButton), new PropertyMetadata(false));
        /// <summary>
        /// Icon and Tooltip have no defaults and stay null until set.
        /// </summary>
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(ImageSource), typeof(MenuButton));
        public static readonly DependencyProperty TooltipProperty = DependencyProperty.Register("Tooltip", typeof(string), typeof(MenuButton));

        public MenuButton()
        {
            InitializeComponent();
        }

        public ICommand Command {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public ICommand ConfigureCommand {
            get { return (ICommand)GetValue(ConfigureCommandProperty); }
            set { SetValue(ConfigureCommandProperty, value); }
        }

        public string Text {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public bool IsTextVisible {
            get { return (bool)GetValue(IsTextVisibleProperty); }
            set { SetValue(IsTextVisibleProperty, value); }
        }

        public ImageSource Icon {
            get { return (ImageSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        public string Tooltip {
            get { return (string)GetValue(TooltipProperty); }
            set { SetValue(TooltipProperty, value); }
        }
    }
}
