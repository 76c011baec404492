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
            var devicesPath = $"Log";
            // The relative "Log" path resolves against the current working directory, so the
            // folder removed depends on where the process is launched.
            if (System.IO.Directory.Exists(devicesPath))
                System.IO.Directory.Delete(devicesPath, true);


            // The constructor creates stations through PluginRegistry.PlugIn, so it relies on the
            // module initializer having registered the plug-in first.
            Server = new();
            int exitCode = Server.Run();
            Environment.Exit(exitCode);
        }


        /// <summary>
        /// 模組初始化器
        /// </summary>
        [ModuleInitializer]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<暫止>")]
        public static void InitializePlugIn()
        {
            // MikFileLayout is set before any logging, stamping each line with local time rather
            // than UTC.
            LogManager.Configuration.Variables["MikFileLayout"] =
                $"${{longdate:useUTC=false}} ${{message}}";

            PluginRegistry.PlugIn =  new PlugIn();
        }



    }
}
