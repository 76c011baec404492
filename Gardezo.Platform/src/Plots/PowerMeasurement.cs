/*
 * Describes one power measurement on a trace: a fixed Id plus a label, a kHz range and a type.
 * Changing any of the last three raises PropertyChanged, so bound views can update.
 */
using System;
using System.ComponentModel;

namespace Gardezo.Platform.Plots
{
	public class PowerMeasurement : INotifyPropertyChanged
	{
		private string m_label;
		private Range m_range_kHz;
		private PowerMeasurementType m_type;

		/// <summary>
		/// Range_kHz is assigned through its setter, but no handler can be attached yet, so no
		/// event fires here.
		/// </summary>
		public PowerMeasurement(string id, Range range_kHz)
		{
			Id = id;
			Range_kHz = range_kHz;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public string Id { get; private set; }
		public string Label
		{
			get => m_label;
			set
			{
				if (m_label != value)
				{
					m_label = value;
					FirePropertyChanged(nameof(Label));
				}
			}
		}
		public Range Range_kHz
		{
			get => m_range_kHz;
			set
			{
				// The range is compared by reference, so assigning a different Range object with
				// equal values still raises the event.
				if (!ReferenceEquals(m_range_kHz, value))
				{
					m_range_kHz = value;
					FirePropertyChanged(nameof(Range_kHz));
				}
			}
		}
		public PowerMeasurementType Type
		{
			get => m_type;
			set
			{
				if (m_type != value)
				{
					m_type = value;
					FirePropertyChanged(nameof(Type));
				}
			}
		}

		private void FirePropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}
}
