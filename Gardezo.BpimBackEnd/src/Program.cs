/*
 * Starts the process: clears an old log folder, picks the app-data folder, sets up console and
 * file logging, then builds and runs the BpimServer and exits with the code Run returns.
 */
using NLog;
using NLog.Targets;
using System;
using System.Runtime.CompilerServices;

namespace Gardezo.BpimBackEnd
{
    public class Program
    {
        static public BpimServer Server;

        static public void Main(string[] args)
        {
            // 如果存在舊的 logs 目錄，先刪除
            var oldLogPath = $"Log";
            // The path is relative, so the folder removed lies under the current working
            // directory, contents included.
            if (System.IO.Directory.Exists(oldLogPath))
                System.IO.Directory.Delete(oldLogPath, true);


            // The app-data folder comes from the command line, else a default under the user's folder.
            var appDataPath = args.Length > 0 ? args[0]
                : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Gardezo", "PimServer");
            // Console output shows Info and above; Debug and Trace messages are dropped.
            LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().FilterMinLevel(LogLevel.Info).WriteToConsole());
            var logger = new Gardezo.Platform.LevelledLogger("BpimServer", System.IO.Path.Combine(appDataPath, "Logs", "PimServerLog.txt"), LogLevel.Info, true);
            Server = new BpimServer(appDataPath, logger);
            int exitCode = Server.Run();
            Environment.Exit(exitCode);
        }





    }
}
