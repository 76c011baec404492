using Gardezo.CaaCommon;
using Gardezo.CaaCore.Enums;
using Gardezo.CaaCore.IvaProtoMan;
using InstrumentState = Gardezo.CaaCommon.InstrumentState;

namespace Gardezo.CaaCore.Iva
{
    /// <summary>
    /// DebugData holds a snapshot of several important configuration states. See the
    /// Gardezo.CaaCore.Iva.Iva.XXX properties for information on each of these states.
    /// </summary>
    public class IvaDebugData
    {
        /// <summary>
        /// Plain public fields, filled once from the wire message; nothing here keeps them in sync
        /// with the instrument afterwards.
        /// </summary>
        public InstrumentState InstrumentState;
        public AdcMode AdcMode;
        public AdcParams AdcParams;
        public LoInjectionSide RxLoInjectionSide;
        /// <summary>
        /// In kHz
        /// </summary>
        public double RxFrequency_kHz;
        /// <summary>
        /// In kHz
        /// </summary>
        public double TxFrequency_kHz;
        /// <summary>
        /// This is an internal variable of the Iva's software and should be ignored.
        /// </summary>
        public uint SyncTime;

        internal IvaDebugData(DebugData info)
        {
            InstrumentState = info.InstrumentState.FromIvaProtoman();
            AdcMode = info.AdcMode.FromIvaProtoman();
            AdcParams = info.AdcParams.FromIvaProtoman();
            // Direct numeric cast, so the wire values must line up one-to-one with LoInjectionSide
            // members; an unknown value passes through unchecked.
            RxLoInjectionSide = (LoInjectionSide)info.RxLoInjectionSide;
            // Wire frequencies arrive in Hz; dividing by 1000.0 keeps fractions, e.g. 2400500 Hz
            // becomes 2400.5 kHz.
            RxFrequency_kHz = info.RxFrequency_Hz / 1000.0;
            TxFrequency_kHz = info.TxFrequency_Hz / 1000.0;
            SyncTime = info.SyncTime;
        }
    }
}
