/*
 * Holds one test limit for a plot (its bounds, type, units and audio tone settings) and checks a
 * measured result against it. Each settable property raises PropertyChanged only when the stored
 * value differs, and CopyFrom goes through those setters. Callers should check IsValid before
 * Test, because Test throws InvalidOperationException on an invalid limit. Test picks its rule
 * from Type, passes the result's extremes through UnitExtensions.Convert and compares them with
 * Y1, Tolerance or Ripple. For PIMFinder measurements, a failing Maximum test is held across later
 * calls for a latch window.
 */
using System.ComponentModel;

namespace Gardezo.Platform.Plots
{
	public class Limit : INotifyPropertyChanged
	{
		/// <summary>
		/// Length of the PIMFinder latch in milliseconds. After a failing Maximum test, Test keeps
		/// returning false until this much time has passed since that failure.
		/// </summary>
		private const double DYNAMIC_AUDIO_LACTCH_MS = 1000;

		/// <summary>
		/// Local time of the latest failing PIMFinder Maximum test. It is null until the first
		/// failure and is kept per instance, so the latch spans separate Test calls.
		/// </summary>
		private DateTime? m_lastPimFinderFailTimestamp = null;

		string m_label;
		double m_x1;
		double m_x2;
		double m_y1;
		double m_y2;
		double m_ripple;
		double m_tolerance;
		double m_audioSquelchYPosition_dBm;
		double m_audioMinToneYOffset_dB;
		double m_audioMaxToneYOffset_dB;
		LimitType m_type;
		MeasurementType m_measurementType;
		Units.Unit m_xUnit;
		Units.Unit m_yUnit;

		public Limit( string id )
		{
			Id = id;
		}

		public event PropertyChangedEventHandler? PropertyChanged;

		public string Id { get; private set; }

		/// <summary>
		/// The version name of the limit's current definition.
		/// </summary>
		public string LatestVersion { get; set; } = "1";

		public string Label
		{
			get { return m_label; }
			set
			{
				if ( m_label != value )
				{
					m_label = value;
					FirePropertyChanged( "Label" );
				}
			}
		}

		public bool IsInfiniteX
		{
			// True when either X bound is positive or negative infinity.
			get { return double.IsInfinity( X1 ) || double.IsInfinity( X2 ); }
		}

		public double X1
		{
			get	{ return m_x1; }
			set
			{
				// Setters compare before assigning. Because NaN != NaN is true, assigning NaN
				// again raises PropertyChanged every time.
				if ( m_x1 != value )
				{
					m_x1 = value;
					FirePropertyChanged( "X1" );
				}
			}
		}

		public double X2
		{
			get { return m_x2; }
			set
			{
				if ( m_x2 != value )
				{
					m_x2 = value;
					FirePropertyChanged( "X2" );
				}
			}
		}

		/// <summary>
		/// Write-only shortcut that sets Y1 and Y2 to one value. It skips the change check and
		/// raises PropertyChanged for Y1 only.
		/// </summary>
		public double Y { set { m_y1 = m_y2 = value; FirePropertyChanged( "Y1" ); } }

		public double Y1
		{
			get	{ return m_y1; }
			set
			{
				if ( m_y1 != value )
				{
					m_y1 = value;
					FirePropertyChanged( "Y1" );
				}
			}
		}

		public double Y2
		{
			get { return m_y2; }
			set
			{
				if ( m_y2 != value )
				{
					m_y2 = value;
					FirePropertyChanged( "Y2" );
				}
			}
		}

		public double Ripple
		{
			get { return m_ripple; }
			set
			{
				if ( m_ripple != value )
				{
					m_ripple = value;
					FirePropertyChanged( "Ripple" );
				}
			}
		}

		public double Tolerance
		{
			get { return m_tolerance; }
			set
			{
				if ( m_tolerance != value )
				{
					m_tolerance = value;
					FirePropertyChanged( "Tolerance" );
				}
			}
		}

		public double AudioSquelchYPosition
		{
			get { return m_audioSquelchYPosition_dBm; }
			set
			{
				if ( m_audioSquelchYPosition_dBm != value )
				{
					m_audioSquelchYPosition_dBm = value;
					FirePropertyChanged( "AudioSquelchYPosition" );
				}
			}
		}

		public double AudioMinToneYOffset
		{
			get { return m_audioMinToneYOffset_dB; }
			set
			{
				if ( m_audioMinToneYOffset_dB != value )
				{
					m_audioMinToneYOffset_dB = value;
					FirePropertyChanged( "AudioMinToneYOffset" );
				}
			}
		}

		public double AudioMaxToneYOffset
		{
			get { return m_audioMaxToneYOffset_dB; }
			set
			{
				if ( m_audioMaxToneYOffset_dB != value )
				{
					m_audioMaxToneYOffset_dB = value;
					FirePropertyChanged( "AudioMaxToneYOffset" );
				}
			}
		}

		public LimitType Type
		{
			get { return m_type; }
			set
			{
				if ( m_type != value )
				{
					m_type = value;
					FirePropertyChanged( "Type" );
				}
			}
		}

		public MeasurementType MeasurementType
		{
			get { return m_measurementType; }
			set
			{
				if ( m_measurementType != value )
				{
					m_measurementType = value;
					FirePropertyChanged( "MeasurementType" );
				}
			}
		}

		public Gardezo.Platform.Units.Unit XUnit
		{
			get { return m_xUnit; }
			set
			{
				if ( m_xUnit != value )
				{
					m_xUnit = value;
					FirePropertyChanged( "XUnit" );
				}
			}
		}

		public Units.Unit YUnit
		{
			get { return m_yUnit; }
			set
			{
				if ( m_yUnit != value )
				{
					m_yUnit = value;
					FirePropertyChanged( "YUnit" );
				}
			}
		}

		/// <summary>
		/// Copies every setting of <paramref name="other"/> but its Id into this limit, through
		/// the properties, so each change raises PropertyChanged.
		/// </summary>
		public void CopyFrom( Limit other )
		{
			Type = other.Type;
			Label = other.Label;
			X1 = other.X1;
			X2 = other.X2;
			Y1 = other.Y1;
			Y2 = other.Y2;

			MeasurementType = other.MeasurementType;
			XUnit = other.XUnit;
			YUnit = other.YUnit;

			Ripple = other.Ripple;
			Tolerance = other.Tolerance;

			AudioMinToneYOffset = other.AudioMinToneYOffset;
			AudioMaxToneYOffset = other.AudioMaxToneYOffset;
			AudioSquelchYPosition = other.AudioSquelchYPosition;
		}

		public bool IsValid
		{
			get
			{
				// Each type checks only the fields Test reads for it. Minimum and Maximum need
				// finite, equal Y1 and Y2; Tolerance also needs a finite, positive Tolerance;
				// Ripple needs only a finite, positive Ripple.
				switch ( Type )
				{
					case LimitType.Minimum:
					case LimitType.Maximum:
						// With VSWR as the Y unit, the level must be at least 1. For example, Y1 =
						// Y2 = 0.8 is invalid, while 1.5 passes.
						return !double.IsNaN( Y1 ) && !double.IsInfinity( Y1 ) && !double.IsNaN( Y2 ) && !double.IsInfinity( Y2 ) && Y1 == Y2 && (YUnit != Gardezo.Platform.Units.Unit.VSWR || Y1 >= 1);
					case LimitType.Tolerance:
						return !double.IsNaN( Y1 ) && !double.IsInfinity( Y1 ) && !double.IsNaN( Y2 ) && !double.IsInfinity( Y2 ) && !double.IsNaN( Tolerance ) && !double.IsInfinity( Tolerance ) && Tolerance > 0 && Y1 == Y2 && (YUnit != Gardezo.Platform.Units.Unit.VSWR || Y1 >= 1);
					case LimitType.Ripple:
						return !double.IsNaN( Ripple ) && !double.IsInfinity( Ripple ) && Ripple > 0;
					default:
                        // An undefined LimitType value makes the getter throw instead of reporting
                        // false.
                        throw new InvalidEnumArgumentException("Type", (int)Type, typeof(LimitType));
				}
			}
		}

		public bool? Test( LimitResult currentResult, Units.Unit resultYUnit, double? p1_dBm, double? p2_dBm )
		{
			if ( !IsValid )
				throw new InvalidOperationException("An invalid limit cannot be tested");

			switch ( Type )
			{
				case LimitType.Maximum:
					// A result with no maximum gives null, meaning not tested, instead of a pass
					// or a fail.
					if ( ! currentResult.Maximum.HasValue )
					{
						return null;
					}
					// Passes when the converted maximum is at or below Y1.
					var maxTresult = Units.UnitExtensions.Convert( YUnit, currentResult.Maximum.Value.Y, resultYUnit, p1_dBm, p2_dBm ) <= Y1;

					if (this.MeasurementType == MeasurementType.PIMFinder) //Apply Audio Latch to PIM
					{
						if (maxTresult == false)
						{
							// Every failure restarts the latch window.
							m_lastPimFinderFailTimestamp = DateTime.Now;
						}

						if (m_lastPimFinderFailTimestamp != null)
						{
							// Trace: a failure at 0 ms, followed by passing values at 400 ms and
							// 1200 ms, returns false, false, true, since 400 is under 1000 and
							// 1200 is not.
							if (TimeSpan.FromTicks(DateTime.Now.Ticks - m_lastPimFinderFailTimestamp.Value.Ticks).TotalMilliseconds < DYNAMIC_AUDIO_LACTCH_MS)
							{
								maxTresult = false;
							}
						}
					}

					return maxTresult;
				case LimitType.Minimum:
					if ( !currentResult.Minimum.HasValue )
					{
						return null;
					}
					// Passes when the converted minimum is at or above Y1.
					return Units.UnitExtensions.Convert( YUnit, currentResult.Minimum.Value.Y, resultYUnit, p1_dBm, p2_dBm ) >= Y1;
				case LimitType.Tolerance:
					if ( !currentResult.Maximum.HasValue || !currentResult.Minimum.HasValue )
					{
						return null;
					}
					var max = Units.UnitExtensions.Convert( YUnit, currentResult.Maximum.Value.Y, resultYUnit, p1_dBm, p2_dBm );
					var min = Units.UnitExtensions.Convert( YUnit, currentResult.Minimum.Value.Y, resultYUnit, p1_dBm, p2_dBm );
					// Y1 is the centre of a symmetric band. For example, Y1 = -100 and Tolerance =
					// 5 give -95 and -105, and Math.Abs makes the sign of Tolerance irrelevant.
					var testUpper = Y1 + Math.Abs( Tolerance );
					var testLower = Y1 - Math.Abs( Tolerance );

					if (this.MeasurementType == MeasurementType.PIMFinder)
					{
						// PIMFinder checks only the upper edge. With the band above, max -97 and
						// min -110 pass here but would fail the two-sided test.
						return Math.Max(max, min) <= testUpper;// test for upper limit
					}
					else
					{
						// Math.Max and Math.Min accept the two converted values in either order.
						return Math.Max(max, min) <= testUpper && Math.Min(max, min) >= testLower;
					}
				case LimitType.Ripple:
					if ( !currentResult.Maximum.HasValue || !currentResult.Minimum.HasValue )
					{
						return null;
					}
					var maximum = Units.UnitExtensions.Convert( YUnit, currentResult.Maximum.Value.Y, resultYUnit, p1_dBm, p2_dBm );
					var minimum = Units.UnitExtensions.Convert( YUnit, currentResult.Minimum.Value.Y, resultYUnit, p1_dBm, p2_dBm );
					// The comparison is strict, so a spread of exactly Ripple fails. For example,
					// max 3, min 1 and Ripple 2 give 2 < 2, which is false.
					return Math.Abs( maximum - minimum ) < Math.Abs( Ripple );
				default: 
					throw new InvalidEnumArgumentException("Type", (int)Type, typeof(LimitType));
			}
		}

		private void FirePropertyChanged( string propertyName )
		{
			PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
		}
	}
}
