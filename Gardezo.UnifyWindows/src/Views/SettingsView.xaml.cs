/*
 * Opens windows in answer to two requests from the settings view model. Licensing text is shown
 * read-only in a scrolling modal window. What's-new images are shown in a modal image slider owned
 * by the main window, which the view model can close through its CloseRequest event.
 */
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Gardezo.UnifyWindows.Views
{
    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl
    {
        private SettingsViewModel m_vm = null;

        public SettingsView()
        {
            InitializeComponent();
            // Read once, right after InitializeComponent, so the markup must already have set the
            // DataContext.
            m_vm = DataContext as SettingsViewModel;

            m_vm.ViewLicensingRequest += OnViewLicensingRequest;
            m_vm.ViewWhatsNewRequest += OnViewWhatsNewRequest;
        }

        private void OnViewLicensingRequest(object sender, string legalText)
        {
            //show window with all third party licensing info
            var dlg = new Window()
            {
                Title = Strings.T("About_Legal"),
                Content = new ScrollViewer()
                {
                    Content = new TextBox()
                    {
                        Text = legalText,
                        IsReadOnly = true
                    }
                }
            };
            // No Owner is set, unlike the what's-new slider.
            dlg.ShowDialog();
        }

        private void OnViewWhatsNewRequest(object sender, List<WhatsNewModel> whatsNew)
        {
            // When no images are produced, no window opens.
            var images = whatsNew.GetImages().ToList();
            if (images.Any())
            {
                //start by showing most recent image
                var imageSlider = new ImageSliderViewModel(images);
                imageSlider.Title = Strings.T("WhatsNewInThisRelease");
                var dlg = new Dialogs.ImageSlider(imageSlider);
                // Lets the view model close the slider. dlg is assigned before ShowDialog, so it
                // is set by the time the event can fire.
                imageSlider.CloseRequest += (object a, EventArgs c) =>
                {
                    if (dlg != null)
                    {
                        dlg.Close();
                    }
                };
                dlg.Owner = Application.Current.MainWindow;
                dlg.ShowDialog();
            }
        }
    }
}
