/*
 * Code-behind for the reports settings panel; it only loads the panel's XAML layout.
 */
using System.Windows.Controls;

namespace Gardezo.UnifyWindows.SettingsPanels
{
    /// <summary>
    /// Interaction logic for ReportsSettingsPanel.xaml
    /// </summary>
    public partial class ReportsSettingsPanel : UserControl
    {
        public ReportsSettingsPanel()
        {
            InitializeComponent();
        }
    }
}
