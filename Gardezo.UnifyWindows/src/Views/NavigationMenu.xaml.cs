using GalaSoft.MvvmLight.Messaging;
using Gardezo.UnifyShared.ViewModels;
using Gardezo.UnifyWindows.Dialogs;
using System.Windows;
using System.Windows.Controls;

namespace Gardezo.UnifyWindows.Views
{
    /// <summary>
    /// Interaction logic for NavigationMenu.xaml
    /// </summary>
    public partial class NavigationMenu : UserControl
    {

        /// <summary>
        /// public constructor
        /// </summary>
        public NavigationMenu()
        {
            // No code-behind logic; the menu is defined entirely in markup.
            InitializeComponent();
        }

    }
}
