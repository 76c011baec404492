/*
 * Code-behind for the about settings panel; it only loads the panel's XAML layout.
 */
using System.Windows.Controls;

namespace Gardezo.UnifyWindows.SettingsPanels
{
    /// <summary>
    /// Interaction logic for AboutSettingsPanel.xaml
    /// </summary>
    public partial class AboutSettingsPanel : UserControl
    {
        public AboutSettingsPanel()
        {
            InitializeComponent();
        }
    }
}
