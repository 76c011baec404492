/*
 * Copies a Bluetooth LE diagnostics message field by field into public counters and renders them
 * as one log line. No scaling is applied, so every value is reported exactly as received. ToString
 * joins the four version parts with dots and prints InitStatus, Status and TxStatus as hex.
 */
using System.Collections.Generic;


namespace Gardezo.CaaCore
{
    public class BtLeDiagnosticData
    {
         /// <summary>
         /// The fields are public and writable, so callers can change them after construction. The
         /// constructor is internal, so only this assembly builds instances from a message.
         /// </summary>
         public uint VersionMajor;
         public uint VersionMinor;
         public uint VersionPatch;
         public uint VersionBuild;
         public uint InitStatus;
         public uint InitStep;
         public uint Status;
         public uint ApiBytesWritten;
         public uint ApiBytesRead;
         public uint ApiFramingErrors;
         public uint ApiOverrunErrors;
         public uint SppTxHandle;
         public uint SppRxHandle;
         public uint TxErrors;
         public uint RxErrors;
         public uint TxQueueFullCount;
         public uint RxQueueFullCount;
         public uint TxMtuExceededCount;
         public uint ConnectionCount;
         public uint ConnectionClosedCount;
         public uint TxStatus;
         public uint TxPackets;
         public uint RxPackets;
         public uint CrcErrors;
         public uint Failures;

        /// <summary>
        /// The assignments do not follow the declaration order (TxStatus comes before
        /// ConnectionCount). This has no effect, since each line is an independent copy.
        /// </summary>
        internal BtLeDiagnosticData(IwaProtoMan.BtLeDiagnosticsData btleData)
        {
            this.VersionMajor = btleData.VersionMajor;
            this.VersionMinor = btleData.VersionMinor;
            this.VersionPatch = btleData.VersionPatch;
            this.VersionBuild = btleData.VersionBuild;
            this.InitStatus = btleData.InitStatus;
            this.InitStep = btleData.InitStep;
            this.Status = btleData.Status;
            this.ApiBytesWritten = btleData.ApiBytesWritten;
            this.ApiBytesRead  = btleData.ApiBytesRead ;
            this.ApiFramingErrors = btleData.ApiFramingErrors;
            this.ApiOverrunErrors = btleData.ApiOverrunErrors;
            this.SppTxHandle = btleData.SppTxHandle;
            this.SppRxHandle = btleData.SppRxHandle;
            this.TxErrors = btleData.TxErrors;
            this.RxErrors = btleData.RxErrors;
            this.TxQueueFullCount = btleData.TxQueueFullCount;
            this.RxQueueFullCount = btleData.RxQueueFullCount;
            this.TxMtuExceededCount = btleData.TxMtuExceededCount;
            this.TxStatus = btleData.TxStatus;
            this.ConnectionCount = btleData.ConnectionCount;
            this.ConnectionClosedCount = btleData.ConnectionClosedCount;
            this.TxPackets = btleData.TxPackets;
            this.RxPackets = btleData.RxPackets;
            this.CrcErrors = btleData.CrcErrors;
            this.Failures = btleData.Failures;
        }

        public override string ToString()
        {
            // Versions print as e.g. 1.2.3.4. A status of 26 prints as 0x001a, because x4 pads to
            // at least four lowercase hex digits.
            return $"BTLE - Ver: {this.VersionMajor}.{this.VersionMinor}.{this.VersionPatch}.{this.VersionBuild}, InitStat: 0x{this.InitStatus:x4}, InitStep: {this.InitStep}, Stat: 0x{this.Status:x4}, Written: {this.ApiBytesWritten}, " +
                $"Read: {this.ApiBytesRead}, Frame Err: {this.ApiFramingErrors}, Over Err: {this.ApiOverrunErrors}, Tx handle: {this.SppTxHandle}, Rx Handle: {this.SppRxHandle}, Tx Errors: {this.TxErrors}, " +
                $"Rx Errors: {this.RxErrors}, Tx Queue Full: {this.TxQueueFullCount}, Rx Queue Full: {this.RxQueueFullCount}, Tx MTU exceeded: {this.TxMtuExceededCount}, Tx status: 0x{this.TxStatus:x4}, " +
                $"Connection count: {this.ConnectionCount}, Close count: {this.ConnectionClosedCount}, TxPackets: {this.TxPackets}, RxPackets: {this.RxPackets}, CRC Errors: {this.CrcErrors}, Failures: {this.Failures}";
        }
    }
}
