/*
 * Subclass of OxyPlot's WPF PlotView that exposes a bindable DoubleClickCommand and runs it with a
 * null parameter when the plot is double-clicked.
 */
using System.Windows;
using System.Windows.Input;
using OxyPlot.Wpf;

namespace Gardezo.UnifyWindows.Views;

/// <summary>
/// CustomPlotView adds a command on double click to work around OxyPlot's
/// non-XAML-ness.
/// </summary>
public class CustomPlotView: PlotView
{
    public static readonly DependencyProperty DoubleClickCommandProperty =
        DependencyProperty.Register("DoubleClickCommand", typeof (ICommand), typeof (CustomPlotView));

    public CustomPlotView()
    {
    }

    protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
    {
        if (DoubleClickCommand != null && DoubleClickCommand.CanExecute(null))
        {
            DoubleClickCommand.Execute(null);
        }

        // The event is marked handled even when no command is bound or it cannot execute, so the
        // double click never travels further.
        e.Handled = true;
    }

    public ICommand DoubleClickCommand
    {
        get { return (ICommand) GetValue(DoubleClickCommandProperty); }
        set { SetValue(DoubleClickCommandProperty, value); }
    }
}
