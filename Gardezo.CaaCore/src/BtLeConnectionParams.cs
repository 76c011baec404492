/*
 * Converts BLE connection parameters from a protocol message into display units and formats them
 * as one line of text. Interval is scaled by 1.25 and Timeout by 10 to give milliseconds; the
 * other fields are copied unchanged. The fields are private, so ToString is the only way their
 * values leave the object.
 */
using System.Threading;
using Gardezo.CaaCore.Enums;


namespace Gardezo.CaaCore
{
    public class BtLeConnectionParams
    {
        byte Handle;
        double Interval_ms;
        ushort Latency;
        double Timeout_ms;
        byte SecurityMode;
        ushort PduSize;
        ushort MaxMtu;
        byte Phy;
        ushort TxDataLength;
        ushort TxTime_us;
        ushort RxDataLength;
        ushort RxTime_us;

        internal BtLeConnectionParams(IwaProtoMan.BtLeConnectionParams btleConnectionParams)
        {
            this.Handle = btleConnectionParams.ConnectionHandle;
            // For example, a raw interval of 24 gives 30 ms and a raw timeout of 100 gives 1000
            // ms.
            this.Interval_ms = btleConnectionParams.Interval *   1.25;
            this.Latency = btleConnectionParams.Latency;
            this.Timeout_ms = btleConnectionParams.Timeout *  10;
            this.SecurityMode = btleConnectionParams.SecurityMode;
            this.PduSize = btleConnectionParams.PduSize;
            this.Phy = btleConnectionParams.Phy;
            this.MaxMtu = btleConnectionParams.MaxMtu;
            this.TxDataLength = btleConnectionParams.TxDataLength;
            this.TxTime_us = btleConnectionParams.TxTime_us;
            this.RxDataLength = btleConnectionParams.RxDataLength;
            this.RxTime_us = btleConnectionParams.RxTime_us;
        }

        public override string ToString()
        {
            // SecurityMode and Phy print as two lowercase hex digits, e.g. 2 becomes 0x02.
            return $"BTLE Connection Parameters: Handle {this.Handle}, Interval {this.Interval_ms}ms, Latency {this.Latency}, Timeout {this.Timeout_ms}ms, PDU Size {this.PduSize} bytes," +
                $" Max MTU Size {this.MaxMtu} bytes, Security Mode 0x{this.SecurityMode:x2}, Phy 0x{this.Phy:x2}, Tx Data Len {this.TxDataLength}, Tx Time {this.TxTime_us}us," +
                $"Rx Data Len {this.RxDataLength}, Rx Time {this.RxTime_us}us";
        }
    }
}
