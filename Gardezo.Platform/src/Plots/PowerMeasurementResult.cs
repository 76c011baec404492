using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Gardezo.Platform.Plots
{
	/// <summary>
	/// Holds the latest power reading for one PowerMeasurement definition and raises
	/// PropertyChanged only when a value actually changes.
	/// </summary>
	public class PowerMeasurementResult : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler? PropertyChanged;

		private double m_power_dBm;
		private double? m_ifBandwidth_kHz;
		private double? m_hpBandwidth_kHz;
		private bool m_isValid;

		public PowerMeasurementResult(PowerMeasurement powerMeasurement)
		{
			Definition = powerMeasurement;
			// Negative infinity is the dBm form of zero linear power, so an unmeasured result
			// reads as no signal.
			m_power_dBm = double.NegativeInfinity;
		}

		public PowerMeasurement Definition { get; private set; }

		public double Power_dBm
		{
			get { return m_power_dBm; }
			private set
			{
				if (m_power_dBm != value)
				{
					m_power_dBm = value;
					FirePropertyChanged(nameof(Power_dBm));
				}
			}
		}

		public double? IFBandwidth_kHz
		{
			get { return m_ifBandwidth_kHz; }
			private set
			{
				if (m_ifBandwidth_kHz != value)
				{
					m_ifBandwidth_kHz = value;
					FirePropertyChanged(nameof(IFBandwidth_kHz));
				}
			}
		}

		public double? HPBandwidth_kHz
		{
			get { return m_hpBandwidth_kHz; }
			private set
			{
				if (m_hpBandwidth_kHz != value)
				{
					m_hpBandwidth_kHz = value;
					FirePropertyChanged(nameof(HPBandwidth_kHz));
				}
			}
		}

		public bool IsValid
		{
			get { return m_isValid; }
			set
			{
				if (m_isValid != value)
				{
					m_isValid = value;
					// Clearing validity also resets the power to negative infinity, so an invalid
					// result never keeps an old reading.
					if (!value)
						Power_dBm = double.NegativeInfinity;
					FirePropertyChanged(nameof(IsValid));
				}
			}
		}

		/// <summary>
		/// Points are first converted to kHz and dBm so they can be tested against Range_kHz and
		/// summed as linear milliwatts.
		/// </summary>
		public void Update(IEnumerable<PointD> points, Units.Unit xUnit, Units.Unit yUnit, double? ifbw_kHz, double? hpbw_kHz)
		{
			double powerSum = 0.0;
			IFBandwidth_kHz = ifbw_kHz;
			HPBandwidth_kHz = hpbw_kHz;

			List<PointD> convPoints = new List<PointD>();
			foreach (PointD p in points)
				convPoints.Add(new PointD(Units.Frequency.Convert(Units.Unit.kHz, p.X, xUnit), Units.Power.Convert(Units.Unit.dBm, p.Y, yUnit)));

			switch (Definition.Type)
			{
				case PowerMeasurementType.CW:
					// CW power is the linear sum of every bin in range; two bins at -10 dBm give
					// 0.1 + 0.1 = 0.2 mW, about -6.99 dBm. With no bin in range the sum stays 0
					// and the power is negative infinity.
					foreach (PointD point in convPoints)
						if (Definition.Range_kHz.Contains(point.X))
							powerSum += Math.Pow(10.0, point.Y / 10.0);
					Power_dBm = 10 * Math.Log10(powerSum);
					IsValid = true;
					break;

				case PowerMeasurementType.Modulated:
					// Without an IF bandwidth the result cannot be normalised, so it is marked
					// invalid.
					if (IFBandwidth_kHz == null)
					{
						IsValid = false;
						break;
					}

					// Interpolate the data to give us trapezoidal shape within bandwidth
					List<PointD> interpPoints = new List<PointD>();
					PointD prev = new PointD();
					bool hasPrev = false;
					foreach (PointD opoint in convPoints)
					{
						if (Definition.Range_kHz.Contains(opoint.X))
						{
							// Add a point at the start of the bandwidth if we are moving into it
							if (hasPrev && !Definition.Range_kHz.Contains(prev.X) && opoint.X != Definition.Range_kHz.Start)
							{
								double freq = Definition.Range_kHz.Start;
								// Linear interpolation in dB between the previous and current
								// point, evaluated at the window start.
								double amp = prev.Y + ((opoint.Y - prev.Y) * ((freq - prev.X) / (opoint.X - prev.X)));
								interpPoints.Add(new PointD(freq, amp));
							}
							interpPoints.Add(opoint);
						}
						else
						{
							if (Definition.Range_kHz.Contains(prev.X))
							{
								// We have previously added a point in the range and are moving out of range
								// Add a point at the end of the bandwidth
								// If the previous point was at the end of the bandwidth, we are done anyway
								if (prev.X == Definition.Range_kHz.End)
									break;

								double freq = Definition.Range_kHz.End;
								double amp = prev.Y + ((opoint.Y - prev.Y) * ((freq - prev.X) / (opoint.X - prev.X)));
								interpPoints.Add(new PointD(freq, amp));
								break;
							}
							else 
							{
								// Two points either side both outside bandwidth, but points in bandwidth
								if (prev.X < Definition.Range_kHz.Start && opoint.X > Definition.Range_kHz.End)
								{
									double freq = Definition.Range_kHz.Start;
									double amp = prev.Y + ((opoint.Y - prev.Y) * ((freq - prev.X) / (opoint.X - prev.X)));
									interpPoints.Add(new PointD(freq, amp));

									freq = Definition.Range_kHz.End;
									amp = prev.Y + ((opoint.Y - prev.Y) * ((freq - prev.X) / (opoint.X - prev.X)));
									interpPoints.Add(new PointD(freq, amp));
								}
							}

						}

						prev = opoint;
						hasPrev = true;
					}

					// Now compute the noise bandwidth power (trapezium integration)
					for (int i = 0; i < interpPoints.Count - 1; i++)
						powerSum += (Math.Pow(10.0, interpPoints[i].Y / 10.0) + Math.Pow(10.0, interpPoints[i + 1].Y / 10.0)) * (interpPoints[i + 1].X - interpPoints[i].X) ;

					// Halving completes the trapezium rule; the sum is in mW times kHz.
					powerSum /= 2.0;
					Power_dBm = 10 * Math.Log10(powerSum);

					// Rescale to IFBW...
					// Within adepter, we have a factor of 0.843 loss due to window function used in noise BW calc
					// To compensate, add -10.0 log(0.843) = +0.746
					// Also the measured RMS value has some scaling of the RMS. Tests suggest here that the following formula works to make things correct
					// corr = 20 * log10((HPBW + IFBW / 2) / HPBW)
					// This is roughly +1.6dB with the standard bandwidths we use, so we have added an additional 0.746 to arrive at 2.34
					Power_dBm = Power_dBm - 10 * Math.Log10(IFBandwidth_kHz.Value) + 2.34;

					IsValid = true;
					break;
			}
		}


		private void FirePropertyChanged(string propertyName)
		{
			// The handler is copied to a local so an unsubscribe between the null check and the
			// call cannot cause a null call.
			var eh = PropertyChanged;
			if (eh != null)
				eh(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
