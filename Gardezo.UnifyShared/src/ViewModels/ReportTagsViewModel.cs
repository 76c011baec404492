/*
 * Keeps two tag lists for a report screen: Tags, an editable and reorderable list seeded from the
 * constructor, and Tagset, a mirror of the current user state's tagset. Commands change Tags
 * directly. Tagset changes only through UserStateModel events, which OnStateChanged subscribes to
 * again whenever the configuration manager swaps in a new user state. Dispose detaches those
 * subscriptions.
 */
using GalaSoft.MvvmLight;
using Gardezo.Platform;
using Gardezo.UnifyShared.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Immutable;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.XPath;
using Gardezo.UnifyShared.Models;
using GalaSoft.MvvmLight.Command;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Gardezo.UnifyShared.Enums;

namespace Gardezo.UnifyShared.ViewModels
{
	[Preserve(AllMembers = true)]
	public class ReportTagsViewModel : GalaSoft.MvvmLight.ViewModelBase, ITagsViewModel, IDisposable
	{
		#region Fields
		private TagViewModel m_selectedTag;
		private string m_newTagText;

		private RelayCommand m_editTagCommand;
		private RelayCommand m_removeTagCommand;
		private RelayCommand m_clearTagsCommand;
		private RelayCommand m_toggleTagsPaneCommand;
		private RelayCommand m_createTagCommand;
		private RelayCommand m_clearTagsetCommand;
        private RelayCommand<Object> m_addTagCommand;

        /// <summary>
        /// User state whose tagset events feed Tagset. It is replaced by OnStateChanged and set to
        /// null by Dispose.
        /// </summary>
        UserStateModel State { get; set; }
        #endregion

        private bool m_isTagsPaneShowing = false;

        public ReportTagsViewModel(IEnumerable<string> tags)
		{
			Tags = new ObservableCollection<TagViewModel>(tags.Select(t => InitTagViewModel(t, TagScope.Global)));
			Tagset = new ObservableCollection<TagViewModel>();
				
			ClearTagsCommand = new RelayCommand(() => 
			{
				Tags.Clear();
			});

			ToggleTagsPaneCommand = new RelayCommand(() => IsTagsPaneShowing = !IsTagsPaneShowing);

			CreateTagCommand = new RelayCommand(
				() =>
				{
                    // CanExecute already rules out null or whitespace text, so Trim leaves a
                    // non-empty tag.
                    string tag = NewTagText.Trim();
					// Adding to the state raises TagsetTagAdded, and that event, not this line,
					// puts the tag into Tagset.
					if(State != null) State.AddTagsetTag(tag);

					Tags.Add(InitTagViewModel(tag, TagScope.Global));
					NewTagText = string.Empty;
				},
				() => !String.IsNullOrWhiteSpace(NewTagText));

			AddTagCommand = new RelayCommand<Object>((vm) =>
			{
				var tagVm = vm as TagViewModel;
				// Builds a new TagViewModel with the same text and scope directly rather than
				// through InitTagViewModel, so no RemoveTagCommand is assigned to it.
				Tags.Add(new TagViewModel(tagVm.Tag, tagVm.Scope));
			});

			ClearTagsetCommand = new RelayCommand(
				async () => 
				{
					// Tagset is left untouched unless the user confirms. Clearing the state raises
					// TagsetCleared, which empties Tagset.
					bool confirmClear = await AppResources.Popupper.Prompt("Tags_ConfirmRemoveAll_Title", "Tags_ConfirmRemoveAll_Message", "Yes", "No");
					if(confirmClear)
					{
						State.ClearTagset();
					}
				},
				() => Tagset.Count > 0);
				
			// Subscribed before the initial load so that filling Tagset also refreshes
			// ClearTagsetCommand's CanExecute.
			Tagset.CollectionChanged += OnTagsetChanged;

			AppResources.ConfigurationManager.UserStateChanged += OnStateChanged;
			// Runs the state handler once by hand to subscribe to the current user state and fill
			// Tagset.
			OnStateChanged(this, EventArgs.Empty);

			SelectedTag = null;
		}

		public bool IsScopable { get { return false; } }

		public ObservableCollection<TagViewModel> Tagset { get; protected set; }

		public ObservableCollection<TagViewModel> Tags { get; protected set; }
		
		public TagViewModel SelectedTag 
		{ 
			get { return m_selectedTag; } 
			set 
			{ 
				// When a tag is already selected, a second non-null assignment is a drag rather
				// than a selection. The selection field stays unchanged and the selected tag is
				// moved.
				if(SelectedTag != null && value != null)
				{
					// Reorder Tags - 'value' is being dragged over SelectedTag (place SelectedTag where value is)
					var temp = SelectedTag;
					int source = Tags.IndexOf(SelectedTag);
					int dest = Tags.IndexOf(value);

					// Removing an earlier item shifts later ones down by one, hence the decrement.
					// For example, in [A,B,C,D] dragging B (1) over D (3) gives dest 2 and
					// [A,C,B,D]. Dragging D over B gives [A,D,B,C]. Either way the dragged tag
					// lands just before the target.
					if(source < dest)
					{
						dest--;
					}

					Tags.RemoveAt(source);
					Tags.Insert(dest, temp);
				}
				else
				{
					Set(ref m_selectedTag, value);
				}
			} 
		}

		public string NewTagText 
		{ 
			get { return m_newTagText; } 
			set 
			{
				// Set returns true only on a real change, so CreateTag's CanExecute is
				// re-evaluated only when the text differs.
				if(Set(ref m_newTagText, value))
				{
					CreateTagCommand.RaiseCanExecuteChanged();
				}
			} 
		}
		#region Requests
		public event EventHandler<GalaSoft.MvvmLight.Messaging.NotificationMessageAction<string>> EditTagRequest;
		#endregion

		#region Commands
		public RelayCommand EditTagCommand
		{
			get
			{
				// Created lazily on first access and cached afterwards.
				return m_editTagCommand ?? (
					m_editTagCommand = new GalaSoft.MvvmLight.Command.RelayCommand(() =>
						{
							var evt = EditTagRequest;
							if(evt != null && SelectedTag != null)
							{
								var original = SelectedTag.Tag;
								// The receiver of EditTagRequest invokes the callback with the new
								// tag name. The rename takes effect only then.
								evt(this, new GalaSoft.MvvmLight.Messaging.NotificationMessageAction<string>(original, new Action<string>((tag) =>
								{
									// Update the UI
									var mathTags = Tags.Where(t => t.Tag == original).Select(t => Tags.IndexOf(t)).ToList();
									// Indices are collected before the loop. RemoveAt followed by
									// Insert at the same index leaves the other positions
									// unchanged, so the collected indices stay valid.
									foreach(var tagIndex in mathTags)
									{
										Tags.RemoveAt(tagIndex);
										Tags.Insert(tagIndex, InitTagViewModel(tag, TagScope.Global));
									}

									// Call the back-end to do the renaming of the tag
									AppResources.ReportModel.RenameTag(original, tag);

									SelectedTag = null;
								})));
							}
						}));

			}
		}

		public RelayCommand RemoveTagCommand
		{
			get
			{
				return m_removeTagCommand ?? (
					m_removeTagCommand = new GalaSoft.MvvmLight.Command.RelayCommand(() =>
					{
						if(SelectedTag != null)
						{
							// Removal from Tags only. The user state's tagset is not touched.
							Tags.RemoveAt(Tags.IndexOf(SelectedTag));
							SelectedTag = null;
						}
					}));
			}
		}

		public RelayCommand ClearTagsCommand
		{
			get { return m_clearTagsCommand; }
			set { Set(ref m_clearTagsCommand, value); }
		}

		public RelayCommand ToggleTagsPaneCommand
		{
			get { return m_toggleTagsPaneCommand; }
			set { Set(ref m_toggleTagsPaneCommand, value); }
		}

		public RelayCommand CreateTagCommand
		{
			get { return m_createTagCommand; }
			set { Set(ref m_createTagCommand, value); }
		}

		public RelayCommand ClearTagsetCommand
		{
			get { return m_clearTagsetCommand; }
			set { Set(ref m_clearTagsetCommand, value); }
		}

        public RelayCommand<Object> AddTagCommand
        {
            get { return m_addTagCommand; }
            set { Set(ref m_addTagCommand, value); }
        }

		#endregion

		public bool IsTagsPaneShowing
		{
			get{ return m_isTagsPaneShowing; }
			set
			{
				Set(ref m_isTagsPaneShowing, value);
			}
		}

		TagViewModel InitTagViewModel(string tag, TagScope scope)
		{
			TagViewModel tvm = new TagViewModel(tag, scope);
			// Removing a tag through its own command goes to the user state. Tagset then drops it
			// through OnTagsetTagRemoved.
			tvm.RemoveTagCommand = new RelayCommand<TagViewModel>((tvm2) =>
			{
				if(State != null) State.RemoveTagsetTag(tvm2.Tag);
			});

			return tvm;
		}

		void OnStateChanged(object sender, EventArgs e)
		{
			if(State != null)
			{
				// Unsubscribes from the outgoing state so that its events no longer reach this
				// instance.
				State.TagsetTagAdded -= OnTagsetTagAdded;
				State.TagsetTagRemoved -= OnTagsetTagRemoved;
				State.TagsetCleared -= OnTagsetCleared;
			}
			State = AppResources.ConfigurationManager.UserState;
			// Cleared even when the new state is null, so Tagset never shows tags from a previous
			// user.
			this.Tagset.Clear();
			if(State != null)
			{
				State.TagsetTagAdded += OnTagsetTagAdded;
				State.TagsetTagRemoved += OnTagsetTagRemoved;
				State.TagsetCleared += OnTagsetCleared;

				foreach(var tvm in State.Tagset.Select(tag => InitTagViewModel(tag, TagScope.Global)))
				{
					this.Tagset.Add(tvm);
				}
			}
		}

		void OnTagsetTagAdded(object sender, TagEventArgs e)
		{
			this.Tagset.Add(InitTagViewModel(e.Tag, TagScope.Global));
		}

		void OnTagsetTagRemoved(object sender, TagEventArgs e)
		{
			// Only the first matching view model is removed. Any duplicates of the same text stay.
			var vm = this.Tagset.Where(t => t.Tag == e.Tag).FirstOrDefault();
			if(vm != null)
			{
				this.Tagset.Remove(vm);
			}
		}

		void OnTagsetCleared(object sender, TagEventArgs e)
		{
			this.Tagset.Clear();
		}

		void OnTagsetChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			ClearTagsetCommand.RaiseCanExecuteChanged();
		}

		public void Dispose()
		{
			// Stops listening for user-state swaps and for tagset events. After this call Tagset
			// no longer follows the state.
			AppResources.ConfigurationManager.UserStateChanged -= OnStateChanged;
			if(State != null)
			{
				State.TagsetTagAdded -= OnTagsetTagAdded;
				State.TagsetTagRemoved -= OnTagsetTagRemoved;
				State.TagsetCleared -= OnTagsetCleared;
				State = null;
			}
		}
	}
}
