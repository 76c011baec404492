/*
 * A window that shows an ImageSliderViewModel by setting it as its DataContext.
 */
using System.Windows;
using Gardezo.UnifyShared.ViewModels;

namespace Gardezo.UnifyWindows.Dialogs
{
    public partial class ImageSlider : Window
    {
        public ImageSlider(ImageSliderViewModel vm)
        {
            InitializeComponent();
            this.DataContext = vm;
        }
    }
}
