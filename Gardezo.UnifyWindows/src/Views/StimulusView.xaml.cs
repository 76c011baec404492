using System.Windows;
using System.Windows.Controls;

namespace Gardezo.UnifyWindows.Views
{
  /// <summary>
  /// Interaction logic for StimulusView.xaml
  /// </summary>
  public partial class StimulusView : UserControl
  {
    public StimulusView()
    {
      // Only loads the XAML; all behaviour comes from the bound view model.
      InitializeComponent();
    }
  }
}
