/*
 * Drives the navigation pane: a fixed list of page shortcuts plus one shortcut per test mode of
 * the current user state, along with the displayed page and a back stack of earlier pages. Page
 * changes from the selection setters, the messenger, the State setter and Back all go through
 * SetDisplayedPage. SetDisplayedPage may cancel calibration or stop the stimulus when leaving
 * those pages, keeps the user state's SelectedMode in step and records the previous page. Test
 * shortcuts are rebuilt whenever the configuration manager swaps the user state, and follow its
 * mode added/removed events. Pin flags live in the app state and are re-raised here.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Gardezo.Platform;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Notifications;


using Gardezo.Platform.Extensions;

namespace Gardezo.UnifyShared.ViewModels
{
	[Preserve(AllMembers = true)]
	public class NavigationViewModel : ViewModelBase
	{
		[Preserve(AllMembers = true)]
		public enum PageType
		{
			Settings,
			Devices,
			Test,
			Notifications,
			Report,
			Stimulus,
			Calibration
		}

		[Preserve(AllMembers = true)]
		public class PageShortcut : ObservableObject
		{
			public PageShortcut(PageType pageType, string iconResourceId, string name)
			{
				PageType = pageType;
				IconResourceId = iconResourceId;
				Name = name;
			}

			public PageType PageType { get; protected set; }
			public string IconResourceId { get; protected set; }
			public virtual string Name { get; protected set; }
			public virtual ModeViewModel Mode { get; protected set; }
		}

		[Preserve(AllMembers = true)]
		public class TestPageShortcut : PageShortcut
		{
			public TestPageShortcut(ModeViewModel mode) : base(PageType.Test, "iconScope", "") 
			{
				Mode = mode;

				// Name is read through Mode rather than stored, so a rename of the underlying
				// model is re-raised here to update bound labels.
				mode.Model.PropertyChanged += (s, e) =>
				{
					if (e.PropertyName == "Name")
						RaisePropertyChanged("Name");
				};
			}

			public override string Name
			{
				get
				{
					return Mode.Name;
				}
			}

			private RelayCommand m_removeModeCommand;
			public RelayCommand RemoveModeCommand
			{
				get
				{
					return m_removeModeCommand ?? (m_removeModeCommand = new RelayCommand(async () =>
					{
						// Falls back to the mode's prefix so the confirmation text names the mode
						// even when it has no name.
						string name = string.IsNullOrEmpty(Mode.Name) ? Mode.Prefix : Mode.Name;
						bool confirmed = await AppResources.Popupper.Prompt("RemoveMode_Title", Strings.T("RemoveMode_Message", name), "Yes", "No");

						if (confirmed)
						{
							AppResources.Sentry.TrackEvent("Mode.Remove");
							Mode.Model.UserState.RemoveMode(Mode.Model);
						}
					},
					() => Mode != null));
				}
			}
		}

		private ConfigurationManager m_configurationManager;

		private UserStateModel m_state;
		private UserStateModel State
		{
			get { return m_state; }
			set
			{
				// Swapping state remembers the displayed test's name, detaches and drops the old
				// state's shortcuts, then attaches and adds the new ones before choosing a page.
				string oldTestName = null;

				if (m_state != null)
				{
					// The name is captured first because the old shortcuts are removed just below.
					if (DisplayedPage.PageType == PageType.Test)
						oldTestName = DisplayedPage.Name;

					m_state.ModeAdded -= OnTestAdded;
					m_state.ModeRemoved -= OnTestRemoved;
					// Passes false so that dropping shortcuts during a swap neither navigates back
					// nor changes SelectedMode.
					foreach (var item in m_state.Modes)
						RemoveTest(item.Item1, false);
				}

				m_state = value;
				m_state.ModeAdded += OnTestAdded;
				m_state.ModeRemoved += OnTestRemoved;
				// AddTest inserts at index 0, so shortcuts end up in reverse of Modes order: Modes
				// A, B, C give C, B, A.
				foreach (var item in m_state.Modes)
					AddTest(item.Item1, item.Item2);

				// Reopens a test with the same name as before, else the first test shortcut, else
				// falls back to Devices. For example, showing test "A" and swapping to a state
				// that also has "A" keeps "A" displayed.
				var page = oldTestName == null ? TestPageShortcuts.FirstOrDefault() : TestPageShortcuts.FirstOrDefault(item => item.Name == oldTestName);

				if (page == null)
					SetDisplayedPage(PageShortcuts.First(p => p.PageType == NavigationViewModel.PageType.Devices), false);
				else
					SetDisplayedPage(page, false);
			}
		}

		public event EventHandler<EventArgs<Notification>> NotificationAlert;
		public event EventHandler<EventArgs> CreateStateManagerDialogRequest;
		public event EventHandler<EventArgs> AddTestDialogRequest;

		private RelayCommand m_showNavigationCommand;
		public RelayCommand ShowNavigationCommand
		{
			get => m_showNavigationCommand ?? (m_showNavigationCommand = new RelayCommand(() => { NavVisible = true; }));
		}

		private RelayCommand m_hideNavigationCommand;
		public RelayCommand HideNavigationCommand
		{
			get => m_hideNavigationCommand ?? (m_hideNavigationCommand = new RelayCommand(() => { NavVisible = false; }));
		}

		private RelayCommand m_backCommand;
		public RelayCommand BackCommand
		{
			get => m_backCommand ?? (m_backCommand = new RelayCommand(() => Back()));
		}

		private RelayCommand m_changeStateCommand;
		public RelayCommand ChangeStateCommand
		{
			get => m_changeStateCommand ?? (m_changeStateCommand = new RelayCommand(() =>
			{
				CreateStateManagerDialogRequest?.Invoke(this, EventArgs.Empty);
			}));
		}

		private RelayCommand m_toggleNavPinnedCommand;
		public RelayCommand ToggleNavPinnedCommand
		{
			get => m_toggleNavPinnedCommand ?? (m_toggleNavPinnedCommand = new RelayCommand(() => ToggleNavPinned()));
		}

		private RelayCommand m_addTestCommand;
		public RelayCommand AddTestCommand
		{
			get => m_addTestCommand ?? (m_addTestCommand = new RelayCommand(() =>
			{
				// An unpinned nav is closed before the dialog is requested, as SetDisplayedPage
				// does when navigating.
				if (!NavPinned)
					NavVisible = false;
				AddTestDialogRequest?.Invoke(this, EventArgs.Empty);
			}));
		}

		public NavigationViewModel(NotificationManager notificationManager, ConfigurationManager configurationManager)
		{
			m_configurationManager = configurationManager;
			// Every user-state change goes through the State setter, which rebuilds the test
			// shortcuts.
			m_configurationManager.UserStateChanged += (s, e) => State = m_configurationManager.UserState;

			// Keep the nav pinned properties in sync with the app state.
			m_configurationManager.AppState.PropertyChanged += (s, e) =>
			{
				// A null PropertyName means all properties changed, so both checks accept it.
				if (e.PropertyName == null || e.PropertyName == "IsNavPinnedOnRestart")
					this.RaisePropertyChanged("NavPinnedOnRestart");

				if (e.PropertyName == null || e.PropertyName == "IsNavPinned")
				{
					// Pinning forces the nav visible and unpinning hides it.
					NavVisible = m_configurationManager.AppState.IsNavPinned;
					this.RaisePropertyChanged("NavPinned");
				}
			};

			notificationManager.NotificationAlert += (s, e) =>
			{
				NotificationAlert?.Invoke(s, e);
			};

			// Any PageShortcut sent through the default messenger navigates here; a null one
			// throws instead of being ignored as SetDisplayedPage would.
			Messenger.Default.Register<PageShortcut>(this, async (page) =>
			{
				if (page == null)
					throw new ArgumentNullException();
				await SetDisplayedPage(page, false);
			});

			// Fixed pane entries in display order; SetDisplayedPage finds the selected entry among
			// these by PageType.
			PageShortcuts = new ObservableCollection<PageShortcut>()
			{
				new PageShortcut(PageType.Stimulus, "iconStimulus", Strings.T("Stimulus")),
				new PageShortcut(PageType.Devices, "iconBluetoothGray", Strings.T("Devices")),
				new PageShortcut(PageType.Calibration, "iconCalipers", Strings.T("Calibrate")),
				new PageShortcut(PageType.Report, "iconReport", Strings.T("Reports")),
				new PageShortcut(PageType.Settings, "iconGear", Strings.T("Settings")),
				new PageShortcut(PageType.Notifications, "iconNotification", Strings.T("Notifications"))
			};
			TestPageShortcuts = new ObservableCollection<TestPageShortcut>();

			NavVisible = m_configurationManager.AppState.IsNavPinned;

			// Without a user state there are no tests, so the pane starts on Devices.
			if (m_configurationManager.UserState != null)
				State = m_configurationManager.UserState;
			else
				SetDisplayedPage(PageShortcuts.First(p => p.PageType == NavigationViewModel.PageType.Devices), false);
		}

		public ObservableCollection<PageShortcut> PageShortcuts { get; private set; }
		public ObservableCollection<TestPageShortcut> TestPageShortcuts { get; private set; }

		private PageShortcut m_selectedNavPage;
		public PageShortcut SelectedNavPage
		{
			get { return m_selectedNavPage; }
			// The setter doesn't store the value; SetDisplayedPage sets the backing field and
			// raises the change, which lets it refuse a selection.
			set { SetDisplayedPage(value, false); }
		}
		private TestPageShortcut m_selectedTestPage;
		public TestPageShortcut SelectedTestPage
		{
			get { return m_selectedTestPage; }
			set { SetDisplayedPage(value, false); }
		}

		private PageShortcut m_displayedPage;
		public PageShortcut DisplayedPage
		{
			get { return m_displayedPage; }
			private set { Set(ref m_displayedPage, value); }
		}

		private void OnTestAdded(object sender, EventArgs<(ModeModel Mode, ModeViewModel ViewModel, bool FirstMode)> e)
		{
			AddTest(e.Value.Mode, e.Value.ViewModel);
		}

		private void AddTest(ModeModel modeModel, ModeViewModel modeViewModel)
		{
			AppResources.MainThreadDispatcher.Invoke(() =>
			{
				TestPageShortcuts.Insert(0, new TestPageShortcut(modeViewModel));
			});
		}

		private void OnTestRemoved(object sender, EventArgs<ModeModel> e)
		{
			RemoveTest(e.Value, true);
		}

		private void RemoveTest(ModeModel modeModel, bool displayPage)
		{
			// First throws when no shortcut belongs to the model, so removing an unknown mode
			// throws.
			var page = TestPageShortcuts.First(item => item.Mode?.Model == modeModel);

			TestPageShortcuts.Remove(page);

			if (displayPage)
			{
				// Removing the displayed test goes back to an earlier page, and a removed selected
				// mode is replaced by the first remaining test's model, or null.
				if (DisplayedPage == page)
					Back();
				if (m_configurationManager.UserState.SelectedMode == modeModel)
					m_configurationManager.UserState.SelectedMode = TestPageShortcuts.FirstOrDefault(item => item.Mode != null)?.Mode.Model;
			}
		}

		private Stack<PageShortcut> m_pageQueue = new Stack<PageShortcut>();

		/// <summary>
		/// If pages on the top of the stack no longer exist, 
		/// we will select the next page that still does
		/// </summary>
		private void Back()
		{
			// Pops until a page still in either collection is found; if the stack empties, the
			// displayed page stays as it is.
			while (m_pageQueue.Count > 0)
			{
				var back = m_pageQueue.Pop();

				if (!PageShortcuts.Contains(back) && !TestPageShortcuts.Contains(back))
					continue;

				// Passes true so the page being left is not pushed back onto the stack.
				SetDisplayedPage(back, true);
				return;
			}
		}

		private bool m_navVisible = true;
		public bool NavVisible
		{
			get { return m_navVisible; }
			set { Set(ref m_navVisible, value); }
		}

		public bool NavPinned => m_configurationManager.AppState.IsNavPinned;
		public bool NavPinnedOnRestart => m_configurationManager.AppState.IsNavPinnedOnRestart;

		private void ToggleNavPinned()
		{
			if (AppResources.NavBehaviourAvailable)
			{
				// Flips the restart flag and copies it to the current pin, so both flags end up
				// equal.
				m_configurationManager.AppState.IsNavPinnedOnRestart = !m_configurationManager.AppState.IsNavPinnedOnRestart;
				m_configurationManager.AppState.IsNavPinned = m_configurationManager.AppState.IsNavPinnedOnRestart;
			}
		}

		private async Task SetDisplayedPage(PageShortcut pageToDisplay, bool back = false)
		{
			if (pageToDisplay == null)
				return;

			// The page event is tracked and an unpinned nav closed even when the page is already
			// displayed.
			AppResources.Sentry.TrackEvent($"Page.{pageToDisplay.PageType}");

			if (!NavPinned)
				NavVisible = false;

			if (DisplayedPage == pageToDisplay)
				return;

			if (DisplayedPage != null && 
				DisplayedPage.PageType == PageType.Calibration)
			{
				// Leaving calibration requires it to cancel; if it refuses, the displayed page is
				// kept.
				if (!await AppResources.CalibrationViewModel.Cancel(true))
				{
					// revert property changed back
					this.RaisePropertyChanged("DisplayedPage");
					return;
				}
			}

			if (DisplayedPage != null &&
				DisplayedPage.PageType == PageType.Stimulus)
			{
				if (m_configurationManager.UserState != null)
					m_configurationManager.UserState.Stimulus.Stop();
			}

			// Exactly one of SelectedNavPage and SelectedTestPage is left non-null, and
			// SelectedMode follows the choice.
			if (pageToDisplay.PageType == PageType.Test)
			{
				m_selectedNavPage = null;
				this.RaisePropertyChanged("SelectedNavPage");
				m_selectedTestPage = TestPageShortcuts.FirstOrDefault(p => p == pageToDisplay);
				this.RaisePropertyChanged("SelectedTestPage");
				if (m_configurationManager.UserState != null)
					m_configurationManager.UserState.SelectedMode = pageToDisplay.Mode.Model;
			}
			else
			{
				m_selectedTestPage = null;
				this.RaisePropertyChanged("SelectedTestPage");
				// Matched by PageType, so any shortcut of a fixed type selects its pane entry.
				m_selectedNavPage = PageShortcuts.FirstOrDefault(p => p.PageType == pageToDisplay.PageType);
				this.RaisePropertyChanged("SelectedNavPage");
				if (m_configurationManager.UserState != null)
					m_configurationManager.UserState.SelectedMode = null;
			}

			// Discovery is stopped whenever a page other than Devices is shown.
			if (pageToDisplay.PageType != PageType.Devices)
			{
				AppResources.DeviceManager.StopDiscovery();
			}

			// Back navigation and the first page shown push nothing, so going back doesn't grow
			// the stack.
			if (!back && DisplayedPage != null)
				m_pageQueue.Push(DisplayedPage);

			DisplayedPage = pageToDisplay;
		}
	}
}
