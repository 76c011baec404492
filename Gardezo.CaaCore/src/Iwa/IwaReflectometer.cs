using Gardezo.CaaCommon;
using Gardezo.Platform;
using System;
using System.Collections.Generic;

namespace Gardezo.CaaCore.Iwa
{
    /// <summary>
    /// Implementation of the Reflectometer interface for the iWA.
    /// </summary>
    public class IwaReflectometer : CaaReflectometer
    {
        private Iwa m_iwa;

        /// <summary>
        /// Initialize a new instance of CaaReflectometer.
        /// </summary>
        /// <param name="iwa">Handle to an Iwa interface</param>
        public IwaReflectometer(Iwa iwa) : base(iwa)
        {
            m_iwa = iwa;
        }

        /// <summary>
        /// Process a chunk of data to return an Iwa reflectometer result.
        /// </summary>
        /// <param name="data">SweepData recived from the iWA</param>
        /// <returns>ReflectometerResult containg data collected from the iWA sweep</returns>
        protected override ReflectometerResult Process(SweepData data)
        {
            // Each list is keyed by the sweep's independent value, time or frequency. A repeated
            // key makes Add throw, so every point in a sweep must have a distinct key.
            var unresolvedCoefficients = new SortedList<double, ComplexNumber>();
            var resolvedCoefficients = new SortedList<double, ComplexNumber>();
            var resolvedFactoryCoefficients = new SortedList<double, ComplexNumber>();

            LoInjectionSide loInjectionSide = default(LoInjectionSide);
            for (var i = 0; i < data.CalibratedValues.Count; ++i)
            {
                // The result carries only the last point's injection side; it is meaningful only
                // if the whole sweep uses one side.
                loInjectionSide = data.LoInjectionSide[i][0];

                double independantValue = data.TimeMode ? data.Times_ms[i] : data.Frequencies_kHz[i];
                // In time mode the frequency does not change, so every point is resolved at the
                // first frequency.
                double dependantValue   = data.TimeMode ? data.Frequencies_kHz[0] : data.Frequencies_kHz[i];

                // Extract the reference power, magnitude and phase for the complex value.
                double rawMag_dBm = data.CalibratedValues[i][0];

                double magnitude_dB = data.CalibratedValues[i][2];

                double phase_deg = data.CalibratedValues[i][1];

                // Measured level minus reference level, in dB. A 20 dB divisor treats it as a
                // voltage ratio: rX = -6 dB gives about 0.501.
                double rX = magnitude_dB - rawMag_dBm;
                double magnitude_unitless = Math.Pow(10, (rX / 20.0));

                double phase_rad = phase_deg * (Math.PI / 180.0);

                // Polar to rectangular form. Magnitude 0.5 at 90° gives roughly (0, 0.5).
                var unresolved = new ComplexNumber(magnitude_unitless * Math.Cos(phase_rad), magnitude_unitless * Math.Sin(phase_rad));

                ComplexNumber? resolved = null;
                ComplexNumber? factoryResolved = null;

                unresolvedCoefficients.Add(independantValue, unresolved);

                // The user plane is used only when it is valid and holds data for this injection
                // side. Otherwise the point is left out of the resolved list, which can then be
                // shorter than the unresolved one.
                if (m_iwa.ReferencePlane.IsValid)
                {
                    if (m_iwa.ReferencePlane.Data.ContainsKey(loInjectionSide) && m_iwa.ReferencePlane.Data[loInjectionSide].Count > 0)
                    {
                        // Resolve the measurement to the reference plane
                        resolved = m_iwa.ReferencePlane.GetReflectionCoefficient(dependantValue, unresolved, loInjectionSide);

                        resolvedCoefficients.Add(independantValue, resolved.Value);
                    }
                }

                // The factory plane needs only to be non-null, not valid, and it is still skipped
                // when it has no data for this side.
                if(m_iwa.FactoryReferencePlane != null)
                {
                    if (m_iwa.FactoryReferencePlane.Data.ContainsKey(loInjectionSide) && m_iwa.FactoryReferencePlane.Data[loInjectionSide].Count > 0)
                    {
                        // Resolve the measurement to the factory reference plane
                        factoryResolved = m_iwa.FactoryReferencePlane.GetReflectionCoefficient(dependantValue, unresolved, loInjectionSide);

                        resolvedFactoryCoefficients.Add(independantValue, factoryResolved.Value);
                    }
                }

                // Only the user-plane result is logged; the factory-resolved value is not passed
                // to the log.
                LogMeasurement(dependantValue, loInjectionSide, data.RawValues[i], data.CalibratedValues[i], rX, data.ReceiverTemperature_C, resolved);
            }

            // SweepDataStart_ms is converted to seconds for the result.
            return new ReflectometerResult(data.SweepDataStart_ms / 1000.0, data.SweepIteration, data.SweepRange_kHz, data.Complete, unresolvedCoefficients, resolvedCoefficients, resolvedFactoryCoefficients, loInjectionSide);
        }
    }
}
