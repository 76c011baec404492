// Stand-in for ApplicationUpdateFramework's Updater (update service client, not served): it never
// contacts the update feed and finds no update, so AutomaticUpdateFound is never raised.
namespace ApplicationUpdateFramework
{
    public delegate void UpdateFoundEventHandler(Updater sender, AppCastItem update);

    public class Updater
    {
        private Updater()
        {
        }

        public static Updater CreateWithFile(string dataFile, string downloadFolder, string appCastUrl)
        {
            return new Updater();
        }

        public event UpdateFoundEventHandler AutomaticUpdateFound;

        public void SetAutomaticCheckInterval(TimeSpan interval)
        {
        }

        /// <summary>
        /// With no update there is nothing to download: the item reports failure.
        /// </summary>
        public void BeginDownload(AppCastItem update)
        {
            update.Fail(new InvalidOperationException("No update is available."));
        }

        public void InstallDownload(AppCastItem update)
        {
            throw new InvalidOperationException("No update is available.");
        }
    }
}
