/*
 * Records one six-port reading as two sets of four values for ports 3 to 6, a plain set and a dBm
 * set. The indexer reaches only the dBm set, mapping 0..3 to ports 3..6. The four-argument
 * constructor fills only the dBm values and leaves the plain ones at 0.
 */
using System;

namespace Gardezo.Platform.Calibration
{
	public class SixPortMeasurement
	{
		public double Port3;
		public double Port4;
		public double Port5;
		public double Port6;
		
		public double Port3_dBm;
		public double Port4_dBm;
		public double Port5_dBm;
		public double Port6_dBm;
		
		public SixPortMeasurement()
		{
		}
		
		public SixPortMeasurement(double port3, double port4, double port5, double port6, double port3_dBm, double port4_dBm, double port5_dBm, double port6_dBm)
		{
			Port3 = port3;
			Port4 = port4;
			Port5 = port5;
			Port6 = port6;

			Port3_dBm = port3_dBm;
			Port4_dBm = port4_dBm;
			Port5_dBm = port5_dBm;
			Port6_dBm = port6_dBm;
		}

		public SixPortMeasurement(double port3_dBm, double port4_dBm, double port5_dBm, double port6_dBm)
			: this(0.0, 0.0, 0.0, 0.0, port3_dBm, port4_dBm, port5_dBm, port6_dBm)
		{ }

		/// <summary>
		/// Copies all eight doubles, so later changes to either object do not affect the other.
		/// </summary>
		public SixPortMeasurement(SixPortMeasurement m) 
			: this(m.Port3, m.Port4, m.Port5, m.Port6, m.Port3_dBm, m.Port4_dBm, m.Port5_dBm, m.Port6_dBm)
		{ }

		/// <summary>
		/// Index 0 is port 3, so m[2] reads Port5_dBm; any index outside 0..3 throws
		/// IndexOutOfRangeException, on get and set alike.
		/// </summary>
		public double this[int index]
		{	
			get 
			{
				switch (index)
				{	
					case 0: return Port3_dBm;
					case 1: return Port4_dBm;
					case 2: return Port5_dBm;
					case 3: return Port6_dBm;
					default: throw new IndexOutOfRangeException();
				}
			}
			set 
			{ 
				switch (index)
				{	
					case 0: Port3_dBm = value; break;
					case 1: Port4_dBm = value; break;
					case 2: Port5_dBm = value; break;
					case 3: Port6_dBm = value; break;
					default: throw new IndexOutOfRangeException();
				}
			}
		}

	}
}
