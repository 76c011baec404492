/*
 * Caps a ListView's height at a chosen number of rows through the attached property
 * AutoSizeItemCount. Setting the property collapses the list and waits for Loaded. On load, the
 * list's ScrollViewer is pinned to a one-pixel height and the inner VirtualizingStackPanel is
 * watched for size changes. Each panel resize then sets the ScrollViewer's MaxHeight to one row's
 * height times the count. GetChildOfType finds both inner elements in the visual tree.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Gardezo.UnifyWindows.Views;

public class ListViewHeightHelper: DependencyObject
{

    public static int GetAutoSizeItemCount(DependencyObject obj) => (int) obj.GetValue(AutoSizeItemCountProperty);

    public static void SetAutoSizeItemCount(DependencyObject obj, int value) => obj.SetValue(AutoSizeItemCountProperty, value);

    public static readonly DependencyProperty AutoSizeItemCountProperty =
        DependencyProperty.RegisterAttached(
            "AutoSizeItemCount",
            typeof(int),
            typeof(ListViewHeightHelper),
            new PropertyMetadata(0, OnAutoSizeItemCountChanged));

    private static void OnAutoSizeItemCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var listView = d as ListView;
        // The list is collapsed to zero height until Loaded, when its inner parts exist and can be
        // resized.
        listView.MaxHeight = 0;
        listView.Loaded += OnListViewLoaded;
    }

    private static void OnListViewLoaded(object sender, RoutedEventArgs e)
    {
        var listView = sender as ListView;
        ScrollViewer? scrollViewer = listView.GetChildOfType<ScrollViewer>();
        if (scrollViewer is not null)
        {
            scrollViewer.MaxHeight = 1;
            VirtualizingStackPanel? virtualizingStackPanel = listView.GetChildOfType<VirtualizingStackPanel>();
            if (virtualizingStackPanel is not null)
            {
                virtualizingStackPanel.SizeChanged += OnVirtualizingStackPanelSizeChanged;
            }
        }
        // Only the ScrollViewer stays capped; the outer list is given back unlimited height.
        listView.MaxHeight = double.PositiveInfinity;
    }

    private static void OnVirtualizingStackPanelSizeChanged(object sender, SizeChangedEventArgs e)
    {
        var virtualizingStackPanel = sender as VirtualizingStackPanel;
        var listView = (ListView)ItemsControl.GetItemsOwner(virtualizingStackPanel);
        int itemCount = GetAutoSizeItemCount(listView);

        // The first realized row stands for every row: with 20-pixel rows and a count of 5, the
        // viewer may grow to 100. With no rows it stays at 1.
        virtualizingStackPanel.ScrollOwner.MaxHeight = virtualizingStackPanel.Children.Count == 0 ?
            1 :
            ((FrameworkElement)virtualizingStackPanel.Children[0]).ActualHeight * itemCount;
    }

}

public static class Helper
{
    /// <summary>
    /// Depth-first search of the visual tree that tests each child before its descendants and
    /// returns the first element of type T, or null when none is found or the start is null.
    /// </summary>
    public static T? GetChildOfType<T>(this DependencyObject depObj)
        where T : DependencyObject
    {
        if (depObj == null) return null;

        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
        {
            var child = VisualTreeHelper.GetChild(depObj, i);

            var result = (child as T) ?? GetChildOfType<T>(child);
            if (result != null) return result;
        }
        return null;
    }
}
