/*
 * Configures an iVA sweep and its automatic receive-path switching. ConfigureSweepAsync first
 * hands the sweep settings held in this class's properties to the device, then derives the
 * switching parameters. By default it uses fixed frequency edges and raw thresholds. With
 * switching enabled and an iVA factory calibration loaded, it converts the dBm thresholds to raw
 * values at both ends of the high- and low-power receive calibration ranges. Each range is reduced
 * to a start frequency in MHz, a start raw threshold and a slope. Transometer setup calls pass
 * straight to the client.
 */
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Calibration;
using Gardezo.CaaCore.Enums;
using Gardezo.CaaCore.Iva.Calibration;
using Gardezo.Platform;
using Gardezo.Platform.Calibration;
using Gardezo.Platform.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Gardezo.CaaCore.Iva
{
    public class IvaSweeper : CaaSweeper
    {
        private Iva m_iva;

        public IvaSweeper(Iva iva) : base(iva)
        {
            m_iva = iva;
        }

        /// <summary>
        /// SynthOperations, SweepRanges_kHz and NumberSweeps are only stored here; they take effect
        /// when ConfigureSweepAsync sends them to the device.
        /// </summary>
        public override Dictionary<SynthType, SynthOperation> SynthOperations { get; set; }

        public override List<Gardezo.Platform.Range> SweepRanges_kHz { get; set; }

        public override uint NumberSweeps { get; set; }

        /// <summary>
        /// The thresholds are in dBm and are read by ConfigureSweepAsync only when
        /// RxSwitchingEnabled is true.
        /// </summary>
        public override bool RxSwitchingEnabled { get; set; }
        public override double RxHighThreshold_dBm { get; set; }
        public override double RxLowThreshold_dBm { get; set; }

        public override async Task<uint> SetupTransometerTxAsync(ushort startOffset_ms, byte pointDelay_ms)
        {
            return await m_iva.Client.SetupTransometerTxAsync(startOffset_ms, pointDelay_ms);
        }

        public override async Task SetupTransometerRxAsync(uint start_ticks, ushort startOffset_ms, byte pointDelay_ms, float ifFilterOffset_kHz)
        {
            await m_iva.Client.SetupTransometerRxAsync(start_ticks, startOffset_ms, pointDelay_ms, ifFilterOffset_kHz);
        }

        public override async Task ConfigureSweepAsync(InstrumentState state, LoInjectionSide injectionSide, double altFreq_kHz)
        {
            await m_iva.SetupSweepAsync(state, SynthOperations, SweepRanges_kHz, NumberSweeps, injectionSide, altFreq_kHz, SimpleData);

            // These defaults apply when switching is disabled or the factory calibration is not an
            // iVA one; both slopes stay zero.
            double rxHighStartFreq_kHz = 550000d;
            double rxHighEndFreq_kHz = 2810000d;
            double rxLowStartFreq_kHz = 550000d;
            double rxLowEndFreq_kHz = 2810000d;
            double rxHighThresholdStart_Raw = 10000d;
            double rxHighThresholdEnd_Raw = 10000d;
            double rxLowThresholdStart_Raw = 62000;
            double rxLowThresholdEnd_Raw = 62000;
            double rxHighSlope = 0d;
            double rxLowSlope = 0d;

            if (RxSwitchingEnabled && m_iva.FactoryCalibration is IvaFactoryCalibration ivaFactoryCalibration)
            {
                // The range edges are the first and last calibrated frequencies of the HighSide0
                // data, which also feeds the conversions below whatever injectionSide was passed
                // in.
                rxHighStartFreq_kHz = ivaFactoryCalibration.ReceiverData[IvaCal.ReceiveHighPower].Data[LoInjectionSide.HighSide0].Keys.First();
                rxHighEndFreq_kHz = ivaFactoryCalibration.ReceiverData[IvaCal.ReceiveHighPower].Data[LoInjectionSide.HighSide0].Keys.Last();
                rxLowStartFreq_kHz = ivaFactoryCalibration.ReceiverData[IvaCal.ReceiveLowPower].Data[LoInjectionSide.HighSide0].Keys.First();
                rxLowEndFreq_kHz = ivaFactoryCalibration.ReceiverData[IvaCal.ReceiveLowPower].Data[LoInjectionSide.HighSide0].Keys.Last();

                // Each threshold is looked up by its calibrated dBm value to give the raw value at
                // that edge frequency; a null lookup becomes 0.
                rxHighThresholdStart_Raw = CaaFactoryCalibration.GetValueFromData<CalPoint>(CalPoint.Property.Raw, CalPoint.Property.Calibrated, RxHighThreshold_dBm, rxHighStartFreq_kHz, ivaFactoryCalibration.ReceiverData[IvaCal.ReceiveHighPower].Data[LoInjectionSide.HighSide0]).GetValueOrDefault();
                rxHighThresholdEnd_Raw = CaaFactoryCalibration.GetValueFromData<CalPoint>(CalPoint.Property.Raw, CalPoint.Property.Calibrated, RxHighThreshold_dBm, rxHighEndFreq_kHz, ivaFactoryCalibration.ReceiverData[IvaCal.ReceiveHighPower].Data[LoInjectionSide.HighSide0]).GetValueOrDefault();
                rxLowThresholdStart_Raw = CaaFactoryCalibration.GetValueFromData<CalPoint>(CalPoint.Property.Raw, CalPoint.Property.Calibrated, RxLowThreshold_dBm, rxLowStartFreq_kHz, ivaFactoryCalibration.ReceiverData[IvaCal.ReceiveLowPower].Data[LoInjectionSide.HighSide0]).GetValueOrDefault();
                rxLowThresholdEnd_Raw = CaaFactoryCalibration.GetValueFromData<CalPoint>(CalPoint.Property.Raw, CalPoint.Property.Calibrated, RxLowThreshold_dBm, rxLowEndFreq_kHz, ivaFactoryCalibration.ReceiverData[IvaCal.ReceiveLowPower].Data[LoInjectionSide.HighSide0]).GetValueOrDefault();

                // The slope is in raw units per MHz: thresholds of 10000 and 12260 over the
                // default 550000 to 2810000 kHz span (2260 MHz) give 1.0.
                rxHighSlope = (rxHighThresholdEnd_Raw - rxHighThresholdStart_Raw) / ((rxHighEndFreq_kHz - rxHighStartFreq_kHz) / 1000.0);
                rxLowSlope = (rxLowThresholdEnd_Raw - rxLowThresholdStart_Raw) / ((rxLowEndFreq_kHz - rxLowStartFreq_kHz) / 1000.0);

                Console.WriteLine($"{m_iva.Identifier} Rx High {rxHighStartFreq_kHz}:{rxHighEndFreq_kHz}\t{RxHighThreshold_dBm}:{rxHighThresholdStart_Raw} - {rxHighThresholdEnd_Raw}, {rxHighSlope}");
                Console.WriteLine($"{m_iva.Identifier} Rx Low {rxLowStartFreq_kHz}:{rxLowEndFreq_kHz}\t{RxLowThreshold_dBm}:{rxLowThresholdStart_Raw} - {rxLowThresholdEnd_Raw}, {rxLowSlope}");
            }

            // Only start values and slopes are sent. Frequencies go as whole MHz, so 550000 kHz
            // becomes 550, and the fractional part of each raw threshold is truncated.
            await m_iva.SetupRxSwitchingAsync(
                RxSwitchingEnabled,
                (ushort)(rxHighStartFreq_kHz / 1000), (ushort)rxHighThresholdStart_Raw, (float)rxHighSlope,
                (ushort)(rxLowStartFreq_kHz / 1000), (ushort)rxLowThresholdStart_Raw, (float)rxLowSlope);
        }
    }
}
