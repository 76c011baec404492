/*
 * Code-behind for the units settings panel; it only loads the panel's XAML layout.
 */
using System.Windows.Controls;

namespace Gardezo.UnifyWindows.SettingsPanels
{
    /// <summary>
    /// Interaction logic for UnitsSettingsPanel.xaml
    /// </summary>
    public partial class UnitsSettingsPanel : UserControl
    {
        public UnitsSettingsPanel()
        {
            InitializeComponent();
        }
    }
}
