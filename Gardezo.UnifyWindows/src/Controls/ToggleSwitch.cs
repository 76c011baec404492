using System.Windows.Controls.Primitives;

namespace Gardezo.UnifyWindows.Controls
{
    /// <summary>
    /// An on/off switch: a toggle button whose state is a plain bool.
    /// </summary>
    public class ToggleSwitch : ToggleButton
    {
        public new bool IsChecked
        {
            get => base.IsChecked == true;
            set => base.IsChecked = value;
        }
    }
}
