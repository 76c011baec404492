/*
 * Code-behind for the Osl calibration view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Gardezo.UnifyWindows.Views.Calibration
{
    public partial class OslCalView : UserControl
    {
        public OslCalView()
        {
            InitializeComponent();
        }
    }
}
