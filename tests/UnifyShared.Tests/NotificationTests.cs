/*
 * Checks that notifications added to the shared manager appear in the shared view model, and that
 * clearing keeps those marked not clearable. Also checks that a five-beep failure plays a sound
 * file the Windows app ships. Both tests work on app-wide singletons, so each removes what it
 * adds.
 */
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.Notifications;

namespace UnifyShared.Tests;

public class NotificationTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so App.Start runs before every test in this
    /// class.
    /// </summary>
    public NotificationTests() => App.Start();

    [Fact]
    public void NotificationsReachTheViewModelAndClearKeepsTheUnclearable()
    {
        var manager = AppResources.NotificationManager;
        var view = AppResources.NotificationsViewModel;
        // Clears leftovers from other tests. Unclearable ones can survive this, which is why the
        // checks below match by Id rather than by count.
        manager.ClearNotifications();

        var clearable = new Notification(NotificationType.Error, "Title", "Summary");
        var pinned = new Notification(NotificationType.ConfigurationError, "Pinned", "Summary") { IsClearable = false };
        manager.AddNotification(clearable);
        manager.AddNotification(pinned);

        Assert.Contains(view.Notifications, n => n.Id == clearable.Id);
        Assert.Contains(view.Notifications, n => n.Id == pinned.Id);

        manager.ClearNotifications();

        Assert.DoesNotContain(manager.Notifications, n => n.Id == clearable.Id);
        Assert.Contains(manager.Notifications, n => n.Id == pinned.Id);
        Assert.DoesNotContain(view.Notifications, n => n.Id == clearable.Id);
        // ClearNotifications leaves this one in place, so it is removed by hand to keep the shared
        // manager clean for later tests.
        manager.RemoveNotification(pinned);
    }

    [Fact]
    public void AFailingTracesFiveBeepsPlayASoundThatTheAppShips()
    {
        Beeper.Beep(Beeper.BeepType.FiveBeeps);

        Assert.Contains("fail-5beeps.wav", App.Host.Played);
        // The path is relative to the test output directory, so it depends on where the build
        // places that directory.
        var sounds = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "Gardezo.UnifyWindows", "Sounds");
        Assert.True(File.Exists(Path.Combine(sounds, "fail-5beeps.wav")));
    }
}
