/*
 * Turns one chunk of sweep data into reflection coefficients. Each point's calibrated reading goes
 * through the factory reflectometer calibration. When a valid reference plane has data for that
 * point's LO injection side, the result also goes through the reference plane, filling a second,
 * embedded series. Every point is logged, with forward power when enabled. Processing time and
 * point counts accumulate across chunks until a chunk marked Complete; then an average is logged
 * and the counters reset.
 */
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Calibration;
using Gardezo.CaaCore.Iva.Calibration;
using Gardezo.Platform;
using Gardezo.Platform.Calibration;
using Gardezo.Platform.Collections;
using static Gardezo.Platform.Calibration.SixPortUtilities;
using System;
using System.Collections.Generic;

namespace Gardezo.CaaCore.Iva
{
    public class IvaReflectometer : CaaReflectometer
    {
        private readonly Iva m_iva;
        private int m_count = 0;
        private double m_time_ms = 0;

        public IvaReflectometer(Iva iva) : base(iva)
        {
            m_iva = iva;
        }

        protected override ReflectometerResult Process(SweepData data)
        {
            // Throws when raw readings exist without calibrated values, or when the calibrated
            // list is empty.
            if ((data.RawValues.Count > 0 && data.CalibratedValues == null) || data.CalibratedValues.Count == 0)
            {
                throw new CaaException("No factory calibration available");
            }

            var result = new SortedList<double, ComplexNumber>();
            var embedResult = new SortedList<double, ComplexNumber>();

            var startLoggedTime = DateTime.Now;
            string message = null;
            var injectionSide = LoInjectionSide.Off;
            List<double[]> fieldCorrectionPower = null;
            // The cast is outside the try below, so a factory calibration of another type surfaces
            // as InvalidCastException rather than CaaException.
            var factory = (IvaFactoryCalibration)m_iva.FactoryCalibration;

            // Forward power is calibrated once for the whole chunk, and fieldCorrectionPower[i]
            // below indexes it by point.
            if (CaaResources.INCLUDE_FOWARD_POWER_IN_LOGS && factory.ReflectometerData.ForwardPowerAvailable)
            {
                fieldCorrectionPower = m_iva.Calibrate(data, factory.ReflectometerData.TemperatureCoefficients);
            }

            for (var i = 0; i < data.Count; i++)
            {
                // In time mode, points are keyed by time and all use the first frequency;
                // otherwise each point is keyed by its own frequency.
                var xValue = data.TimeMode ? data.Times_ms[i] : data.Frequencies_kHz[i];
                var freq = data.TimeMode ? data.Frequencies_kHz[0] : data.Frequencies_kHz[i];

                var raw = data.RawValues[i];
                var calibrated = data.CalibratedValues[i];

                // Only the first entry of each point's injection-side array is used, and the last
                // point's value is returned with the result.
                injectionSide = data.LoInjectionSide[i][0];

                try
                {
                    var (measured, diagnostics, qCircles) = factory.ReflectometerData.GetReflectionCoefficientAndDiagnostics(freq, calibrated, injectionSide);

                    // SortedList.Add throws on a repeated key, so two points with the same time or
                    // frequency end in the CaaException below.
                    result.Add(xValue, measured);

                    RefCalConstants refConsts = null;
                    ComplexNumber? unFieldCorrectedMeasured = null;

                    if (m_iva.ReferencePlane.IsValid &&
                        m_iva.ReferencePlane.Data.ContainsKey(injectionSide) &&
                        m_iva.ReferencePlane.Data[injectionSide].Count > 0)
                    {
                        var (constants, unFieldCorrected) = m_iva.ReferencePlane.GetReflectionCoefficientAndDiagnostics(freq, measured, injectionSide);

                        refConsts = constants;
                        unFieldCorrectedMeasured = unFieldCorrected;

                        embedResult.Add(xValue, unFieldCorrectedMeasured.Value);
                    }

                    double? unFieldCorrectedForwardPower_dBm = null;
                    if (CaaResources.INCLUDE_FOWARD_POWER_IN_LOGS && factory.ReflectometerData.ForwardPowerAvailable)
                    {
                        unFieldCorrectedForwardPower_dBm = factory.ReflectometerData.GetForwardPower_dBm(freq, injectionSide, fieldCorrectionPower[i]);
                    }

                    LogMeasurement(freq, injectionSide, raw, calibrated, measured, qCircles, refConsts, unFieldCorrectedMeasured, unFieldCorrectedForwardPower_dBm);
                }
                catch (Exception e)
                {
                    // Any failure for a point aborts the whole chunk, keeping the original
                    // exception as the inner exception.
                    throw new CaaException("Reflectometer: Failed to get calibrated value.", e);
                }
            }

            if (message != null)
            {
                Log(message);
            }

            m_count += data.Count;
            // Example: three chunks of 100 points taking 500 ms each log an average of 5.0ms, 300
            // points in 1.5s.
            m_time_ms += new TimeSpan(DateTime.Now.Ticks - startLoggedTime.Ticks).TotalMilliseconds;
            if (data.Complete)
            {
                Log("Average processing time: {0:0.0}ms, {1} points in {2:0.0}s, Queue size: {3}, Field Calibrated: {4}",
                    m_time_ms / m_count, m_count, m_time_ms / 1000, m_iva.Events.Count + 1, embedResult.Count > 0);
                m_count = 0;
                m_time_ms = 0;
            }
            // Start time is converted from ms to seconds; the third series is always empty here,
            // and injectionSide stays Off when the chunk has no points.
            return new ReflectometerResult(data.SweepDataStart_ms / 1000.0, data.SweepIteration, data.SweepRange_kHz, data.Complete, result, embedResult, new SortedList<double, ComplexNumber>(), injectionSide);
        }
    }
}
