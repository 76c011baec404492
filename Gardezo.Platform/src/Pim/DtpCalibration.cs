/*
 * Keeps calibrations for DtpSweep settings in memory, keyed by GetKey, and loads or saves them as
 * XML with a Version and a SweepCals element. An entry counts as valid only while the current UTC
 * time is no later than its Date plus the given hours. Lookups ignore expired entries, and Write
 * deletes them before saving. After construction, every access to the dictionary goes through
 * m_lock.
 */
using Gardezo.Platform.Collections;
using Gardezo.Platform.Xml;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Gardezo.Platform.Pim
{
	public class DtpCalibration
	{
		public const int LATEST_VERSION = 1;

		public DtpCalibration()
			: this(null)
		{ }

		public int Version = LATEST_VERSION;
		/// <summary>
		/// Starts empty, so an instance built without a file, or from a file of another Version,
		/// holds no calibrations.
		/// </summary>
		XmlSerializableDictionary<int, DtpSweepCalibration> m_sweepCals = new XmlSerializableDictionary<int, DtpSweepCalibration>();

		private readonly object m_lock = new object();

		public DtpCalibration(string fileName)
		{
			if (!String.IsNullOrEmpty(fileName))
				Read(fileName);
		}

		private void Read(string fileName)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(fileName);
			XmlElement root = doc.DocumentElement;

			XmlElement versionNode = (XmlElement)root.SelectSingleNode("Version");
			Version = Convert.ToInt32(versionNode.InnerText, CultureInfo.InvariantCulture);
			// Version keeps the file's value even when the calibrations are skipped.
			if (Version != LATEST_VERSION)
				return;

			XmlElement sweepCalsNode = (XmlElement)root.SelectSingleNode("SweepCals");
			m_sweepCals = XmlUtilities.Deserialise<XmlSerializableDictionary<int, DtpSweepCalibration>>(sweepCalsNode);
		}

		public void Write(string fileName, double dtpCalDuration_hrs)
		{
			if (String.IsNullOrEmpty(fileName))
				throw new ArgumentException("File name must not be null or empty", "fileName");

			XmlDocument doc = new XmlDocument();

			doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));

			XmlElement root = doc.CreateElement("DtpCalibration");
			doc.AppendChild(root);

			XmlElement versionNode = doc.CreateElement("Version");
			versionNode.InnerText = Convert.ToString(Version, CultureInfo.InvariantCulture);
			root.AppendChild(versionNode);

			XmlElement listNode = doc.CreateElement("SweepCals");
			// Expired entries are removed from memory, not just from the file. Keys are gathered
			// first because the dictionary cannot change while it is being enumerated.
			lock (m_lock)
			{
				List<int> keysToRemove = new List<int>();
				foreach (int key in m_sweepCals.Keys)
					if (DateTime.UtcNow > m_sweepCals[key].Date.AddHours(dtpCalDuration_hrs))
						keysToRemove.Add(key);

				foreach (int key in keysToRemove)
					m_sweepCals.Remove(key);

				XmlUtilities.Serialise(m_sweepCals, listNode);
			}
			root.AppendChild(listNode);

			using (XmlTextWriter formatWriter = new XmlTextWriter(fileName, null))
			{
				formatWriter.Formatting = Formatting.Indented;
				doc.Save(formatWriter);
			}
		}

		public void Add(DtpSweep s, DtpSweepCalibration cal)
		{
			lock (m_lock)
			{
				// A new calibration for the same key replaces the old one and restarts its expiry
				// from the new Date.
				m_sweepCals[GetKey(s)] = cal;
			}
		}

		/// <summary>
		/// Folds the product, fixed Tx frequency, Tx and Rx range edges, sweep ID and Rx step into
		/// one int as hash * 23 + part, starting from 17; a null range adds nothing. Because keys
		/// are saved to file, a stored entry is found later only if these parts hash the same way
		/// then.
		/// </summary>
		public static int GetKey(DtpSweep s)
		{
			if (s == null)
				throw new ArgumentNullException();

			int hash = 17;

			// In case of cal in different regions
			hash = hash * 23 + s.Measurement.Product.GetHashCode();

			hash = hash * 23 + s.TxFixed_kHz.GetHashCode();
			if (s.TxRange_kHz != null)
			{
				hash = hash * 23 + s.TxRange_kHz.Start.GetHashCode();
				hash = hash * 23 + s.TxRange_kHz.End.GetHashCode();
			}
			if (s.RxRange_kHz != null)
			{
				hash = hash * 23 + s.RxRange_kHz.Start.GetHashCode();
				hash = hash * 23 + s.RxRange_kHz.End.GetHashCode();
			}
			hash = hash * 23 + s.TxSweepID.GetHashCode();
			hash = hash * 23 + s.RxStep_kHz.GetHashCode();

			return hash;
		}

		public bool CalibrationRequired(DtpSweep sweep, double dtpCalDuration_hrs)
		{
			return GetSweepCalibration(sweep, dtpCalDuration_hrs) == null;
		}

		public DtpSweepCalibration GetSweepCalibration(DtpSweep sweep, double dtpCalDuration_hrs)
		{
			lock (m_lock)
			{
				DtpSweepCalibration sweepCal;
				// Example: an entry dated 10:00 UTC with 2 hours is returned up to 12:00 inclusive
				// and null after that; a missing key also gives null.
				return m_sweepCals.TryGetValue(GetKey(sweep), out sweepCal) &&
					DateTime.UtcNow <= sweepCal.Date.AddHours(dtpCalDuration_hrs) ? sweepCal : null;
			}
		}

		/// <summary>
		/// Unlike Write, this leaves expired entries in place and only filters them out.
		/// </summary>
		public List<int> GetSweepCalibrationKeys(double dtpCalDuration_hrs)
		{
			lock (m_lock)
				return m_sweepCals.Where(pair => DateTime.UtcNow <= pair.Value.Date.AddHours(dtpCalDuration_hrs)).Select(pair => pair.Key).ToList();
		}

		public class DtpSweepCalibration
		{
			public DateTime Date = DateTime.UtcNow;

			public List<Point> Data = new List<Point>();

			/// <summary>
			/// Interpolates power and phase linearly between the points around frequency_kHz. It
			/// reads Data as sorted by rising frequency, needs at least two points, and beyond
			/// either end extrapolates from the two end points. Example: 1000 kHz at 0 dB and 2000
			/// kHz at 2 dB give 1 dB at 1500 kHz.
			/// </summary>
			public Point GetPoint(double frequency_kHz)
			{
				Point interpolated = new Point();
				interpolated.Frequency_kHz = frequency_kHz;

				// Zero index of point to compare with
				int zeroIndex = 0;
				for (zeroIndex = 1; zeroIndex < Data.Count - 1; zeroIndex++)
					if (Data[zeroIndex].Frequency_kHz > frequency_kHz)
						break;

				int below = zeroIndex - 1;
				int above = zeroIndex;

				double frequencyDifference = Data[above].Frequency_kHz - Data[below].Frequency_kHz;

				// Equal frequencies would divide by zero, so the upper point's offsets are used
				// directly.
				if (frequencyDifference == 0)
				{
					interpolated.PowerOffset_dB = Data[above].PowerOffset_dB;
					interpolated.PhaseOffset_deg = Data[above].PhaseOffset_deg;
				}
				else
				{
					double start = Data[below].PowerOffset_dB;
					double end = Data[above].PowerOffset_dB;
					interpolated.PowerOffset_dB = start + (end - start) / frequencyDifference * (frequency_kHz - Data[below].Frequency_kHz);

					start = Data[below].PhaseOffset_deg;
					end = Data[above].PhaseOffset_deg;
					interpolated.PhaseOffset_deg = start + (end - start) / frequencyDifference * (frequency_kHz - Data[below].Frequency_kHz);
				}

				return interpolated;
			}
		}

		public class Point
		{
			private double m_frequency_kHz;
			private double m_powerOffset_dB;
			private double m_phaseOffset_deg;

			public Point()
			{
			}

			[XmlAttribute]
			public double Frequency_kHz
			{
				get { return m_frequency_kHz; }
				set { m_frequency_kHz = value; }
			}

			[XmlAttribute]
			public double PowerOffset_dB
			{
				get { return m_powerOffset_dB; }
				set { m_powerOffset_dB = value; }
			}

			[XmlAttribute]
			public double PhaseOffset_deg
			{
				get { return m_phaseOffset_deg; }
				set { m_phaseOffset_deg = value; }
			}

			public override string ToString() =>
				$"DtpCalibration.Point(" +
				$"Frequency_kHz:{Frequency_kHz}, " +
				$"PowerOffset_dB:{PowerOffset_dB}, " +
				$"PhaseOffset_deg:{PhaseOffset_deg})";
		}
	}
}
