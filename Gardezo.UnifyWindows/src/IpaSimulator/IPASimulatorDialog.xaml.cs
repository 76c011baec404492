/*
 * Code-behind that only binds an IPASimulatorViewModel as the window's DataContext.
 */
using Auth0.OidcClient;
using System.Windows;
using System.Windows.Controls;
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.ViewModels;

namespace Gardezo.UnifyWindows.IpaSimulator
{
    /// <summary>
    /// Interaction logic for IPASimulatorDialog.xaml
    /// </summary>
    public partial class IPASimulatorDialog : Window
    {
        public IPASimulatorDialog(IPASimulatorViewModel vm)
        {
            this.InitializeComponent();
            this.DataContext = vm;
        }
    }
}
