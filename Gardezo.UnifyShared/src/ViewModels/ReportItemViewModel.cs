/*
 * Row-level view model for one report item. It mirrors the model's tags as global TagViewModels
 * and its pass or fail text, tells the parent report view model about selection changes, and
 * creates an edit view model on request. It listens to the model's PropertyChanged from
 * construction until Dispose.
 */
using Gardezo.UnifyShared.Enums;
namespace Gardezo.UnifyShared.ViewModels;

using System;
using System.Collections.Generic;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Gardezo.Platform;
using Gardezo.Report.Version2;
using Gardezo.UnifyShared.Data;
using System.Linq;
using Gardezo.UnifyShared.Models;
using System.Threading.Tasks;
using Label = Gardezo.Report.Version2.Label;

[Preserve(AllMembers = true)]
public class ReportItemViewModel : ViewModelBase, IDisposable
{
    private List<TagViewModel> m_tags;

    private ReportItemEditViewModel m_editViewModel;

    private bool m_isSelected = false;
    private RelayCommand<ReportItemViewModel> m_editCommand;
    private RelayCommand<ReportItemViewModel> m_deleteCommand;
    private bool m_isEditing = false;

    public ReportItemViewModel(ReportItemModel model, FormatOptions formatOptions, ReportViewModel parentVM)
    {
        Model = model;
        FormatOptions = formatOptions;
        ParentViewModel = parentVM;
        Model.PropertyChanged += OnModelPropertyChanged;
        Tags = Model.Tags.Select(t => new TagViewModel(t, TagScope.Global)).ToList();
    }
    
    public ReportViewModel ParentViewModel { get; protected set; }

    public ReportItemModel Model { get; protected set; }
    public FormatOptions FormatOptions { get; set; }
    public List<TagViewModel> Tags { get => m_tags; protected set => this.Set(ref m_tags, value); }

    public string Result => Strings.T(Model.IsPassing ? "Pass" : "Fail");

    public ReportItemEditViewModel EditViewModel { get => m_editViewModel; protected set => this.Set(ref m_editViewModel, value); }

    /// <summary>
    /// Assigned from outside; DeleteCommand is requeried both when it is assigned and whenever
    /// IsEditing changes.
    /// </summary>
    public RelayCommand<ReportItemViewModel> EditCommand { get => m_editCommand; set => this.Set(ref m_editCommand, value); }
    public RelayCommand<ReportItemViewModel> DeleteCommand
    {
        get 
        {
            return m_deleteCommand;
        }
        set
        {
            if (this.Set(ref m_deleteCommand, value))
            {
                m_deleteCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsSelected
    {
        get => m_isSelected;
        set
        {
            if (this.Set(ref m_isSelected, value))
            {
                // The parent is told only about actual changes, and only if a parent was supplied.
                ParentViewModel?.OnItemSelectionChanged();
            }
        }
    }

    public bool IsEditing { get => m_isEditing;
        set
        {
            if (this.Set(ref m_isEditing, value))
            {
                DeleteCommand?.RaiseCanExecuteChanged();

            }
        }
    }

    /// <summary>
    /// The edit view model, including its first label generation, is built on a thread-pool thread,
    /// so EditViewModel and its change notification are set from that thread. Being async void,
    /// callers cannot await it.
    /// </summary>
    public async void InitEditViewModel()
    {

        await Task.Run(() =>
        {

            EditViewModel = new ReportItemEditViewModel(Model, FormatOptions);
        });

    }

    public void Dispose()
    {
        Model.PropertyChanged -= OnModelPropertyChanged;
        // After Dispose, members that read Model, such as Result, can no longer be used.
        Model = null;
    }

    private void OnModelPropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty name (all properties changed) is ignored rather than refreshing
        // everything.
        if (string.IsNullOrEmpty(e?.PropertyName))
            return;
        switch (e.PropertyName)
        {
            case nameof(ReportItemModel.Tags):
                // The tag list is rebuilt as a new list, so Set raises a Tags change.
                Tags = Model.Tags.Select(t => new TagViewModel(t, TagScope.Global)).ToList();
                break;
            case nameof(ReportItemModel.IsPassing):
                RaisePropertyChanged(nameof(Result));
                break;
        }
    }
}
