// Stand-in for Microsoft App Center, a retired crash-reporting and analytics service that is not
// served: it starts nothing, sends nothing and records nothing.
namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services)
        {
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static Task SetEnabledAsync(bool enabled) => Task.CompletedTask;

        public static void TrackEvent(string name)
        {
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public enum UserConfirmation
    {
        DontSend,
        Send
    }

    public static class Crashes
    {
        public static Func<bool>? ShouldAwaitUserConfirmation { get; set; }

        public static void NotifyUserConfirmation(UserConfirmation confirmation)
        {
        }

        public static Task SetEnabledAsync(bool enabled) => Task.CompletedTask;

        public static void TrackError(Exception exception)
        {
        }
    }
}
