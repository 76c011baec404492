// Stand-in for the SingleInstanceCore library (not served): the first instance for this user holds
// an exclusive lock file named after the application; a later instance finds it held and is told
// it is not the first. Arguments are not passed on to the first instance.
namespace SingleInstanceCore
{
    public interface ISingleInstance
    {
        void OnInstanceInvoked(string[] args);
    }

    public static class SingleInstance
    {
        private static FileStream? s_lock;

        public static bool InitializeAsFirstInstance(ISingleInstance instance, string uniqueName)
        {
            var name = string.Concat(uniqueName.Split(Path.GetInvalidFileNameChars())) + "." + Environment.UserName + ".lock";
            try
            {
                s_lock = new FileStream(Path.Combine(Path.GetTempPath(), name), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public static void Cleanup()
        {
            s_lock?.Dispose();
            s_lock = null;
        }
    }
}
