using System;
using System.Collections.Generic;
using Mirotix.Platform;
using Mirotix.Platform.PIM;
using static Gardezo.Platform.Pim.FrontEndLosses;

namespace Gardezo.BPIM.FrontEnd
{
	/// <summary>
	/// Abstract representation of a generic front end.
	/// </summary>
	public abstract class AbstractFrontEnd : IFrontEnd
	{
		/// <summary>
		/// Optional logger.
		/// </summary>
		protected Gardezo.Platform.ILogger m_logger;



		/// <summary>
		/// Output port of the transmitters.
		/// </summary>
		public abstract FrontPort TxPort
		{
			get;
			set;
		}
		/// <summary>
		/// Input port for the SA.
		/// </summary>
		public abstract FrontPort RxPort
		{
			get;
			set;
		}



		/// <summary>
		/// Enable or disable power to the RTF (TX1/TX2 clock, A18, A19, and MLOs).
		/// </summary>
		public abstract bool RTFPowerOn
		{
			get;
			set;
		}
		/// <summary>
		/// Enable or disable power to the RF outputs (TX1/TX2 power, IPA1:2, A1:A7).
		/// </summary>
		public abstract bool RFOn
		{
			get;
			set;
		}
		/// <summary>
		/// Serial Number of the front end.
		/// </summary>
		public string SerialNumber { get; set; }
		/// <summary>
		/// Installed option D.
		/// </summary>
		public bool OptionD { get; protected set; }
		/// <summary>
		/// Installed option B.
		/// </summary>
		public bool OptionB { get; protected set; }
		/// <summary>
		/// Installed option F.
		/// </summary>
		public bool OptionF { get; protected set; }
		/// <summary>
		/// Installed option C or E.
		/// </summary>
		public int CustomOption { get; protected set; }
		/// <summary>
		/// Configuration of the front end.
		/// </summary>
		public FrontEndConfiguration Configuration { get; set; }
		/// <summary>
		/// Calibration of the front end.
		/// </summary>
		public FrontEndCalibration Calibration { get; set; }

        /// <summary>
        /// Represents the state of the Aux Receive Switch (AR1).
        /// </summary>
        public RxSwitch RxSwitch { get; set; }

        /// <summary>
        /// Dictionary with the switching state of supported Rx Switches (ARx).
        /// </summary>
        public Dictionary<RxSwitch, FrontPort> RxSwitchState { get; protected set; }


		/// <summary>
		/// Does nothing when no logger is set, so callers may log unconditionally.
		/// </summary>
		protected void Log(string format, params object[] args)
		{
			if (m_logger != null)
			{
				m_logger.Log(format, args);
			}
		}

		/// <summary>
		/// Get the products supported by this FE.
		/// </summary>
		public  void GetSupportedProducts()
		{
			// A product is kept once, on the first Tx1/Tx2/Rx band combination whose
			// intermodulation range touches an Rx band; the list replaces Configuration.Products
			// entirely.
			List<Product> supportedProducts = new List<Product>();
			foreach (Product p in Product.All)
			{
				// Set when the current product has been added, so the outer band loops stop and
				// the product is not added twice.
				bool stop = false;
				foreach (var txBand1 in this.Configuration.TxBands)
				{
					if (stop)
					{
						break;
					}
					// Band ranges are looked up per transmitter: the first loop uses the T1 range
					// of each band and the second the T2 range, so the same band can pair with
					// itself.
					Range txBand1_range = txBand1.Value.FrequencyRange_kHz[TransmitterID.Tx1];
					foreach (var txBand2 in this.Configuration.TxBands)
					{
						if (stop)
						{
							break;
						}
						Range txBand2_range = txBand2.Value.FrequencyRange_kHz[TransmitterID.Tx2];
						foreach (var rxBand in this.Configuration.RxBands)
						{
							// Four edges of the Tx1 x Tx2 rectangle are swept: T1 across at T2
							// start, T1 across at T2 end, T2 across at T1 start, T2 across at T1
							// end. Only the corners are evaluated, so the range assumes the
							// product frequency changes monotonically along each edge.
							Range imFreqRange = new Range();
							double t1Start = p.GetRxFrequency_kHz(txBand1_range.Start, txBand2_range.Start);
							double t1End = p.GetRxFrequency_kHz(txBand1_range.End, txBand2_range.Start);
							// Endpoints are ordered because a product with a negative coefficient
							// yields a falling frequency, for example 2*T1-T2 falls as T2 rises.
							imFreqRange = t1Start < t1End ? new Range(t1Start, t1End) : new Range(t1End, t1Start);
							if (!rxBand.Value.FrequencyRange_kHz.Intersect(imFreqRange).IsEmpty)
							{
								Console.WriteLine("Product {0} added. RxBand: {1}, IM Range: {2}", p.Name, rxBand.Value.FrequencyRange_kHz, imFreqRange);
								supportedProducts.Add(p);
								stop = true;
								// Leaves only the Rx loop; the Tx loops see stop and exit on their
								// next pass.
								break;
							}
							t1Start = p.GetRxFrequency_kHz(txBand1_range.Start, txBand2_range.End);
							t1End = p.GetRxFrequency_kHz(txBand1_range.End, txBand2_range.End);
							imFreqRange = t1Start < t1End ? new Range(t1Start, t1End) : new Range(t1End, t1Start);
							if (!rxBand.Value.FrequencyRange_kHz.Intersect(imFreqRange).IsEmpty)
							{
								Console.WriteLine("Product {0} added. RxBand: {1}, IM Range: {2}", p.Name, rxBand.Value.FrequencyRange_kHz, imFreqRange);
								supportedProducts.Add(p);
								stop = true;
								break;
							}
							t1Start = p.GetRxFrequency_kHz(txBand1_range.Start, txBand2_range.Start);
							t1End = p.GetRxFrequency_kHz(txBand1_range.Start, txBand2_range.End);
							imFreqRange = t1Start < t1End ? new Range(t1Start, t1End) : new Range(t1End, t1Start);
							if (!rxBand.Value.FrequencyRange_kHz.Intersect(imFreqRange).IsEmpty)
							{
								Console.WriteLine("Product {0} added. RxBand: {1}, IM Range: {2}", p.Name, rxBand.Value.FrequencyRange_kHz, imFreqRange);
								supportedProducts.Add(p);
								stop = true;
								break;
							}
							t1Start = p.GetRxFrequency_kHz(txBand1_range.End, txBand2_range.Start);
							t1End = p.GetRxFrequency_kHz(txBand1_range.End, txBand2_range.End);
							imFreqRange = t1Start < t1End ? new Range(t1Start, t1End) : new Range(t1End, t1Start);
							if (!rxBand.Value.FrequencyRange_kHz.Intersect(imFreqRange).IsEmpty)
							{
								Console.WriteLine("Product {0} added. RxBand: {1}, IM Range: {2}", p.Name, rxBand.Value.FrequencyRange_kHz, imFreqRange);
								supportedProducts.Add(p);
								stop = true;
								break;
							}
						}
					}
				}
			}
			// With no Tx or Rx bands the list is empty and every product is dropped.
			Configuration.Products = supportedProducts;
		}
	}
}
