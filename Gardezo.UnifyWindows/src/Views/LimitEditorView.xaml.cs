/*
 * Code-behind for the limit editor control; the constructor only loads the XAML-defined content.
 */
using System.Windows.Controls;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.ViewModels;

namespace Gardezo.UnifyWindows.Views;

/// <summary>
/// Interaction logic for LimitEditorView.xaml
/// </summary>
public partial class LimitEditorView : UserControl
{
    public LimitEditorView()
    {
        InitializeComponent();
    }
}
