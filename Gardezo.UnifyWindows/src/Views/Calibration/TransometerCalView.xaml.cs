/*
 * Code-behind for the transometer calibration view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Gardezo.UnifyWindows.Views.Calibration
{
    public partial class TransometerCalView : UserControl
    {
        public TransometerCalView()
        {
            InitializeComponent();
        }
    }
}
