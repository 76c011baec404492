/*
 * Styles a channel's OxyPlot chart from application resources and relays view events to its
 * ChannelViewModel. OnDataContextChanged applies the styling to the model's PlotModel whenever the
 * DataContext changes or the app state's IsLightTheme property changes. It sets the background,
 * margins, text and border colours, trace palette and axis styling, then invalidates the plot.
 * Lookups go through GetResource, which falls back to a supplied default when the application has
 * no entry for the key. Nonzero widths are pushed to the view model on resize, and releasing the
 * left button runs LeftClickCommand.
 */
using System;
using System.ComponentModel;
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.ViewModels;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OxyPlot;
using OxyPlot.Axes;
using Color = System.Windows.Media.Color;


namespace Gardezo.UnifyWindows.Views;

/// <summary>
/// Interaction logic for ChannelView.xaml
/// </summary>
public partial class ChannelView : UserControl
{
    public static readonly DependencyProperty LeftClickCommandProperty =
        DependencyProperty.Register("LeftClickCommand", typeof (ICommand), typeof (ChannelView),
            new PropertyMetadata(null, LeftClickCommandPropertyChanged));

    private ChannelViewModel m_vm;

    public ICommand LeftClickCommand
    {
        get { return (ICommand) GetValue(LeftClickCommandProperty); }
        set { SetValue(LeftClickCommandProperty, value); }
    }

    public ChannelView()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
        // The preview event fires on mouse-up, before child controls can mark it handled, so
        // clicks anywhere inside the view reach the command.
        PreviewMouseLeftButtonUp += OnLeftClick;

        // The weak-event manager lets the app state notify this view of theme changes without
        // holding a strong reference to it.
        PropertyChangedEventManager.AddHandler(AppResources.ConfigurationManager.AppState,
            OnIsLightThemeChanged, "IsLightTheme");
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // A zero width, such as a collapsed layout pass, is ignored so the view model keeps its
        // last real width.
        if (m_vm != null && sizeInfo.NewSize.Width > 0)
        {
            m_vm.TraceSelectorTotalWidth = sizeInfo.NewSize.Width;
        }
    }

    private void OnIsLightThemeChanged(object sender, EventArgs e)
    {
        // Theme changes reuse the data-context handler, which ignores both of its arguments and
        // restyles the current plot from the now-current resources.
        OnDataContextChanged(null, new DependencyPropertyChangedEventArgs());
    }

    private void OnLeftClick(object sender, MouseButtonEventArgs e)
    {
        if (LeftClickCommand != null && LeftClickCommand.CanExecute(null))
            LeftClickCommand.Execute(null);
    }

    private void LeftClickCommandPropertyChanged(ICommand cmd)
    {
    }

    private static void LeftClickCommandPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ChannelView) d).LeftClickCommandPropertyChanged((ICommand) e.NewValue);
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        m_vm = DataContext as ChannelViewModel;

        // With no view model, model or plot, the view is left unstyled and m_vm may be null.
        if (m_vm == null || m_vm.Model == null || m_vm.Model.Plot == null) return;

        PlotModel model = m_vm.Model.Plot;

        // Each resource key is optional; without an application entry, the second argument is used
        // instead.
        model.Background = GetColorResource("PlotBackgroundColor", Colors.Transparent);
        model.PlotMargins = GetThicknessResource("PlotMargins", new OxyThickness(double.NaN));
        model.Padding = GetThicknessResource("PlotPadding", new OxyThickness(0));
        model.TextColor = GetColorResource("PlotTextColor", Colors.Black);
        model.PlotAreaBackground = GetColorResource("PlotAreaBackgroundColor", Colors.Transparent);
        model.PlotAreaBorderColor = GetColorResource("PlotAreaBorderColor", Colors.Transparent);
        model.PlotAreaBorderThickness = GetThicknessResource("PlotAreaBorderThickness", new OxyThickness(0));
        
        



        // Trace colours are parsed from strings with OxyColor.Parse, so every entry must be in a
        // format that parser accepts.
        model.DefaultColors = AppResources.TraceColors.Select(c => OxyColor.Parse(c)).ToList();

        foreach (var axis in model.Axes)
        {
            // Only left-positioned axes get the thick solid axis line; every axis gets solid
            // gridlines, no ticks and zero padding.
            if (axis.Position == AxisPosition.Left)
            {
                axis.AxislineStyle = OxyPlot.LineStyle.Solid;
                axis.AxislineThickness = 5.0;
            }
            // The fallback is the axis's current gridline colour, so a missing resource leaves it
            // as it was.
            axis.MajorGridlineColor = GetColorResource(
                "PlotMajorGridlineColor", OxyColorToColor(axis.MajorGridlineColor));
            axis.MajorGridlineStyle = LineStyle.Solid;
            axis.TickStyle = TickStyle.None;
            axis.MaximumPadding = 0.0;
            axis.MinimumPadding = 0.0;
        }

        // Passing false redraws with the new styling without refreshing the series data.
        model.InvalidatePlot(false);

        m_vm.TraceSelectorDefaultColumnWidth = 230;
    }

    private static Color OxyColorToColor(OxyColor color)
    {
        // Invisible OxyColors map to WPF's transparent colour rather than copying their channels.
        if (color.IsInvisible()) return Colors.Transparent;
        return Color.FromArgb(color.A, color.R, color.G, color.B);
    }

    private static OxyColor ColorToOxyColor(Color color)
    {
        // Any colour with zero alpha becomes OxyColors.Transparent, whatever its RGB channels
        // hold.
        if (color.A == 0) return OxyColors.Transparent;
        return OxyColor.FromArgb(color.A, color.R, color.G, color.B);
    }

    private static OxyColor GetColorResource(string key, Color defaultColor)
    {
        // The resource, when present, must be a WPF Color, since it is cast directly.
        return ColorToOxyColor((Color)GetResource(key,
            defaultColor));
    }

    /// <summary>
    /// A resource may be an OxyThickness or a string: a one-character string such as "4" gives a
    /// uniform thickness of 4, and "1,2,3,4" gives left 1, top 2, right 3, bottom 4.
    /// </summary>
    private static OxyThickness GetThicknessResource(string key, OxyThickness defaultThickness)
    {
        object defaultValue = GetResource(key,
            defaultThickness);
        return defaultValue switch
        {
            OxyThickness thickness => thickness,
            _ when ((string)defaultValue).Length == 1 => new OxyThickness(double.Parse((string)defaultValue)),
            _ when ((string)defaultValue).Split(',') is { Length: 4 } thickness => new OxyThickness(
                double.Parse(thickness[0]), double.Parse(thickness[1]), double.Parse(thickness[2]),
                double.Parse(thickness[3])),
            _ => defaultThickness
        };
    }

    private static object GetResource(string key, object defaultValue)
    {
        // Only application-level resources are searched, not resources on this control or its
        // ancestors.
        return App.Current.Resources.Contains(key) ? App.Current.Resources[key] : defaultValue;
    }
}
