/*
 * Code-behind for the account settings panel; it only loads the panel's XAML layout.
 */
using System.Windows.Controls;

namespace Gardezo.UnifyWindows.SettingsPanels
{
    /// <summary>
    /// Interaction logic for AccountSettingsPanel.xaml
    /// </summary>
    public partial class AccountSettingsPanel : UserControl
    {
        public AccountSettingsPanel()
        {
            InitializeComponent();
        }
    }
}
