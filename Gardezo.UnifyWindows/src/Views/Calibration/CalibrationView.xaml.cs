/*
 * Code-behind for the calibration view that turns a tap on a list item into the view model's
 * IdentifyCommand.
 */
using Gardezo.UnifyShared.Models.Calibration;
using Gardezo.UnifyShared.ViewModels.Calibration;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Gardezo.UnifyWindows.Views.Calibration
{
    public partial class CalibrationView : UserControl
    {
        public CalibrationView()
        {
            InitializeComponent();
        }

        private void OnItemTapped(object sender, EventArgs e)
        {
            var listViewItem = sender as Border;

            // Only taps on items bound to a CalCollection run the command, and that collection is
            // passed as its parameter.
            if (listViewItem.DataContext is CalCollection)
            {
                (DataContext as CalibrationViewModel).IdentifyCommand.Execute(listViewItem.DataContext);
            }
        }
    }
}
