/*
 * Constructs the server in a fixed order: the "Server" station from the plugin registry, then
 * FastCGI and station-log setup, then the BpimComponent, and last the BpimBE FastCGI server.
 */
using Gardezo.Bpim.Rule;
using Gardezo.Platform;
using Gardezo.Platform.RecipeValues;
using Gardezo.Report;
using NLog;
using NLog.Targets;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO.Pipes;
using static System.Collections.Specialized.BitVector32;
using static System.Net.Mime.MediaTypeNames;
using UDPMessenger = AisgCommon;
using NLog.Config;
using Nito.AsyncEx;
using NLog.Layouts;
using System.Net.Http;
using Nito;

namespace Gardezo.BpimBackEnd
{
#nullable enable



    /// <summary>
    /// 初始化常數
    /// </summary>
    public partial class BpimServer
    {

        public BpimServer()
        {
            // Assigned before the setup calls below, so the station already exists when they run.
            _serverStation =  PluginRegistry.PlugIn.CreateStationInstance("Server");

            SetupFastCgi();
            SetupStationLog();
            // 初始化 BpimComponent 實例
            _bpimComponent = new BpimComponent();
            

            Station sr =  PluginRegistry.PlugIn.CreateStationInstance("BpimBE");
            // The FastCGI server is given this instance, the name "BpimBE" and port 8201.
            _bpimBEServer = new BpimBEFastCgiServer(this, "BpimBE", 8201U);
        }
    }
}
