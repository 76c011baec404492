/*
 * Mirrors the notification manager's list as an observable collection of per-notification view
 * models and offers clear, save and share commands. Foreground and background add and remove
 * events share handlers that run on the main thread and match entries by Id, so repeated adds are
 * skipped and removals of unknown Ids do nothing. A clear empties the collection and then re-adds
 * whatever the manager still holds. NotificationViewModel formats one notification for display:
 * localized text with optional parameters, an icon chosen by type, and creation time in absolute
 * and relative form.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Gardezo.Platform;
using Gardezo.Platform.Extensions;
using Gardezo.Report;
using Gardezo.UnifyShared.Notifications;

namespace Gardezo.UnifyShared.ViewModels
{
	[Preserve(AllMembers = true)]
	public class NotificationsViewModel : ViewModelBase
	{
		private NotificationManager m_notificationManager;
		public ObservableCollection<NotificationViewModel> Notifications { get; private set; }

		public NotificationsViewModel(NotificationManager notificationManager)
		{
			m_notificationManager = notificationManager;

			Notifications = new ObservableCollection<NotificationViewModel>();
			
			// Each command's CanExecute depends on the count, so every collection change
			// re-evaluates all three.
			Notifications.CollectionChanged += (s, e) =>
			{
				ClearCommand.RaiseCanExecuteChanged();
				SaveCommand.RaiseCanExecuteChanged();
				ShareCommand.RaiseCanExecuteChanged();
			};
				
			m_notificationManager.NotificationAdded += OnNotificationAdded;
			m_notificationManager.BackgroundNotificationAdded += OnNotificationAdded;
			m_notificationManager.NotificationRemoved += OnNotificationRemoved;
			m_notificationManager.BackgroundNotificationRemoved += OnNotificationRemoved;
			m_notificationManager.NotificationsCleared += OnNotificationsCleared;
				
			// Existing notifications go through the same handler; each is inserted at index 0, so
			// the manager's order n1, n2, n3 shows as n3, n2, n1.
			foreach (var notification in m_notificationManager.Notifications)
				OnNotificationAdded(this, new EventArgs<Notification>(notification));
		}

		private void OnNotificationAdded(object sender, EventArgs<Notification> e)
		{
			AppResources.MainThreadDispatcher.Invoke(() =>
			{
				if (Notifications.FirstOrDefault(item => item.Id == e.Value.Id) == null)
					Notifications.Insert(0, new NotificationViewModel(e.Value));
			});
		}

		private void OnNotificationRemoved(object sender, EventArgs<Notification> e)
		{
			AppResources.MainThreadDispatcher.Invoke(() =>
			{
				var notification = Notifications.FirstOrDefault(item => item.Id == e.Value.Id);
				if (notification != null)
					Notifications.Remove(notification);
			});
		}

		private void OnNotificationsCleared(object sender, EventArgs e)
		{
			AppResources.MainThreadDispatcher.Invoke(() =>
			{
				Notifications.Clear();
			});
			// After the collection is emptied, notifications the manager still holds are added
			// back.
			foreach (var notification in m_notificationManager.Notifications)
				OnNotificationAdded(this, new EventArgs<Notification>(notification));
		}

		private RelayCommand m_clearNotificationsCommand;
		public RelayCommand ClearCommand
		{
			// All three commands are enabled only with at least one notification and when the nav
			// is pinned or hidden.
			get => m_clearNotificationsCommand ?? (m_clearNotificationsCommand = new RelayCommand(() =>
			{
				AppResources.Sentry.TrackEvent("Notification.Clear");
				m_notificationManager.ClearNotifications();
			},
			() => Notifications.Count > 0 && (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible)));
		}

		private RelayCommand m_saveCommand;
		public RelayCommand SaveCommand
		{
			get => m_saveCommand ?? (m_saveCommand = new RelayCommand(async () =>
			{
				AppResources.Sentry.TrackEvent("Notification.Save");

				// The file name carries the current local time as year, abbreviated month, day,
				// then hours, minutes and seconds.
				string temporaryFileName = Path.Combine(AppResources.TempDirectory, $"Notifications-{DateTime.Now:yyyyMMMdd-HHmmss}.txt");

				// A TaskCanceledException is ignored silently; any other failure is reported as a
				// system notification.
				try
				{
					m_notificationManager.Save(temporaryFileName);
					var result = await AppResources.FileBrowser.SaveFile(new Interfaces.FileRequest()
					{
						TemporaryFileName = temporaryFileName,
						Title = Strings.T("Notifications_SaveNotifications"),
						FileExtension = ".txt",
						FileExtensionDescription = Strings.T("TextFiles"),
						Directory = AppResources.ConfigurationManager.AppState.NotificationsDirectory,
						DefaultDirectory = AppResources.DefaultUserStorageDirectory
					});
					// Remembers the directory from the save result for the next save.
					AppResources.ConfigurationManager.AppState.NotificationsDirectory = result.Directory;
				}
				catch (TaskCanceledException) { }
				catch (Exception ex)
				{
					AppResources.NotificationManager.AddSystemExceptonNotification(ex);
				}
			},
			() => Notifications.Count > 0 && (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible)));
		}

		private RelayCommand m_shareCommand;
		public RelayCommand ShareCommand
		{
			get => m_shareCommand ?? (m_shareCommand = new RelayCommand(() =>
			{
				AppResources.Sentry.TrackEvent("Notification.Share");

				// Share writes the same kind of temporary file and hands it on as plain text.
				string path = Path.Combine(AppResources.TempDirectory, $"Notifications-{DateTime.Now:yyyyMMMdd-HHmmss}.txt");

				try
				{
					m_notificationManager.Save(path);
					AppResources.FileSender.Send("text/plain", path, Strings.T("Notifications_ShareNotifications"));
				}
				catch (Exception ex)
				{
					AppResources.NotificationManager.AddSystemExceptonNotification(ex);
				}
			}, 
			() => Notifications.Count > 0 && (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible)));
		}
	}

	[Preserve(AllMembers = true)]
	public class NotificationViewModel : ViewModelBase
	{
		private readonly Notification m_notification;

		public NotificationViewModel(Notification notification)
		{
			m_notification = notification;
		}

		public string Id
		{
			get { return m_notification.Id; }
		}
		public string IconResourceId
		{
			get
			{
				switch (m_notification.Type)
				{
					case NotificationType.ConfigurationError: return "iconNotifyError";
					case NotificationType.ConfigurationFeatureLockError: return "iconNotifyDenied";
					case NotificationType.ConfigurationWarning: return "iconNotifyWarning";
					// Other notification types have no icon.
					default: return null;
				}
			}
		}
		public string Created
		{
			get
			{
				// Converts the stored time to the local zone; if any step throws, the time is
				// shown in UTC with a "(UTC)" suffix.
				NodaTime.DateTimeZone dtz = NodaTime.DateTimeZone.Utc;
				try
				{
					dtz = DateTimeUtil.GetTimeZoneFromID(TimeZoneInfo.Local.Id);
					var instant = NodaTime.Instant.FromDateTimeUtc(m_notification.Created);
					var zdt = instant.InZone(dtz);
					return zdt.ToString("yyyy-MM-dd HH:mm", System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat);
				}
				catch
				{
					return string.Format("{0} (UTC)", NodaTime.Instant.FromDateTimeUtc(m_notification.Created).InUtc().ToString("yyyy-MM-dd HH:mm", System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat));
				}
			}
		}
		public string Version
		{
			// Only clearable notifications show a version; others show an empty string.
			get => m_notification.IsClearable ? m_notification.Version : "";
		}
		public string CreatedRelative
		{
			// The time elapsed since creation becomes a phrase that is inserted into the localized
			// "XAgo" text.
			get => Strings.T("XAgo", (DateTime.UtcNow - m_notification.Created).GetColloquialPhrase(tkey => Strings.T(tkey)));
		}
		public string Title
		{
			// Title, Summary and Details use their parameters only when the array is non-null and
			// non-empty.
			get => m_notification.TitleParameters == null || m_notification.TitleParameters.Length == 0 ? Strings.T(m_notification.Title) : Strings.T(m_notification.Title, m_notification.TitleParameters);
		}
		public string Summary
		{
			get => m_notification.SummaryParameters == null || m_notification.SummaryParameters.Length == 0 ? Strings.T(m_notification.Summary) : Strings.T(m_notification.Summary, m_notification.SummaryParameters);
		}
		public string Details
		{
			get => m_notification.DetailsParameters == null || m_notification.DetailsParameters.Length == 0 ? Strings.T(m_notification.Details) : Strings.T(m_notification.Details, m_notification.DetailsParameters);
		}

		/// <summary>
		/// CreatedRelative is computed from the current time on each read, so it only refreshes in
		/// the UI when this is called.
		/// </summary>
		public void FireCreatedRelativePropertyChanged()
		{
			this.RaisePropertyChanged(nameof(CreatedRelative));
		}
	}
}
