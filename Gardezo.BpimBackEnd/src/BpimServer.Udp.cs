/*
 * Sends raw bytes through the UDP messenger after logging them at verbose level.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using Gardezo.Platform;
using Gardezo.Platform.RecipeValues;
using Gardezo.Report;
using static System.Collections.Specialized.BitVector32;
using UDPMessenger = AisgCommon;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Gardezo.BpimBackEnd
{
    /// <summary>
    /// 傳遞 UDP 封包
    /// </summary>
    public partial class BpimServer
    {

        /// <summary>
        /// 傳遞 UDP 封包
        /// </summary>
        protected void SendUDP(ReadOnlySpan<byte> data)
        {
            // BitConverter.ToString takes an array, so the span is copied; bytes 0x01, 0xAB are
            // logged as "01-AB".
            WriteLog(EM_LogLevel.Verbose, $"Server send UDP Data: {BitConverter.ToString(data.ToArray())}");
            this._udpMessenger.Send(data);
        }
    }
}
