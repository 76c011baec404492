namespace Gardezo.UnifyWindows.Views;

using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using Gardezo.UnifyShared.ViewModels;

/// <summary>
/// This is the View for the Device Grid, with a header and 0 or more DevicePanels in a grid.
/// </summary>
public partial class DevicesView : UserControl
{
    private DevicesViewModel m_vm;

    public MainWindow MainWindow => (MainWindow) Application.Current.MainWindow;

    /// <summary>
    /// DataContext is usually not set yet inside the constructor, so this can be null.
    /// </summary>
    public DevicesView()
    {
        InitializeComponent();
            
        m_vm = DataContext as DevicesViewModel;
    }
}
