/*
 * Exports the current user state to a ".ivs" file named after the user-state database file.
 * SaveState then offers that file through the platform file browser, and ShareState hands it to
 * the file sender. Both first write the file to the temp directory through SaveStateToPath, record
 * a tracking event, and turn exceptions into system notifications.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Gardezo.Platform;
using Gardezo.UnifyShared.Interfaces;

namespace Gardezo.UnifyShared.ViewModels
{
	[Preserve(AllMembers = true)]
	public class StatesViewModel : ViewModelBase
	{
		public StatesViewModel()
		{
		}

		public async Task SaveState()
		{
			AppResources.Sentry.TrackEvent("State.Save");
			// This call sits outside the try, so an export failure propagates to the caller
			// instead of becoming a notification.
			var temporaryFileName = SaveStateToPath(AppResources.TempDirectory!);
			try {
				// A TaskCanceledException is ignored silently; any other exception becomes a
				// system notification.
				var result = await AppResources.FileBrowser.SaveFile(new FileRequest { TemporaryFileName = temporaryFileName, Title = Strings.T("StateManager_SaveState"), FileExtension = ".ivs", FileExtensionDescription = Strings.T("StateManager_StateFiles"), Directory = AppResources.ConfigurationManager.AppState.StatesDirectory, DefaultDirectory = AppResources.DefaultUserStorageDirectory });
				// The chosen directory is remembered so the next save opens there.
				AppResources.ConfigurationManager.AppState.StatesDirectory = result.Directory;
			}
			catch (TaskCanceledException)
			{
				// Do nothing.
			}
			catch (Exception ex)
			{
				AppResources.NotificationManager.AddSystemExceptonNotification(ex);
			}
		}

		public string SaveStateToPath(string folderPath)
		{
			// The temp directory is created whatever folderPath is passed in; the file name keeps
			// the database file's base name with the extension swapped for ".ivs".
			Directory.CreateDirectory(AppResources.TempDirectory!);
			var fileName = Path.GetFileNameWithoutExtension(AppResources.ConfigurationManager.AppState.UserStateDatabaseFileName);
			var path = Path.Combine(folderPath, fileName!) + ".ivs";
			AppResources.ConfigurationManager.ExportSQLiteUserState(path);
			return path;
		}

		public void ShareState()
		{
			AppResources.Sentry.TrackEvent("State.Share");
			try
			{
				Directory.CreateDirectory(AppResources.TempDirectory!);
				var path = SaveStateToPath(AppResources.TempDirectory!);
				AppResources.FileSender.Send("application/x-sqlite3", path, Strings.T("StateManager_ShareState"));
			}
			catch (Exception ex)
			{
				AppResources.NotificationManager.AddSystemExceptonNotification(ex);
			}
		}
	}
}
