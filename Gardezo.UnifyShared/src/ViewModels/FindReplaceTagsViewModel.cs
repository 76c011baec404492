/*
 * Backs a find-and-replace view that renames a tag across a ReportModel. The user types find and
 * replace text, and a preview shows how many items match. ReplaceCommand calls ReplaceTag and then
 * raises RequestClose. Both texts are trimmed before use. Every change that can alter the match
 * count refreshes the count, the preview and the command's enabled state.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Gardezo.Platform;
using Gardezo.UnifyShared.Models;

namespace Gardezo.UnifyShared.ViewModels
{
    [Preserve(AllMembers = true)]
    public class FindReplaceTagsViewModel : ViewModelBase
    {
        private readonly ReportModel m_model;
        private string              m_findText    = string.Empty;
        private string              m_replaceText = string.Empty;
        private bool                m_ignoreCase;
        private RelayCommand        m_replaceCommand;
        private RelayCommand        m_cancelCommand;

        public event EventHandler RequestClose;

        public FindReplaceTagsViewModel(ReportModel model)
        {
            m_model = model;

            // Snapshot taken once; it is not refreshed after a replace.
            TagsInUse = new ObservableCollection<string>(model.GetTagsInUse());
        }

        public ObservableCollection<string> TagsInUse { get; }

        public string FindText
        {
            get => m_findText;
            set { if (Set(ref m_findText, value)) RaisePreviewChanged(); }
        }

        public string ReplaceText
        {
            get => m_replaceText;
            // The replace text cannot change the match count, so only the command's enabled state
            // is re-raised.
            set { if (Set(ref m_replaceText, value)) ReplaceCommand.RaiseCanExecuteChanged(); }
        }

        public bool IgnoreCase
        {
            get => m_ignoreCase;
            set { if (Set(ref m_ignoreCase, value)) RaisePreviewChanged(); }
        }

        /// <summary>
        /// Queried from the model on every read, using the trimmed find text and the case setting.
        /// </summary>
        public int    MatchCount  => m_model.CountItemsWithTag(Find, m_ignoreCase);
        public string PreviewText => string.Format(Strings.T("Tags_ReplacePreview"), MatchCount);


        public RelayCommand ReplaceCommand =>
            m_replaceCommand ?? (m_replaceCommand = new RelayCommand(
                () =>
                {
                    m_model.ReplaceTag(Find, Replace, m_ignoreCase);
                    // RequestClose fires only after ReplaceTag returns; CancelCommand raises it
                    // without touching the model.
                    RequestClose?.Invoke(this, EventArgs.Empty);
                },
                () => CanReplace));

        public RelayCommand CancelCommand =>
            m_cancelCommand ?? (m_cancelCommand = new RelayCommand(() => RequestClose?.Invoke(this, EventArgs.Empty)));

        private string Find => m_findText?.Trim() ?? string.Empty;
        private string Replace => m_replaceText?.Trim() ?? string.Empty;

        private bool CanReplace
        {
            get
            {
                // Text that is blank after trimming disables the command.
                if (string.IsNullOrWhiteSpace(Find)
                    || string.IsNullOrWhiteSpace(Replace))
                {
                    return false;
                }

                // With IgnoreCase on, replacing "Site" with "site" counts as the same text and is
                // refused; with it off, the ordinal comparison allows it.
                var comp = m_ignoreCase
                               ? StringComparison.CurrentCultureIgnoreCase
                               : StringComparison.Ordinal;

                if (string.Equals(Find, Replace, comp))
                {
                    return false;
                }

                // At least one item must carry the find tag, so a replace never runs with nothing
                // to change.
                return MatchCount > 0;
            }
        }

        private void RaisePreviewChanged()
        {
            RaisePropertyChanged(nameof(MatchCount));
            RaisePropertyChanged(nameof(PreviewText));
            ReplaceCommand.RaiseCanExecuteChanged();
        }
    }
}
