using System.Collections.ObjectModel;

namespace Gardezo.UnifyShared.ViewModels
{
    /// <summary>
    /// A tags pane whose tags apply to a chosen scope (report, mode, trace or port).
    /// </summary>
    public interface IScopedTagsViewModel
    {
        ObservableCollection<NamedScope> Scopes { get; }

        NamedScope SelectedScope { get; set; }
    }
}
