/*
 * Holds one block of port sweep results in a form shared by both device families, whichever
 * protocol message it came from. Each of the two converting constructors copies every field from
 * an Iva or an Iwa protocol PortSweepData. It allocates its own arrays sized to the incoming
 * message, turns the frequency range into a double-based Range, and maps the mode and state enums
 * through the family's own FromIvaProtoman or FromIwaProtoman extension. The parameterless
 * constructor only allocates fixed-size empty arrays and leaves every other field at its default.
 */
using Gardezo.CaaCore.Enums;
using Gardezo.CaaCore.Iva;
using Gardezo.CaaCore.Iwa;
using Gardezo.Platform;
using Gardezo.CaaCommon;

namespace Gardezo.CaaCore
{
    public class CaaPortSweepData
    {
        private const int DATA_LENGTH = 80;
        private const int INJECTION_SIDE_LENGTH = 10;

        public uint SweepIteration;
        public Platform.Range DataRange_Hz;
        /// <summary>
        /// readonly fixes the array reference only; callers can still change the elements.
        /// </summary>
        public readonly ushort[] Data;
        public AdcMode Mode;
        public byte NumberPorts;
        public readonly byte[] InjectionSide;
        public byte Length;
        public bool Complete;
        public byte SweepRangeIndex;
        public uint SweepDataStartTime_ms;              // FW timestamp for 1st point of sweep (ms)
        public uint SweepDataDuration_ms;               // Duration of sweep data obtained from FW (ms)
        public byte Alarms;                      // Currently no alarms. Leave for compatibility with CaaCore.
        public bool PollDataUpdated;                    // Flag indicating difference in Sweep Data.
        public bool OutOfSync;                          // Indicates CaaCore data client MUST start a new sweep.
        public InstrumentState State;            // Firmware instrument state.
        public SweepState SwState;                      // Firmware sweep state.
        public byte SweepDataQueueCount;                // Sweep Data Queue Count
        public uint FirmwareWaitForData_ms;

        /// <summary>
        /// Data gets 80 points and InjectionSide gets 10 entries, all zero; the converting
        /// constructors do not use these sizes.
        /// </summary>
        public CaaPortSweepData()
        {
            Data = new ushort[DATA_LENGTH];
            InjectionSide = new byte[INJECTION_SIDE_LENGTH];

        }

        public CaaPortSweepData(Gardezo.CaaCore.IvaProtoMan.PortSweepData data)
        {
            SweepIteration = data.SweepIteration;
            // Start, stop and step are each cast to double whatever numeric type the message uses.
            DataRange_Hz = new Platform.Range((double)data.DataRange_Hz.Start, (double)data.DataRange_Hz.Stop, (double)data.DataRange_Hz.Step);
            // Copying into a newly allocated array means later changes to the protocol message do
            // not show up in this object.
            Data = new ushort[data.Data.Length];
            for (int i = 0; i < data.Data.Length; i++)
            {
                Data[i] = data.Data[i];
            }
            Mode = data.Mode.FromIvaProtoman();
            NumberPorts = data.NumberPorts;
            InjectionSide = new byte[data.InjectionSide.Length];
            for (int i = 0; i < data.InjectionSide.Length; i++)
            {
                InjectionSide[i] = data.InjectionSide[i];
            }
            Length = data.Length;
            Complete = data.Complete;
            SweepRangeIndex = data.SweepRangeIndex;
            SweepDataStartTime_ms = data.SweepDataStartTime_ms;
            SweepDataDuration_ms = data.SweepDataDuration_ms;
            Alarms = data.Alarms;
            PollDataUpdated = data.PollDataUpdated;
            OutOfSync = data.OutOfSync;
            State = data.State.FromIvaProtoman();
            SwState = data.SwState.FromIvaProtoman();
            SweepDataQueueCount = data.SweepDataQueueCount;
            FirmwareWaitForData_ms = data.FirmwareWaitForData_ms;
        }

        /// <summary>
        /// Matches the Iva constructor field for field; only the enum conversions use the Iwa
        /// mappings.
        /// </summary>
        public CaaPortSweepData(Gardezo.CaaCore.IwaProtoMan.PortSweepData data)
        {
            SweepIteration = data.SweepIteration;
            DataRange_Hz = new Platform.Range((double)data.DataRange_Hz.Start, (double)data.DataRange_Hz.Stop, (double)data.DataRange_Hz.Step);
            Data = new ushort[data.Data.Length];
            for (int i = 0; i < data.Data.Length; i++)
            {
                Data[i] = data.Data[i];
            }
            Mode = data.Mode.FromIwaProtoman();
            NumberPorts = data.NumberPorts;
            InjectionSide = new byte[data.InjectionSide.Length];
            for (int i = 0; i < data.InjectionSide.Length; i++)
            {
                InjectionSide[i] = data.InjectionSide[i];
            }
            Length = data.Length;
            Complete = data.Complete;
            SweepRangeIndex = data.SweepRangeIndex;
            SweepDataStartTime_ms = data.SweepDataStartTime_ms;
            SweepDataDuration_ms = data.SweepDataDuration_ms;
            Alarms = data.Alarms;
            PollDataUpdated = data.PollDataUpdated;
            OutOfSync = data.OutOfSync;
            State = data.State.FromIwaProtoman();
            SwState = data.SwState.FromIwaProtoman();
            SweepDataQueueCount = data.SweepDataQueueCount;
            FirmwareWaitForData_ms = data.FirmwareWaitForData_ms;
        }
    }
}
