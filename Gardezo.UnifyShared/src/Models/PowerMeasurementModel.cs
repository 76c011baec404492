/*
 * Wraps a PowerMeasurement as an observable view model and caches its Range_kHz and Type. Setting
 * either property here writes the value through to the wrapped measurement only when it actually
 * changed. Changes made on the measurement itself flow back through the constructor's handler.
 */
using GalaSoft.MvvmLight;
using Gardezo.Platform;
using Range = Gardezo.Platform.Range;
using Gardezo.Platform.Plots;

namespace Gardezo.UnifyShared.Models
{
	public class PowerMeasurementModel : ObservableObject
    {
        private PowerMeasurement m_measurement = null;
        private Range m_range_kHz;
        private PowerMeasurementType m_type;

        /// <summary>
        /// Chains through the id constructor with a fresh id, creating a new PowerMeasurement over
        /// the given range.
        /// </summary>
        public PowerMeasurementModel(Range range_kHz) : this(ConfigurationManager.NewId(), range_kHz)
		{
		}

        public PowerMeasurementModel(string id, Range range_kHz) : this(new PowerMeasurement(id, range_kHz))
		{
		}

        /// <summary>
        /// Takes the measurement as given and starts the caches from its current values.
        /// </summary>
        public PowerMeasurementModel(PowerMeasurement meausrement)
        {
            m_measurement = meausrement;
            m_range_kHz = meausrement.Range_kHz;
            m_type = meausrement.Type;
            // Changes made directly on the wrapped measurement are forwarded under the same
            // property name, after the cached Range_kHz and Type fields are refreshed.
            m_measurement.PropertyChanged += (s, e) =>
            {
                m_range_kHz = m_measurement.Range_kHz;
                m_type = m_measurement.Type;
                RaisePropertyChanged(e.PropertyName);
            };
        }

        public PowerMeasurement Measurement => m_measurement;

        public Range Range_kHz
        {
            get
            {
                return m_range_kHz;
            }
            set
            {
                // Set returns true only when the value differs and has raised PropertyChanged. If
                // the measurement then raises its own event for this write, the constructor's
                // handler re-reads both fields and raises the event again.
                if (Set(ref m_range_kHz, value))
                    m_measurement.Range_kHz = m_range_kHz;
            }
        }

        public PowerMeasurementType Type
        {
            get
            {
                return m_type;
            }
            set
            {
                if (Set(ref m_type, value))
                    m_measurement.Type = m_type;
            }
        }
    }
}
