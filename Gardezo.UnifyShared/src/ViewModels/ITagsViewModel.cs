using System.Collections.ObjectModel;
using GalaSoft.MvvmLight.Command;

namespace Gardezo.UnifyShared.ViewModels
{
    /// <summary>
    /// What a tags pane shows and does, for a mode's tags (TagsViewModel) and a report's (ReportTagsViewModel).
    /// </summary>
    public interface ITagsViewModel
    {
        bool IsScopable { get; }

        ObservableCollection<TagViewModel> Tagset { get; }

        TagViewModel SelectedTag { get; set; }

        string NewTagText { get; set; }

        bool IsTagsPaneShowing { get; set; }

        RelayCommand EditTagCommand { get; }

        RelayCommand RemoveTagCommand { get; }

        RelayCommand ClearTagsCommand { get; }

        RelayCommand ToggleTagsPaneCommand { get; }

        RelayCommand CreateTagCommand { get; }

        RelayCommand ClearTagsetCommand { get; }

        RelayCommand<object> AddTagCommand { get; }
    }
}
