using System;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

using Mirotix.Platform;
using Mirotix.Platform.Xml;

namespace Gardezo.RTFCore
{
	/// <summary>
	/// Configuration information for RTF
	/// </summary>
	[Serializable]
	public class Configuration
	{
		/// <summary>
		/// Latest version of configuration file format understood by this code
		/// </summary>
		public const int LATEST_VERSION = 1;

		/// <summary>
		/// Definition of Rx configuration data
		/// </summary>
		public class RxData
		{
			/// <summary>
			/// Local oscillator frequency in dBm (-9..5)
			/// </summary>
			public sbyte LOPower_dBm;

			/// <summary>
			/// Local oscillator frequency offset from received signal frequency in kHz (-500..500)
			/// </summary>
			public int LOFrequencyOffset_kHz;

			/// <summary>
			/// Maximum power level past which signal is considered saturated in dBm (-100..-10, -62 max for PIM during cal)
			/// </summary>
			public double PIMMonotonicLimit_dBm;

			/// <summary>
			/// Primary Rx switch level in dBm (-100..-9, -100 to -60 allowed during cal, -60 when performing measurements above cal point)
			/// </summary>
			public double PIMSwitchPoint_dBm;

			/// <summary>
			/// Reflected Loss (RL) local oscillator frequency in dBm (-9..5)
			/// </summary>
			public sbyte RLPower_dBm;

			/// <summary>
			/// Reflected Loss (RL) local oscillator frequency offset from received frequency in kHz (-500..500)
			/// </summary>
			public int RLFrequencyOffset_kHz;

			/// <summary>
			/// Reflected Loss (RL) level above which device is considered too close in dB (-100..-9)
			/// </summary>
			public double RLThreshold_dB;
			
			/// <summary>
			/// Receiver to use with primary calibration (vphase while store results from RLPriRxCal)
			/// This is useful if you want to use one of the high power receivers for PIM_3 or PIM_5, but
			/// do not have a coupler of sufficient power to reach the target point.
			/// If in doubt, set to RTFMode.PIM_2
			/// </summary>
			public RTFMode RLPriRxCal;

			/// <summary>
			/// Used to set the maximum phase error [-360 to 360]. 650 is the default
			/// </summary>
			public double MaxVPhaseDelta;

			/// <summary>
			/// Averaging level for ADC samples. Minimum is 1
			/// </summary>
			public UInt16 Averaging;

			/// <summary>
			/// Rx configuration constructor
			/// </summary>
			public RxData()
			{
				LOPower_dBm = 2;
				// The field is in kHz, so -70 * 1000 is -70000 kHz, i.e. the LO sits 70 MHz below
				// the received signal.
				LOFrequencyOffset_kHz = -70 * 1000;

				// NB: Rx code will fail for levels below this level during measurement
				PIMMonotonicLimit_dBm = -70;

				// NB: Note that this is also the default calibration point
				PIMSwitchPoint_dBm = -60;
				// These values are what any element missing from the Rx section of a file falls
				// back to, since ReadRx only overwrites fields whose element is present.
				RLPower_dBm = 5;
				RLFrequencyOffset_kHz = 0;
				RLThreshold_dB = -75.0;
				
				// Note that in general, small differences in frequency between primary and reference RX can
				// result in small leading errors only - large differences however, should throw an error
				// See test spreadsheets for detail.
				RLPriRxCal = RTFMode.PIM_2;
				// This default of 650 lies outside the documented -360..360 range, and nothing
				// here clamps it.
				MaxVPhaseDelta = 650;

				// Averaging must stay at least 1; a value read from file is not checked, so 0
				// passes through unchanged.
				Averaging = 16;
			}
		}

		/// <summary>
		/// Reflectometer settings
		/// </summary>
		public class ReflectometerData
		{
			/// <summary>
			/// Receiver local oscillator power level in dBm (-9..5)
			/// </summary>
			public sbyte LOPower_dBm;

			/// <summary>
			/// Attachment local oscillator power level in dBm (-9..5)
			/// </summary>
			public sbyte RLPower_dBm;

			/// <summary>
			/// Averaging level for ADC samples. Minimum is 1.
			/// The relationship between ADC sample count and snr is determined using two reference
			/// points defined below, the range for which is determined using the distance estimate
			/// </summary>
			public UInt16 Averaging;

			/// <summary>
			/// Two points denoting minimum and maximum average power levels outside of which
			/// minimum and maximum averaging levels are used.
			/// Used to derive exponential relationship between average and snr
			/// These levels are used in conjunction with the RL calibration result to estimate
			/// signal power at every sweep frequency
			/// </summary>
			public Range RLReferenceRange_dBm;

			/// <summary>
			/// The maximum step size to use while sweeping in meters
			/// </summary>
			public double MaxDistStep_m;

			/// <summary>
			/// Constructor
			/// </summary>
			public ReflectometerData()
			{
				LOPower_dBm = 2;
				RLPower_dBm = 5;

				Averaging = 500;

				// The lower bound must be the first argument: -40 dBm and -30 dBm are the points
				// at which minimum and maximum averaging take over.
				RLReferenceRange_dBm = new Range(-40.0, -30.0);

				// The sweep may step by up to 0.2 m between points; smaller steps give more sweep
				// points.
				MaxDistStep_m = 0.2;
			}

		}

		/// <summary>
		/// Receiver configuration
		/// </summary>
		public RxData Rx;

		/// <summary>
		/// Reflectometer configuration
		/// </summary>
		public ReflectometerData Reflectometer;

		/// <summary>
		/// Configuration format version
		/// </summary>
		public int Version = LATEST_VERSION;

		/// <summary>
		/// Default constructor
		/// </summary>
		public Configuration()
		{
			// Both sections are created before any Read so that elements absent from a file keep
			// these code defaults.
			Rx = new RxData();
			Reflectometer = new ReflectometerData();
		}

		/// <summary>
		/// Constructor which reads configuration from file
		/// </summary>
		/// <param name="fileName">File containing RTF configuration information</param>
		public Configuration(string fileName) : this()
		{
			// The chained this() runs first, so a file only overrides defaults rather than
			// supplying every field.
			Read(fileName);
		}

		/// <summary>
		/// Reads configuration from file
		/// </summary>
		/// <param name="fileName">File to read from</param>
		public void Read(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
			{
				throw new ArgumentNullException("Configuration file name cannot be empty or null");
			}

			XmlDocument doc = new XmlDocument();
			// With no resolver, external entities and DTDs referenced by the file are not fetched.
			doc.XmlResolver = null;
			doc.Load(fileName);

			XmlElement root = doc.DocumentElement;

			// Process all include files and add to loaded file
			XmlElement include = (XmlElement)root.SelectSingleNode("Include");
			if ((include != null) && !string.IsNullOrEmpty(include.InnerText))
			{
				// The include is read before this file's own sections, so values here override
				// those in the included file. The include path is relative to this file's
				// directory. A file that includes itself, directly or in a loop, recurses until
				// the stack overflows.
				Read(Path.Combine(Path.GetDirectoryName(fileName), include.InnerText));
			}

			// Check file format version
			XmlElement version = (XmlElement)root.SelectSingleNode("Version");
			// A missing Version element makes version null and throws NullReferenceException;
			// non-numeric text throws FormatException. Any section read from an include has
			// already been applied by then.
			int v = Convert.ToInt32(version.InnerText);
			// This condition reduces to v > LATEST_VERSION; older versions are accepted and read
			// with the same element names.
			if ((v != LATEST_VERSION) && (v > LATEST_VERSION))
			{
				throw (new Exception(string.Format("Configuration file is using a newer incompatible format, please update software. (Version found is {0}, Latest version supported is {1}, File is '{2}')", v, LATEST_VERSION, fileName)));
			}

			// We can now read this configuration file since it uses a supported format version
			XmlElement rx = (XmlElement)root.SelectSingleNode("Rx");
			if (rx != null)
			{
				ReadRx(Rx, rx);
			}

			XmlElement refl = (XmlElement)root.SelectSingleNode("Reflectometer");
			if (refl != null)
			{
				ReadReflectometer(Reflectometer, refl);
			}
		}

		/// <summary>
		/// Reads Rx configuration from given XML element
		/// </summary>
		/// <param name="rx">Rx configuration data structure to update</param>
		/// <param name="root">XML document element of Rx information</param>
		private void ReadRx(RxData rx, XmlElement root)
		{
			// NB: Deliberately allow missing components to default to code-based defaults

			XmlElement node = (XmlElement)root.SelectSingleNode("LOPower_dBm");
			if (node != null)
			{
				// Convert.ToSByte throws OverflowException for values outside -128..127. The
				// documented -9..5 range is not enforced.
				rx.LOPower_dBm = Convert.ToSByte(node.InnerText);
			}

			node = (XmlElement)root.SelectSingleNode("LOFrequencyOffset_kHz");
			if (node != null)
			{
				rx.LOFrequencyOffset_kHz = Convert.ToInt32(node.InnerText);
			}

			node = (XmlElement)root.SelectSingleNode("PIMMonotonicLimit_dBm");
			if (node != null)
			{
				rx.PIMMonotonicLimit_dBm = Convert.ToDouble(node.InnerText, CultureInfo.InvariantCulture);
			}

			node = (XmlElement)root.SelectSingleNode("PIMSwitchPoint_dBm");
			if (node != null)
			{
				// Doubles are parsed with the invariant culture so '.' is the decimal separator
				// whatever the machine locale; the integer fields use the current culture.
				rx.PIMSwitchPoint_dBm = Convert.ToDouble(node.InnerText, CultureInfo.InvariantCulture);
			}

			node = (XmlElement)root.SelectSingleNode("RLPower_dBm");
			if (node != null)
			{
				rx.RLPower_dBm = Convert.ToSByte(node.InnerText);
			}

			node = (XmlElement)root.SelectSingleNode("RLFrequencyOffset_kHz");
			if (node != null)
			{
				rx.RLFrequencyOffset_kHz = Convert.ToInt32(node.InnerText);
			}

			node = (XmlElement)root.SelectSingleNode("RLThreshold_dB");
			if (node != null)
			{
				rx.RLThreshold_dB = Convert.ToDouble(node.InnerText, CultureInfo.InvariantCulture);
			}

			node = (XmlElement)root.SelectSingleNode("RLPriRxCal");
			if (node != null)
			{
				// Enum.Parse is case-sensitive here and throws ArgumentException for an unknown
				// name; a numeric string is accepted even if it matches no defined member.
				rx.RLPriRxCal = (RTFMode)Enum.Parse(typeof(RTFMode), node.InnerText);
			}

			node = (XmlElement)root.SelectSingleNode("MaxVPhaseDelta");
			if (node != null)
			{
				rx.MaxVPhaseDelta = Convert.ToDouble(node.InnerText, CultureInfo.InvariantCulture);
			}

			node = (XmlElement)root.SelectSingleNode("Averaging");
			if (node != null)
			{
				// Negative values or values above 65535 throw OverflowException.
				rx.Averaging = Convert.ToUInt16(node.InnerText);
			}
		}

		/// <summary>
		/// Reads reflectometer configuration from given XML element
		/// </summary>
		/// <param name="refl">Reflectometer data class to update based on file contents</param>
		/// <param name="root">XML element from which to read reflectometer data</param>
		private void ReadReflectometer(ReflectometerData refl, XmlElement root)
		{
			// NB: Deliberately allow missing components to default to code-based defaults

			XmlElement node = (XmlElement)root.SelectSingleNode("LOPower_dBm");
			if (node != null)
			{
				refl.LOPower_dBm = Convert.ToSByte(node.InnerText);
			}

			node = (XmlElement)root.SelectSingleNode("RLPower_dBm");
			if (node != null)
			{
				refl.RLPower_dBm = Convert.ToSByte(node.InnerText);
			}

			node = (XmlElement)root.SelectSingleNode("Averaging");
			if (node != null)
			{
				refl.Averaging = Convert.ToUInt16(node.InnerText);
			}

			node = (XmlElement)root.SelectSingleNode("RLReferenceRange_dBm");
			if (node != null)
			{
				// The whole Range is replaced by the deserialised object, not merged field by
				// field with the default.
				refl.RLReferenceRange_dBm = XmlUtilities.Deserialise<Range>(node);
			}

			node = (XmlElement)root.SelectSingleNode("MaxDistStep_m");
			if (node != null)
			{
				refl.MaxDistStep_m = Convert.ToDouble(node.InnerText, CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Write the current configuration to file
		/// </summary>
		/// <param name="fileName">Name of file to save configuration to</param>
		public void Write(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
			{
				throw new ArgumentException("File name must not be null or empty", "fileName");
			}

			// Serialisation writes every public field, including Version, so a saved file can be
			// read back by Read. The element names must match those Read looks for.
			XmlSerializer xml = new XmlSerializer(this.GetType());
			// StreamWriter overwrites an existing file, writing UTF-8.
			using (TextWriter txtWriter = new StreamWriter(fileName))
            {
                xml.Serialize(txtWriter, this);
            }
		}
	}
}
