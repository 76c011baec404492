/*
 * Gives the iVA and iWA protocols' SimpleSweepData types one common shape, so the rest of the core
 * can read sweep status without knowing the device. Each constructor copies the protocol message
 * field by field, and the two constructors differ only in which converters map State and SwState.
 * The data range is built into a new Range from the source's start, stop and step.
 */
using System;
using Gardezo.Platform;
using Gardezo.CaaCore.Enums;
using IO = System.IO;
using Range = Gardezo.Platform.Range;
using System.Reactive.Linq;
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Iva;
using Gardezo.CaaCore.Iwa;

namespace Gardezo.CaaCore
{
    public class CaaSimpleSweepData
    {
        public uint SweepIteration;
        public Range DataRange_Hz;
        public UInt16 Peak;
        /// <summary>
        /// Both constructors set this with a numeric cast, so a protocol value with no matching
        /// AdcMode member is kept as its number.
        /// </summary>
        public AdcMode Mode;
        /// <summary>
        /// Kept as the protocol's raw byte; it is not converted to LoInjectionSide.
        /// </summary>
        public byte InjectionSide;
        public bool Complete;
        public byte SweepRangeIndex;
        public uint SweepDataStartTime_ms;
        public uint SweepDataDuration_ms;
        public byte Alarms;
        public bool PollDataUpdated;
        public bool OutOfSync;
        public InstrumentState State;
		public SweepState SwState;
        public uint SweepDataPointsCount;
        public uint FirmwareWaitForData_ms;

        /// <summary>
        /// Mode is converted by a cast, and State and SwState by the iVA protocol converters.
        /// </summary>
        public CaaSimpleSweepData(Gardezo.CaaCore.IvaProtoMan.SimpleSweepData data)
        {
            SweepIteration = data.SweepIteration;
            DataRange_Hz = new Range(data.DataRange_Hz.Start, data.DataRange_Hz.Stop, data.DataRange_Hz.Step);
            Peak = data.Peak;
            Mode = (AdcMode)data.Mode;
            InjectionSide = data.InjectionSide;
            Complete = data.Complete;
            SweepRangeIndex = data.SweepRangeIndex;
            SweepDataStartTime_ms = data.SweepDataStartTime_ms;
            SweepDataDuration_ms = data.SweepDataDuration_ms;
            Alarms = data.Alarms;
            PollDataUpdated = data.PollDataUpdated;
            OutOfSync = data.OutOfSync;
            State = data.State.FromIvaProtoman();
			SwState = data.SwState.FromIvaProtoman();
            SweepDataPointsCount = data.SweepDataPointsCount;
            FirmwareWaitForData_ms = data.FirmwareWaitForData_ms;
        }

        /// <summary>
        /// Makes the same copy as the iVA constructor, but State and SwState go through the iWA
        /// converters.
        /// </summary>
        public CaaSimpleSweepData(Gardezo.CaaCore.IwaProtoMan.SimpleSweepData data)
        {
            SweepIteration = data.SweepIteration;
            DataRange_Hz = new Range(data.DataRange_Hz.Start, data.DataRange_Hz.Stop, data.DataRange_Hz.Step);
            Peak = data.Peak;
            Mode = (AdcMode)data.Mode;
            InjectionSide = data.InjectionSide;
            Complete = data.Complete;
            SweepRangeIndex = data.SweepRangeIndex;
            SweepDataStartTime_ms = data.SweepDataStartTime_ms;
            SweepDataDuration_ms = data.SweepDataDuration_ms;
            Alarms = data.Alarms;
            PollDataUpdated = data.PollDataUpdated;
            OutOfSync = data.OutOfSync;
            State = data.State.FromIwaProtoman();
			SwState = data.SwState.FromIwaProtoman();
            SweepDataPointsCount = data.SweepDataPointsCount;
            FirmwareWaitForData_ms = data.FirmwareWaitForData_ms;
        }
    }
}
