/*
 * Base view model for calibration info dialogs: subclasses supply the more-info link and the
 * auto-show flag and call Setup to fill in title and image. Show raises ShowRequested on the main
 * thread only when auto-show is on or forced.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace Gardezo.UnifyShared.ViewModels.Calibration
{
    /// <summary>
    /// View model for calibration info dialog.
    /// </summary>
    [Gardezo.Platform.Preserve(AllMembers = true)]
    public abstract class InfoDialogViewModel : ViewModelBase
    {
        public string Title { get; private set; } = "";

        public string ImageSource { get; private set; } = "";

        public abstract bool ShowAutomatically { get; set; }

        public InfoDialogViewModel()
        {
            MoreInfoCommand = new RelayCommand(() =>
            {
                // Open the more-info link
                AppResources.UriHandler.OpenUri(new Uri(MoreInfoUrl));
            });
        }

        public RelayCommand MoreInfoCommand { get; set; }
        public abstract string MoreInfoUrl { get; }

        protected void Setup(string title, string imageSource)
        {
            Title = title;
            ImageSource = imageSource;
            // A null name refreshes every binding, covering both Title and ImageSource.
            RaisePropertyChanged(null);
        }

        public string DismissText => Strings.T("PressAnyKeyToDismiss").ToUpper();

        public event EventHandler ShowRequested;
        public void Show(bool force = false)
        {
            // The non-short-circuit operator reads ShowAutomatically even when force is true.
            if (ShowAutomatically | force)
            {
                AppResources.MainThreadDispatcher.Invoke(() =>
                {
                    ShowRequested?.Invoke(this, EventArgs.Empty);
                });
            }
        }
    }
}
