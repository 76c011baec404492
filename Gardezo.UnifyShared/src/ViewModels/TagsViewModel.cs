/*
 * Presents tags to a tag editor as two lists of view models. Tagset holds every known tag name
 * from the user state. Tags is one flat list of the tags applied at five scopes: global, mode, the
 * selected trace and its one or two ports, each backed by a string collection that
 * GetCollectionForScope picks. UpdateTags builds Tags in that scope order, so each scope's tags
 * sit together and IndexInScopeOf can turn a list position into a position in the backing
 * collection. Commands and the SelectedTag and SelectedScope setters edit the backing collections
 * directly. The user state's events drive handlers that rebuild Tags or patch Tagset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using Gardezo.Platform;
using Gardezo.UnifyShared.Interfaces;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Enums;

namespace Gardezo.UnifyShared.ViewModels
{
    [Preserve(AllMembers=true)]
    public class TagsViewModel : ViewModelBase, ITagsViewModel, IScopedTagsViewModel, IDisposable
    {
        /// <summary>
        /// Resolved through Mode on every access, so it follows whatever model Mode currently
        /// holds.
        /// </summary>
        private UserStateModel State => Mode.Model.UserState;
        private ModeViewModel Mode { get; set; }
        
        public TagsViewModel(ModeViewModel mode)
        {
            Mode = mode;
            // Runs first so SelectedScope is set before any command reads it; SelectedTag is still
            // null here, so selecting the Trace scope moves nothing.
            UpdateScopes();    
            
            Tagset = new ObservableCollection<TagViewModel>();
            // Every tagset entry is shown with Global scope, whatever scope it is later applied
            // to.
            foreach (var vm in State.Tagset.Select(tag => InitTagViewModel(tag, TagScope.Global)))
            {
                Tagset.Add(vm);
            }

            // Subscribed only after the initial fill, because the handler calls
            // ClearTagsetCommand, which is assigned below; Tagset must not change before that
            // assignment runs.
            Tagset.CollectionChanged += OnTagsetChanged;
            State.TagsetTagAdded += OnTagsetTagAdded;
            State.TagsetTagRemoved += OnTagsetTagRemoved;
            State.TagsetCleared += OnTagsetCleared;
            State.TagsChanged += OnTagsChanged;

            // Builds Tags once now; later rebuilds come from OnTagsChanged.
            UpdateTags();

            // Empties only the collection of the currently selected scope.
            ClearTagsCommand = new RelayCommand(() => GetCollectionForScope().Clear());
            ToggleTagsPaneCommand = new RelayCommand(() => IsTagsPaneShowing = !IsTagsPaneShowing);
            CreateTagCommand = new RelayCommand(() =>
            {
                AppResources.Sentry.TrackEvent("Tag.Create");
                // The can-execute check below keeps blank or whitespace-only text from reaching
                // here; for example "  red " is stored as "red" both in the tagset and in the
                // selected scope.
                var newTag = NewTagText.Trim();
                State.AddTagsetTag(newTag);
                GetCollectionForScope().Add(newTag);
                // Going through NewTagText raises CanExecuteChanged, which disables the command
                // again.
                NewTagText = string.Empty;
            }, () => !string.IsNullOrWhiteSpace(NewTagText));
            AddTagCommand = new RelayCommand<object>((vm) =>
            {
                AppResources.Sentry.TrackEvent($"Tag.Add.{SelectedScope.Scope.ToString()}");
                // The parameter is expected to be a TagViewModel; only its Tag string is added to
                // the selected scope's collection.
                TagViewModel tagVM = vm as TagViewModel;
                GetCollectionForScope().Add(tagVM.Tag);
            });
            ClearTagsetCommand = new RelayCommand(async () =>
            {
                AppResources.Sentry.TrackEvent("Tag.Clear");
                // The async lambda is passed as a plain action, so the command returns before the
                // user answers the prompt.
                var confirmClear = await AppResources.Popupper.Prompt("Tags_ConfirmRemoveAll_Title",
                    "Tags_ConfirmRemoveAll_Message", "Yes", "No");
                if (confirmClear)
                {
                    // Tagset is not touched here; it is emptied by OnTagsetCleared when the state
                    // raises TagsetCleared.
                    State.ClearTagset();
                }
            }, () =>
            {
                // Kept current by OnTagsetChanged, which re-evaluates this check on every Tagset
                // change.
                return Tagset.Count > 0;
            });
        }

        /// <summary>
        /// Detaches the handlers attached to State in the constructor; the Tagset subscription is
        /// on this object's own collection.
        /// </summary>
        public void Dispose()
        {
            State.TagsetTagAdded -= OnTagsetTagAdded;
            State.TagsetTagRemoved -= OnTagsetTagRemoved;
            State.TagsetCleared -= OnTagsetCleared;
            State.TagsChanged -= OnTagsChanged;
        }

        public bool IsScopable => true;

        private ObservableCollection<NamedScope> m_scopes;
        public ObservableCollection<NamedScope> Scopes
        {
            get => m_scopes;
            set => Set(ref m_scopes, value);
        }

        private NamedScope m_selectedScope;
        public NamedScope SelectedScope
        {
            get => m_selectedScope;
            set
            {
                // Set returns false for an unchanged value, so reselecting the same scope moves
                // nothing.
                if (Set(ref m_selectedScope, value))
                {
                    // With a tag selected, choosing a scope moves that tag: it is removed by
                    // position from its current scope's collection and appended to the new scope's
                    // collection.
                    if (SelectedTag != null)
                    {
                        var tag = SelectedTag.Tag;
                        var oldindex = IndexInScopeOf(SelectedTag);
                        GetCollectionForScope(SelectedTag.Scope).RemoveAt(oldindex);
                        GetCollectionForScope(value.Scope).Add(tag);
                    }
                }
            }
        }

        public ObservableCollection<TagViewModel> Tagset { get; private set; }

        /// <summary>
        /// Starts as an empty list so the setter's SequenceEqual has something to compare against
        /// before the first UpdateTags.
        /// </summary>
        private ObservableCollection<TagViewModel> m_tags = new ObservableCollection<TagViewModel>();
        public ObservableCollection<TagViewModel> Tags
        {
            get => m_tags;
            set
            {
                // Replaced and announced only when the elements differ under default equality; an
                // empty list replacing an empty list raises nothing.
                if (!m_tags.SequenceEqual(value))
                {
                    m_tags = value;
                    RaisePropertyChanged(() => Tags);
                }
            }
        }

        private TagViewModel m_selectedTag;
        public TagViewModel SelectedTag
        {
            get => m_selectedTag;
            set
            {
                // A non-null value that is not in Tags is ignored, leaving the current selection
                // as it is.
                if (value != null && Tags.IndexOf(value) < 0)
                {
                }
                else if (SelectedTag != null && value != null)
                {
                    // Picking a second tag while one is selected is treated as a move. The
                    // selected tag's text goes to the clicked tag's position, possibly in another
                    // scope, and m_selectedTag itself is left unchanged.
                    var tag = SelectedTag.Tag;
                    var oldindex = IndexInScopeOf(SelectedTag);
                    var newindex = IndexInScopeOf(value);
                    // Removing an earlier item from the same collection shifts later items down by
                    // one. For scope [a,b,c], moving a (0) onto c (2) removes a to give [b,c],
                    // then inserts at 1 to give [b,a,c].
                    if (SelectedTag.Scope == value.Scope && oldindex < newindex)
                    {
                        newindex--;
                    }
                    GetCollectionForScope(SelectedTag.Scope).RemoveAt(oldindex);
                    GetCollectionForScope(value.Scope).Insert(newindex, tag);
                }
                else if (Set(ref m_selectedTag, value))
                {
                    if (value != null)
                    {
                        // Writes the field through Set with the property name so the view is
                        // notified, without the SelectedScope setter, which would move the tag
                        // just selected.
                        Set(nameof(SelectedScope), ref m_selectedScope, Scopes.FirstOrDefault((item) => item.Scope == value.Scope));
                    }
                }
            }
        }

        /// <summary>
        /// Relies on Tags holding each scope's tags together, as UpdateTags builds it. Subtracting
        /// the first index of the scope from the tag's index gives its position in the backing
        /// collection; with Tags [G a, G b, M c, T d, T e], T e yields 4 − 3 = 1.
        /// </summary>
        private int IndexInScopeOf(TagViewModel tvm)
        {
            var globalIndex = Tags.IndexOf(tvm);
            
            for (int i = 0; i < Tags.Count; ++i)
            {
                if (Tags[i].Scope == tvm.Scope)
                {
                    return globalIndex - i;
                }
            }
            // Reached only when no item of that scope is in Tags.
            return -1;
        }

        public void UpdateTags()
        {
            // The rebuilt list holds new TagViewModel instances, so the old selection would not be
            // found in it; this goes through the setter's null branch.
            SelectedTag = null;

            var tags = new ObservableCollection<TagViewModel>();

            // The order Global, Mode, Trace, Port1, Port2 keeps each scope's tags together, which
            // IndexInScopeOf depends on.
            foreach (var tag in GetCollectionForScope(TagScope.Global))
            {
                tags.Add(InitTagViewModel(tag, TagScope.Global));
            }

            foreach (var tag in GetCollectionForScope(TagScope.Mode))
            {
                tags.Add(InitTagViewModel(tag, TagScope.Mode));
            }

            foreach (var tag in GetCollectionForScope(TagScope.Trace))
            {
                tags.Add(InitTagViewModel(tag, TagScope.Trace));
            }

            // Port tags are listed only under the same conditions UpdateScopes uses to offer the
            // port scopes; Port2 also needs InstrumentType2 set.
            if (Mode.SelectedChannel.SelectedTrace.Port1 != null)
            {
                foreach (var tag in GetCollectionForScope(TagScope.Port1))
                {
                    tags.Add(InitTagViewModel(tag, TagScope.Port1));
                }
            }

            if (Mode.SelectedChannel.SelectedTrace.Model.InstrumentType2.HasValue && Mode.SelectedChannel.SelectedTrace.Port2 != null)
            {
                foreach (var tag in GetCollectionForScope(TagScope.Port2))
                {
                    tags.Add(InitTagViewModel(tag, TagScope.Port2));
                }
            }

            Tags = tags;
        }

        public void UpdateScopes()
        {
            // Clearing the selection first keeps the SelectedScope assignment at the end from
            // moving a tag.
            SelectedTag = null;

            var scopes = new ObservableCollection<NamedScope>()
            {
                new NamedScope(TagScope.Global, Strings.T("Tags_GlobalScope")),
                new NamedScope(TagScope.Mode, Strings.T("Test")),
                new NamedScope(TagScope.Trace, Strings.T("Trace"))
            };
            
            // Port scopes are labelled with the port's own name and added only when the trace has
            // that port.
            var port1Name = Mode.SelectedChannel.SelectedTrace.Port1?.Name;
            if (port1Name != null)
            {
                scopes.Add(new NamedScope(TagScope.Port1, port1Name));
            }

            var port2Name = Mode.SelectedChannel.SelectedTrace.Port2?.Name;
            if (Mode.SelectedChannel.SelectedTrace.Model.InstrumentType2.HasValue && port2Name != null)
            {
                scopes.Add(new NamedScope(TagScope.Port2, port2Name));
            }
            
            Scopes = scopes;
            // Index 2 is always the Trace scope, because the first three entries are fixed.
            SelectedScope = Scopes[2];
        }

        private ObservableCollection<string> GetCollectionForScope()
        {
            // Requires SelectedScope to be set, which holds from the constructor's UpdateScopes
            // onward.
            return GetCollectionForScope(SelectedScope.Scope);
        }

        private ObservableCollection<string> GetCollectionForScope(TagScope scope)
        {
            switch (scope)
            {
            case TagScope.Global:
                return State.Tags;
            case TagScope.Mode:
                return Mode.Model.Tags;
            case TagScope.Trace:
                return Mode.SelectedChannel.SelectedTrace.Model.Tags;
            case TagScope.Port1:
                // When the trace model has no such port, a fresh empty collection is returned, so
                // reads yield no tags.
                return Mode.SelectedChannel.SelectedTrace.Model.Port1?.Tags ?? new ObservableCollection<string>();
            case TagScope.Port2:
                return Mode.SelectedChannel.SelectedTrace.Model.Port2?.Tags ?? new ObservableCollection<string>();
            default:
                throw new ArgumentException("Unknown tag scope: " + scope.ToString());
            }
        }

        private string m_newTagText;
        public string NewTagText
        {
            get => m_newTagText;
            set
            {
                if (Set(ref m_newTagText, value))
                {
                    // Relies on CreateTagCommand having been created in the constructor before any
                    // text is set.
                    CreateTagCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// The subscriber receives the current tag text and calls back with a tuple of the new name
        /// and whether to rename the tag in the report model too.
        /// </summary>
        public event EventHandler<NotificationMessageAction<Tuple<string, bool>>> EditTagRequest;

        private RelayCommand m_editTagCommand;
        public RelayCommand EditTagCommand
        {
            get
            {
                // Created on first read and reused afterwards.
                return m_editTagCommand ?? (m_editTagCommand = new RelayCommand(() =>
                {
                    AppResources.Sentry.TrackEvent("Tag.Edit");
                    EventHandler<NotificationMessageAction<Tuple<string, bool>>> handler = EditTagRequest;
                    if (handler != null && SelectedTag != null)
                    {
                        // Captured before the request, so the rename applies to the tag selected
                        // when editing began, even if the selection changes meanwhile.
                        var original = SelectedTag.Tag;
                        handler(this, new NotificationMessageAction<Tuple<string, bool>>(original, (result) =>
                        {
                            // Renames in the tagset first; the report model is renamed only when
                            // the second tuple item is true.
                            State.RenameTagsetTag(original, result.Item1);

                            if (result.Item2)
                            {
                                AppResources.ReportModel.RenameTag(original, result.Item1);
                            }
                        }));
                    }
                }));
            }
        }

        private RelayCommand m_removeTagCommand;
        public RelayCommand RemoveTagCommand
        {
            get
            {
                return m_removeTagCommand ?? (m_removeTagCommand = new RelayCommand(() =>
                {
                    if (SelectedTag != null)
                    {
                        AppResources.Sentry.TrackEvent($"Tag.Remove.{SelectedTag.Scope.ToString()}");
                        // Removes by position within the scope rather than by text, so when a text
                        // appears twice in a scope only the selected occurrence goes.
                        GetCollectionForScope(SelectedTag.Scope).RemoveAt(IndexInScopeOf(SelectedTag));
                        SelectedTag = null;
                    }
                }));
            }
        }

        private RelayCommand m_clearTagsCommand;
        public RelayCommand ClearTagsCommand
        {
            get => m_clearTagsCommand;
            set => Set(ref m_clearTagsCommand, value);
        }

        private RelayCommand m_toggleTagsPaneCommand;
        public RelayCommand ToggleTagsPaneCommand
        {
            get => m_toggleTagsPaneCommand;
            set => Set(ref m_toggleTagsPaneCommand, value);
        }

        private RelayCommand m_createTagCommand;
        public RelayCommand CreateTagCommand
        {
            get => m_createTagCommand;
            set => Set(ref m_createTagCommand, value);
        }

        private RelayCommand m_clearTagsetCommand;
        public RelayCommand ClearTagsetCommand
        {
            get => m_clearTagsetCommand;
            set => Set(ref m_clearTagsetCommand, value);
        }

        private RelayCommand<object> m_addTagCommand;
        public RelayCommand<object> AddTagCommand
        {
            get => m_addTagCommand;
            set => Set(ref m_addTagCommand, value);
        }

        private bool m_isTagsPaneShowing = false;
        public bool IsTagsPaneShowing
        {
            get => m_isTagsPaneShowing;
            set => Set(ref m_isTagsPaneShowing, value);
        }

        private TagViewModel InitTagViewModel(string tag, TagScope scope)
        {
            // Every item, whether in Tagset or Tags, gets a remove command that drops its text
            // from the state's tagset, not from any scope collection.
            return new TagViewModel(tag, scope)
            {
                RemoveTagCommand = new RelayCommand<TagViewModel>((tvm) =>
                {
                    State.RemoveTagsetTag(tvm.Tag);
                })
            };
        }

        private void OnTagsChanged(object sender, EventArgs e)
        {
            // Rebuilds the whole Tags list through the main-thread dispatcher, so bound
            // collections change on that thread.
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                UpdateTags();
            });
        }

        private void OnTagsetTagAdded(object sender, TagEventArgs e)
        {
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                // New entries are appended with Global scope, as in the constructor.
                Tagset.Add(InitTagViewModel(e.Tag, TagScope.Global));
            });
        }

        private void OnTagsetTagRemoved(object sender, TagEventArgs e)
        {
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                // Matches by text and removes only the first match.
                var tvm = Tagset.Where(t => t.Tag == e.Tag).FirstOrDefault();
                if (tvm != null)
                {
                    Tagset.Remove(tvm);
                }
            });
        }

        private void OnTagsetCleared(object sender, TagEventArgs e)
        {
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                // Each Tagset change raises CollectionChanged, which leads to OnTagsetChanged
                // re-evaluating ClearTagsetCommand.
                Tagset.Clear();
            });
        }

        private void OnTagsetChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ClearTagsetCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Holds one tag's text, the scope it came from, a selection flag and a per-item remove
    /// command; the scope lets the move and remove logic find the backing collection.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class TagViewModel : ViewModelBase
    {
        public TagViewModel(string tag, TagScope scope)
        {
            Tag = tag;
            Scope = scope;
        }

        /// <summary>
        /// A test's own tag.
        /// </summary>
        public TagViewModel(TagModel model) : this(model.Tag, TagScope.Mode)
        {
        }

        private string m_tag;
        public string Tag
        {
            get => m_tag;
            set => Set(ref m_tag, value);
        }

        private bool m_isSelected;
        public bool IsSelected
        {
            get => m_isSelected;
            set => Set(ref m_isSelected, value);
        }

        private RelayCommand<TagViewModel> m_removeTagCommand;
        public RelayCommand<TagViewModel> RemoveTagCommand
        {
            get => m_removeTagCommand;
            set => Set(ref m_removeTagCommand, value);
        }

        private TagScope m_scope;
        public TagScope Scope
        {
            get => m_scope;
            set => Set(ref m_scope, value);
        }
    }
}
