/*
 * Round-trips user state, app settings and notifications through the SQLite store and the
 * configuration manager. One test exports a sweep-testing state to a file and reads it back. One
 * checks the root record's version after a notification write on an existing and a new store. One
 * builds a second configuration manager over the same app-data folder to act as a restart.
 */
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.Data;
using Gardezo.UnifyShared.Notifications;
using Newtonsoft.Json.Linq;

namespace UnifyShared.Tests;

public class PersistenceTests
{
    public PersistenceTests() => App.Start();

    [Fact]
    public void AStateExportedToSQLiteReadsBackWithItsModesAndTraces()
    {
        var configuration = AppResources.ConfigurationManager;
        var state = configuration.CreateSweepTestingUserState();
        // A random file name under App.Root keeps tests and runs from sharing a file.
        var path = Path.Combine(App.Root, $"state-{Guid.NewGuid():N}.ivs");

        configuration.ExportSQLiteUserState(state, path);
        var (loaded, _) = configuration.CreateUserStateFromFile(path);

        // Each mode becomes a list of (Type, Format) pairs over all traces of all its channels, so
        // the order of modes and traces must match too.
        var expected = state.Modes.Select(m => m.Item1.Channels.SelectMany(c => c.Traces).Select(t => (t.Type, t.Format)).ToList()).ToList();
        var actual = loaded.Modes.Select(m => m.Item1.Channels.SelectMany(c => c.Traces).Select(t => (t.Type, t.Format)).ToList()).ToList();
        // Without this, two empty lists would compare equal and the test would pass with nothing
        // checked.
        Assert.NotEmpty(expected);
        Assert.Equal(expected, actual);
    }

    [Fact]
    public void ARootWriteKeepsAnOlderStoresVersionAndStampsANewStoreLatest()
    {
        var older = Path.Combine(App.Root, $"older-{Guid.NewGuid():N}.ivs");
        // Writes a root record with version 6 directly through the store, without going through
        // Repository.
        using (var store = new SQLiteStore(older))
            store.Put("root", JObject.Parse("{ 'version': 6, 'appState': null, 'state': null, 'notifications': [] }"));
        var fresh = Path.Combine(App.Root, $"fresh-{Guid.NewGuid():N}.ivs");

        // A notification is stored (the root is rewritten) before any record is upgraded.
        foreach (var path in new[] { older, fresh })
            using (var repository = new Repository(new SQLiteStore(path)))
                repository.PutNotification(new Notification(NotificationType.Error, "Kept", "error"));

        // Each store is reopened so the version checked is the one read back from disk, not an
        // in-memory value.
        using (var reopened = new Repository(new SQLiteStore(older)))
            Assert.Equal(6, reopened.Version);
        using (var reopened = new Repository(new SQLiteStore(fresh)))
            Assert.Equal(Repository.LATEST_VERSION, reopened.Version);
    }

    [Fact]
    public void AppSettingsAndNotificationsSurviveARestartExceptAlarms()
    {
        var contact = "Rigger " + Guid.NewGuid().ToString("N")[..6];
        AppResources.ConfigurationManager.AppState.ContactName = contact;
        var error = new Notification(NotificationType.Error, "Kept", "error");
        var alarm = new Notification(NotificationType.Alarm, "Dropped", "alarm");
        AppResources.NotificationManager.AddNotification(error);
        AppResources.NotificationManager.AddNotification(alarm);

        // A second start of the app over the same app-data folder.
        var notifications = new NotificationManager();
        // This manager is expected to read its settings and notifications from the same app-data
        // folder the shared one saved to.
        var restarted = new ConfigurationManager(notifications, AppResources.DeviceManager);

        Assert.Equal(contact, restarted.AppState.ContactName);
        Assert.Contains(notifications.Notifications, n => n.Id == error.Id && n.Title == "Kept");
        // The alarm is expected not to be restored, while the error is.
        Assert.DoesNotContain(notifications.Notifications, n => n.Id == alarm.Id);
        // Both are removed from the shared manager so later tests do not see them.
        AppResources.NotificationManager.RemoveNotification(error);
        AppResources.NotificationManager.RemoveNotification(alarm);
    }
}
