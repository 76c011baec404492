/*
 * A plain window whose only job is to bind an ExperimentalSettingsViewModel as its DataContext.
 */
using System.Windows;
using Gardezo.UnifyShared.ViewModels;

namespace Gardezo.UnifyWindows.Dialogs
{
    public partial class ExperimentalSettingsDialog : Window
    {
        public ExperimentalSettingsDialog(ExperimentalSettingsViewModel vm)
        {
            InitializeComponent();
            this.DataContext = vm;
        }
    }
}
