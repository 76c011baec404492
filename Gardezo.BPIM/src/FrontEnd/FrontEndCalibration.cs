using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Mirotix.Platform.PIM;
using static Gardezo.Platform.Pim.FrontEndLosses;

namespace Gardezo.BPIM.FrontEnd
{
	/// <summary>
	/// Represent a calibration file of a front end.
	/// </summary>
	public class FrontEndCalibration
	{
		/// <summary>
		/// Latest support version of the FE calibration XML.
		/// </summary>
		public const int LATEST_VERSION = 1;
		/// <summary>
		/// Version of the FE calibration XML.
		/// </summary>
		public int Version = LATEST_VERSION;


		/// <summary>
		/// Asset number
		/// </summary>
		public string DeviceID;
		/// <summary>
		/// Model number
		/// </summary>
		public string Model;
		/// <summary>
		/// Custom option (C or E)
		/// </summary>
		public int CustomOption;
		/// <summary>
		/// Serial number
		/// </summary>
		public string SerialNumber;
		/// <summary>
		/// Option D installed.
		/// </summary>
		public bool OptionD;
		/// <summary>
		/// Option F installed.
		/// </summary>
		public bool OptionF;
		/// <summary>
		/// Option B installed.
		/// </summary>
		public bool OptionB;
		/// <summary>
		/// Calibration due date with trailing Z (indicating UTC).
		/// Required to get the ISO 8601 Zulu format if it's written to XML.
		/// </summary>
		public DateTime DueDate
		{
			get
			{
				return m_dueDate;
			}
			set
			{
				// Unspecified kind is rejected because ToUniversalTime would treat it as local
				// time and shift it silently.
				if (value.Kind == DateTimeKind.Unspecified)
				{
					throw new ArgumentException("DateTime kind must be specified.", "value");
				}
				m_dueDate = value.ToUniversalTime();
			}
		}
		/// <summary>
		/// Defaults to the moment of construction, so a file without DueDate yields an already due
		/// calibration.
		/// </summary>
		DateTime m_dueDate = DateTime.UtcNow;
		DateTime? m_calDate;
		/// <summary>
		/// Last calibration date with trailing Z (indicating UTC).
		/// Required to get the ISO 8601 Zulu format if it's written to XML.
		/// </summary>
		public DateTime? CalDate
		{
			get
			{
				return m_calDate;
			}
			set
			{
				// Assigning null throws InvalidOperationException here from .Value, so CalDate can
				// be set but never cleared.
				if (value.Value.Kind == DateTimeKind.Unspecified)
				{
					throw new ArgumentException("DateTime kind must be specified.", "value");
				}
				m_calDate = value.Value.ToUniversalTime();
			}
		}
		/// <summary>
		/// Name of person that performed calibration.
		/// </summary>
		public string Operator;

		/// <summary>
		/// Losses for each path & band.
		/// </summary>
		public Dictionary<Path, PathData> Data;

		/// <summary>
		/// Represents a path in the FE.
		/// </summary>
		public class Path
		{
			/// <summary>
			/// Back side of the path.
			/// </summary>
			public readonly BackPort BackPort;
			/// <summary>
			/// Front side of the path.
			/// </summary>
			public readonly FrontPort FrontPort;

			/// <summary>
			/// Constructor, expects two parameters to identify the path.
			/// </summary>
			/// <param name="backPort">Back side of the path.</param>
			/// <param name="frontPort">Front side of the path.</param>
			public Path(BackPort backPort, FrontPort frontPort)
			{
				this.BackPort = backPort;
				this.FrontPort = frontPort;
			}

			/// <summary>
			/// Comparison function.
			/// </summary>
			/// <param name="obj">Path to compare with.</param>
			/// <returns>True if the paths are equal.</returns>
			public override bool Equals(object obj)
			{
				// Also false for null, so Equals never throws.
				if (!(obj is Path))
				{
					return false;
				}
				Path p = (Path)obj;
				return (this.BackPort == p.BackPort) &&
					   (this.FrontPort == p.FrontPort);
			}

			/// <summary>
			/// Hash function.
			/// </summary>
			/// <returns>Hash of the path.</returns>
			public override int GetHashCode()
			{
				// Must agree with Equals, since Path is the key of Data; the concatenated enum
				// names give equal hashes for equal port pairs.
				return (this.BackPort.ToString() + this.FrontPort.ToString()).GetHashCode();
			}

			/// <summary>
			/// String representation.
			/// </summary>
			/// <returns>String in the form: BackPort FrontPort</returns>
			public override string ToString()
			{
				return this.BackPort.ToString() + " " + this.FrontPort.ToString();
			}
		}

		/// <summary>
		/// Parameterless constructor.
		/// </summary>
		public FrontEndCalibration() : this(null) { }
		/// <summary>
		/// Constructor, a calibration file is read.
		/// </summary>
		/// <param name="fileName">If not null or empty, a calibration XML file is read and parsed.</param>
		public FrontEndCalibration(String fileName)
		{
			// Data always exists, even when no file is read.
			this.Data = new Dictionary<Path, PathData>();
			if (!String.IsNullOrEmpty(fileName))
			{
				Read(fileName);
			}
		}

		/// <summary>
		/// Read a XML calibration file.
		/// </summary>
		/// <param name="fileName">Calibration (XML) file name.</param>
		public void Read(String fileName)
		{
			XmlDocument doc = new XmlDocument();
			// A null resolver keeps the loader from fetching external DTDs or entities named in
			// the file.
			doc.XmlResolver = null;
			doc.Load(fileName);
			XmlElement fec = doc.DocumentElement;

			XmlElement e = (XmlElement)fec.SelectSingleNode("Version");
			int version = Convert.ToInt32(e.InnerText);
			// Older and equal versions are accepted; only a version above LATEST_VERSION is
			// refused. A missing Version element throws NullReferenceException.
			if ((version != LATEST_VERSION) && (version > LATEST_VERSION))
			{
				throw new Exception(string.Format("Calibration file is using a newer incompatible format, please update software. (Version found is {0}, Latest version supported is {1}, File is '{2}')", version, LATEST_VERSION, fileName));
			}

			e = (XmlElement)fec.SelectSingleNode("DeviceID");
			if (e != null)
			{
				DeviceID = e.InnerText;
			}
			e = (XmlElement)fec.SelectSingleNode("Model");
			if (e != null)
			{
				Model = e.InnerText;
			}
			e = (XmlElement)fec.SelectSingleNode("CustomOption");
			if (e != null)
			{
				CustomOption = Convert.ToInt32(e.InnerText);
			}
			e = (XmlElement)fec.SelectSingleNode("SerialNumber");
			if (e != null)
			{
				SerialNumber = e.InnerText;
			}
			// Unlike the other elements, Options is required; without it the following lookups
			// throw.
			XmlElement options = (XmlElement)fec.SelectSingleNode("Options");
			e = (XmlElement)options.SelectSingleNode("OptionD");
			if (e != null)
			{
				OptionD = Convert.ToBoolean(e.InnerText);
			}
			e = (XmlElement)options.SelectSingleNode("OptionB");
			if (e != null)
			{
				OptionB = Convert.ToBoolean(e.InnerText);
			}
			e = (XmlElement)options.SelectSingleNode("OptionF");
			if (e != null)
			{
				OptionF = Convert.ToBoolean(e.InnerText);
			}
			e = (XmlElement)fec.SelectSingleNode("Operator");
			if (e != null)
			{
				Operator = e.InnerText;
			}
			e = (XmlElement)fec.SelectSingleNode("CalDate");
			if (e != null)
			{
				// Convert.ToDateTime turns a trailing Z into local time, which satisfies the kind
				// check in the setter and is converted back to UTC there.
				CalDate = Convert.ToDateTime(e.InnerText);
			}
			e = (XmlElement)fec.SelectSingleNode("DueDate");
			if (e != null)
			{
				DueDate = Convert.ToDateTime(e.InnerText);
			}
			XmlNodeList paths = fec.SelectNodes("Path");
			foreach (XmlElement path in paths)
			{
				// Port names must match enum names exactly; an unknown name throws
				// ArgumentException.
				BackPort backPort = (BackPort)Enum.Parse(typeof(BackPort), path.GetAttribute("BackPort"));
				FrontPort frontPort = (FrontPort)Enum.Parse(typeof(FrontPort), path.GetAttribute("FrontPort"));
				Path p = new Path(backPort, frontPort);
				PathData pd = new PathData();
				XmlNodeList bands = path.SelectNodes("Band");
				foreach (XmlElement band in bands)
				{
					string bn = band.GetAttribute("Name");
					BandData bd = new BandData();
					// Every child of Band is read as a point, so a comment node there throws
					// InvalidCastException.
					foreach (XmlElement l in band.ChildNodes)
					{
						double f = Convert.ToDouble(l.GetAttribute("Freq_kHz"), CultureInfo.InvariantCulture);
						double fl = Convert.ToDouble(l.GetAttribute("Loss_dB"), CultureInfo.InvariantCulture);
						bd.SetLoss(f, fl);
					}
					pd.Bands.Add(bn, bd);
				}
				// A duplicate Path, or reading into an object that already holds data, throws
				// ArgumentException.
				Data.Add(p, pd);
			}
		}

		/// <summary>
		/// Write the FE losses and calibration information into XML.
		/// </summary>
		/// <param name="fileName">Name of the destination file.</param>
		/// <param name="frontEnd">(Optional) Reference to the FE to extract the calibration information.</param>
		public void Write(String fileName, IFrontEnd frontEnd)
		{
			if (String.IsNullOrEmpty(fileName))
			{
				throw new ArgumentException("File name must not be null or empty", "fileName");
			}
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));
			XmlElement fec = doc.CreateElement("FrontEndCalibration");
			doc.AppendChild(fec);
			XmlElement e = doc.CreateElement("Version");
			e.InnerText = Convert.ToString(Version);
			fec.AppendChild(e);
			e = doc.CreateElement("Model");
			// A given front end supplies model, custom option, DeviceID and options; serial
			// number, operator and losses always come from this object.
			e.InnerText = (frontEnd != null) ? frontEnd.Configuration.Model : Model;
			fec.AppendChild(e);
			e = doc.CreateElement("CustomOption");
			e.InnerText = (frontEnd != null) ? frontEnd.CustomOption.ToString() : CustomOption.ToString();
			fec.AppendChild(e);
			e = doc.CreateElement("DeviceID");
			e.InnerText = ((frontEnd != null) && (frontEnd is BPIMFrontEnd)) ? (frontEnd as BPIMFrontEnd).DeviceID : DeviceID;
			fec.AppendChild(e);
			e = doc.CreateElement("SerialNumber");
			e.InnerText = SerialNumber;
			fec.AppendChild(e);
			XmlElement options = doc.CreateElement("Options");
			fec.AppendChild(options);
			e = doc.CreateElement("OptionD");
			e.InnerText = ((frontEnd != null) ? frontEnd.OptionD : OptionD).ToString();
			options.AppendChild(e);
			e = doc.CreateElement("OptionB");
			e.InnerText = ((frontEnd != null) ? frontEnd.OptionB : OptionB).ToString();
			options.AppendChild(e);
			e = doc.CreateElement("OptionF");
			e.InnerText = ((frontEnd != null) ? frontEnd.OptionF : OptionF).ToString();
			options.AppendChild(e);
			e = doc.CreateElement("CalDate");
			// The calibration date written is the time of writing, not CalDate; "u" gives the form
			// 2024-05-01 13:45:00Z.
			e.InnerText = DateTime.UtcNow.ToString("u");
			fec.AppendChild(e);
			e = doc.CreateElement("DueDate");
			e.InnerText = DueDate.ToString("u");
			fec.AppendChild(e);
			e = doc.CreateElement("Operator");
			e.InnerText = Operator;
			fec.AppendChild(e);
			foreach (var kv in Data)
			{
				XmlElement path = doc.CreateElement("Path");
				path.SetAttribute("BackPort", kv.Key.BackPort.ToString());
				path.SetAttribute("FrontPort", kv.Key.FrontPort.ToString());
				foreach (var bkv in kv.Value.Bands)
				{
					XmlElement band = doc.CreateElement("Band");
					band.SetAttribute("Name", bkv.Key);
					foreach (var lkv in bkv.Value)
					{
						XmlElement loss = doc.CreateElement("Point");
						loss.SetAttribute("Freq_kHz", lkv.Key.ToString(CultureInfo.InvariantCulture));
						loss.SetAttribute("Loss_dB", lkv.Value.ToString(CultureInfo.InvariantCulture));
						band.AppendChild(loss);
					}
					path.AppendChild(band);
				}
				fec.AppendChild(path);
			}
			// A null encoding writes UTF-8 without a byte order mark.
			using (XmlTextWriter w = new XmlTextWriter(fileName, null))
			{
				w.Formatting = Formatting.Indented;
				doc.Save(w);
			}
		}

		/// <summary>
		/// Read a legacy INI calibration file.
		/// </summary>
		/// <param name="fileName">Calbration (INI) file name.</param>
		/// <param name="frontEndConfiguration">FE configuration (used to look up the TX and RX bands).</param>
		public void ReadINI(String fileName, FrontEndConfiguration frontEndConfiguration)
		{
			// read INI file
			Dictionary<string, Dictionary<string, string>> data = new Dictionary<string, Dictionary<string, string>>();
			Dictionary<string, string> section = null;
			foreach (string l in File.ReadLines(fileName))
			{
				// Lines are upper-cased, so section and key lookups must use upper case, including
				// "DB@" and "DBDBM@" keys.
				string ltrim = l.Trim().ToUpper();
				if (ltrim.StartsWith("[") && ltrim.EndsWith("]"))
				{
					string sectionName = ltrim.Substring(1, ltrim.Length - 2);
					section = new Dictionary<string, string>();
					data[sectionName] = section;
				}
				else if ((ltrim.Length > 0) && (section != null))
				{
					string[] kv = ltrim.Split(new Char[] { '=' }, 2);
					// A key without '=' is stored with a null value; a repeated key keeps its last
					// value.
					section[kv[0]] = (kv.Length > 1) ? kv[1] : null;
				}
			}

			// parse INI data
			// General info
			Dictionary<string, string> sectionData = data["GENERAL INFORMATION"];
			Model = sectionData["MODEL"];
			SerialNumber = sectionData["SERIAL NUMBER"];
			Operator = sectionData["OPERATOR"];
			// The month abbreviation is tried in every specific culture until one parses, so names
			// such as "Mai" also succeed.
			CultureInfo[] cultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures);
			bool converted = false;
			DateTime calDate = new DateTime();
			foreach (CultureInfo culture in cultures)
			{
				converted = DateTime.TryParseExact(sectionData["CALIBRATION DATE"], "d-MMM-yyyy", culture, DateTimeStyles.AllowWhiteSpaces, out calDate);
				if (converted)
				{
					break;
				}
			}
			// An unreadable calibration date leaves CalDate as it was; an unreadable due date
			// falls back to now.
			if (converted)
			{
				CalDate = DateTime.SpecifyKind(calDate, DateTimeKind.Utc);
			}
			converted = false;
			DateTime dueDate = new DateTime();
			foreach (CultureInfo culture in cultures)
			{
				converted = DateTime.TryParseExact(sectionData["CALIBRATION DUE DATE"], "d-MMM-yyyy", culture, DateTimeStyles.AllowWhiteSpaces, out dueDate);
				if (converted)
				{
					break;
				}
			}
			if (!converted)
			{
				dueDate = DateTime.UtcNow;
				Console.WriteLine("[BPIM.FrontEndCalibration] Error reading frontend calibration due date. Format not recognized: {0}", sectionData["CALIBRATION DUE DATE"]);
			}
			DueDate = DateTime.SpecifyKind(dueDate, DateTimeKind.Utc);

			// Forward and Reverse
			var txBand = frontEndConfiguration.TxBands.First();
			FrontPort[] txPorts = txBand.Value.Ports.ToArray();
			// D1 holds the Reverse path and D2 the Forward path; WriteINI uses the same mapping.
			List<BackPort> backPorts = new List<BackPort> { BackPort.Reverse, BackPort.Forward };
			foreach (var backPort in backPorts)
			{
				BandData[] bds = new BandData[txPorts.Length];
				for (int i = 0; i < txPorts.Length; ++i)
				{
					PathData pd = new PathData();
					Data.Add(new Path(backPort, txPorts[i]), pd);
					bds[i] = new BandData();
					pd.Bands.Add(txBand.Key, bds[i]);
				}

				string sectionKey = String.Format("{0} LOSS VS FREQUENCY", (backPort == BackPort.Reverse) ? "D1" : "D2");
				sectionData = data[sectionKey];
				foreach (var kv in sectionData)
				{
					double frequency = Convert.ToDouble(kv.Key.Substring("dB@".Length, kv.Key.Length - "dB@MHz".Length), CultureInfo.InvariantCulture);
					// At most two values are split per line, one per Tx port in order; a missing
					// value becomes 0 dB.
					string[] losses = kv.Value.Split(new Char[] { ',' }, 2);
					for (int i = 0; i < txPorts.Length; ++i)
					{
						double loss = (losses.Length > i) ? Convert.ToDouble(losses[i], CultureInfo.InvariantCulture) : 0;
						bds[i].SetLoss(frequency * 1000, loss);
					}
				}
			}
			// Aux
			var rxBand = frontEndConfiguration.RxBands.First();
			foreach (FrontPort port in rxBand.Value.Ports)
			{
				PathData pd = new PathData();
				Data.Add(new Path(BackPort.Aux, port), pd);
				BandData bd = new BandData();
				pd.Bands.Add(rxBand.Key, bd);

				// FrontPort1 reads RX REVERSE; every other port reads RX FORWARD.
				string sectionKey = string.Format("RX {0}", (port == FrontPort.Port1) ? "REVERSE" : "FORWARD");
				sectionData = data[sectionKey];
				foreach (var kv in sectionData)
				{
					double frequency = Convert.ToDouble(kv.Key.Substring("dBdBm@".Length, kv.Key.Length - "dBdBm@MHz".Length), CultureInfo.InvariantCulture);
					double loss = Convert.ToDouble(kv.Value, CultureInfo.InvariantCulture);
					bd.SetLoss(frequency * 1000, loss);
				}
			}
		}

		///  <summary>
		///  Write the FE losses and calibration information into INI.
		///  </summary>
		///  <param name="fileName">Name of the destination file.</param>
		///  <param name="frontEnd">(Optional) Reference to the FE to extract the calibration information.</param> 
		public void WriteINI(String fileName, IFrontEnd frontEnd)
		{
			if (String.IsNullOrEmpty(fileName))
			{
				throw new ArgumentException("File name must not be null or empty", "fileName");
			}
			using (StreamWriter file = new StreamWriter(fileName))
			{
				file.WriteLine("[GENERAL INFORMATION]");
				file.WriteLine("MODEL={0}", (frontEnd != null) ? frontEnd.Configuration.Model : Model);
				file.WriteLine("CUSTOM OPTION={0}", (frontEnd != null) ? frontEnd.CustomOption.ToString() : CustomOption.ToString());
				file.WriteLine("SERIAL NUMBER={0}", SerialNumber);
				file.WriteLine("USB SERIAL NUMBER={0}", DeviceID);
				string options = "";
				if ((frontEnd != null) ? frontEnd.OptionB : OptionB)
				{
					options += "B";
				}
				if ((frontEnd != null) ? frontEnd.OptionD : OptionD)
				{
					options += "D";
				}
				if ((frontEnd != null) ? frontEnd.OptionF : OptionF)
				{
					options += "F";
				}
				file.WriteLine("OPTIONS={0}", options);
				file.WriteLine("OPERATOR={0}", Operator);
				DateTime calDate = DateTime.UtcNow;
				// DATECODE is whole seconds since 1904-01-01, the LabVIEW epoch.
				file.WriteLine("DATECODE={0}", ConvertToLabVIEWTimestamp(calDate).ToString(CultureInfo.InvariantCulture));
				// Month names follow the current culture, which ReadINI accepts by trying all
				// cultures.
				file.WriteLine("CALIBRATION DATE={0}", calDate.ToString("d-MMM-yyyy"));
				file.WriteLine("CALIBRATION DUE DATE={0}", DueDate.ToString("d-MMM-yyyy"));
				PathData pd = null;

				// reverse or forward
				List<BackPort> backPorts = new List<BackPort> { BackPort.Reverse, BackPort.Forward };
				foreach (BackPort backPort in backPorts)
				{
					file.WriteLine();
					file.WriteLine("[{0} LOSS VS FREQUENCY]", (backPort == BackPort.Reverse) ? "D1" : "D2");
					// A back port without a FrontPort1 path still writes its section header,
					// empty.
					if (Data.TryGetValue(new Path(backPort, FrontPort.Port1), out pd))
					{
						// Only the first band of each path is written; INI holds a single band per
						// path.
						BandData ti = pd.Bands.Values.First();
						BandData tij = Data.TryGetValue(new Path(backPort, FrontPort.Port2), out pd) ? pd.Bands.Values.First() : null;
						for (int p = 0; p < ti.Count; ++p)
						{
							file.Write(String.Format(CultureInfo.InvariantCulture, "dB@{0:0.00}MHz=", ti.Frequencies_kHz[p] / 1000.0));
							if (tij == null)
							{
								file.WriteLine(String.Format(CultureInfo.InvariantCulture, "{0:0.000}", ti.Losses_dB[p]));
							}
							else
							{
								// Both ports share one line per frequency, so their point lists
								// must match one for one.
								if ((ti.Count != tij.Count) || (ti.Frequencies_kHz[p] != tij.Frequencies_kHz[p]))
								{
									throw new InvalidOperationException(String.Format("{0} FE calibration has different frequencies for port one and two", backPort));
								}
								file.WriteLine(String.Format(CultureInfo.InvariantCulture, "{0:0.000},{1:0.000}", ti.Losses_dB[p], tij.Losses_dB[p]));
							}
						}
					}
				}

				// aux
				foreach (FrontPort port in Enum.GetValues(typeof(FrontPort)))
				{

					if (Data.TryGetValue(new Path(BackPort.Aux, port), out pd))
					{
						BandData band = pd.Bands.Values.First();
						file.WriteLine();
						file.WriteLine("[RX {0}]", (port == FrontPort.Port1) ? "REVERSE" : "FORWARD");
						foreach (var fv in band)
						{
							file.WriteLine(String.Format(CultureInfo.InvariantCulture, "dBdBm@{0:0.00}MHz={1:0.000}", fv.Key / 1000.0, fv.Value));
						}
					}
				}


			}
		}
		/// <summary>
		/// Convert a LabVIEW absolute timestamp into the GMT counterpart.
		/// </summary>
		/// <param name="timestamp">LabVIEW absolute timestamp in seconds.</param>
		/// <returns>DateTime in GMT.</returns>
		public static DateTime ConvertFromLabVIEWTimestamp(double timestamp)
		{
			// LabVIEW counts seconds from 1904-01-01 UTC; the result is Unspecified kind, so
			// assigning it to DueDate or CalDate throws.
			DateTime labEpoch = new DateTime(1904, 1, 1, 0, 0, 0, 0);
			return labEpoch.AddSeconds(timestamp);
		}
		/// <summary>
		/// Convert a GMT DateTime into a LabVIEW absolute timestamp.
		/// </summary>
		/// <param name="date">DateTime to convert.</param>
		/// <returns>LabVIEW absolute timestamp in seconds.</returns>
		public static double ConvertToLabVIEWTimestamp(DateTime date)
		{
			DateTime labEpoch = new DateTime(1904, 1, 1, 0, 0, 0, 0);
			// Fractional seconds are dropped; 1904-01-01 00:00:01.9 gives 1.
			return Math.Floor((date.ToUniversalTime() - labEpoch).TotalSeconds);
		}
	}
}
