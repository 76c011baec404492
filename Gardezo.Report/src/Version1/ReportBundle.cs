using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Gardezo.Platform;
using Gardezo.Report.Version1.Plotting;
using Gardezo.Report.Version1.Xmp;


namespace Gardezo.Report.Version1
{
	/// <summary>
	///   A collection of reports.
	/// </summary>
	[Serializable]
	public class ReportBundle
	{
		// These constants can be tuned for space/performance efficiency
		internal const int LOGO_MAXIMUM_WIDTH = 300;
		internal const int LOGO_MAXIMUM_HEIGHT = 100;
		internal const int LOGO_IMAGE_QUALITY = 90;
		internal const string LOGO_FILENAME = "ContractorLogo.png";
		internal const string AssetFilenameFormat = "{0}_{1:yyyyMMMdd_hhmmsst}.{2}";

		private object m_lock = new Object();
		private List<string> m_supportedImageFormats = new List<string> {"jpg", "jpeg", "png"};

		/// <summary>
		///   Directory holding the open version of the bundle.
		/// </summary>
		[XmlIgnore]
		public string OpenDirectory { get; internal set; }

		/// <summary>
		///   Devices that appear in this report.
		/// </summary>
		public List<Device> Devices { get; private set; }

		/// <summary>
		///   List of states that appear in this report.
		/// </summary>
		public List<State> States { get; private set; }

		/// <summary>
		///   List of reports in this bundle.
		/// </summary>
		public List<Report> Reports { get; private set; }

		/// <summary>
		///   Initialises a new, empty report bundle.
		/// </summary>
		public ReportBundle()
		{
			Devices = new List<Device>();
			States = new List<State>();
			Reports = new List<Report>();
		}

		/// <param name="openDirectory">Directory to maintain "open" version of the bundle.</param>
		public ReportBundle(string openDirectory) : this()
		{
			Directory.CreateDirectory(openDirectory);
			OpenDirectory = openDirectory;
			NewReport();
		}

		/// <summary>
		/// Sets the Contractor Logo for the report.
		/// If the value of logo is null, the existing logo will be deleted.
		/// </summary>
		/// <param name="logo">The contractor logo</param>
		public void SetContractorLogo(byte[] logo)
		{
			string path = Path.Combine(OpenDirectory, LOGO_FILENAME);
			if(logo == null || File.Exists(path)) { File.Delete(path); }
			if(logo != null) { File.WriteAllBytes(path, logo); }
		}

		/// <summary>
		/// The path of the contractor logo in the currently open report - if it exists.
		/// </summary>
		/// <returns>Null if the logo does not exist, the logo path otherwise</returns>
		public string GetContractorLogoPath()
		{
			if (OpenDirectory == null)
                return null;

            string path = Path.Combine(OpenDirectory, LOGO_FILENAME);
			if(File.Exists(path)) { return path; }
			return null;
		}

		/// <summary>
		///   Add an image to the specified report.
		/// </summary>
		public Image AddImage(Report report, string serialNumber, string model, string softwareVersions,
			string calibrationDueDate, State state, List<string> tags, Location location, DateTime time, string comment,
			string path, bool copy)
		{
			string ext = Path.GetExtension(path).Replace(".", "").ToLower();
			if (!m_supportedImageFormats.Contains(ext))
			{
				throw new ArgumentException(string.Format("Reports: Unsupported image format \"{0}\"", ext));
			}
			if (!File.Exists(path))
			{
				throw new FileNotFoundException(string.Format("Reports: Could not find file \"{0}\"", path));
			}
			if (!Directory.Exists(OpenDirectory))
			{
				throw new DirectoryNotFoundException(string.Format("Reports: Could not find open directory \"{0}\"", OpenDirectory ?? ""));
			}
			// Generate file name
			string filename = string.Format(AssetFilenameFormat, "image", DateTime.Now, ext);
			string destPath = Path.Combine(OpenDirectory, filename);

			if (copy)
				File.Copy(path, destPath);
			else
				File.Move(path, destPath);

			DeviceDetail detail = GetDeviceDetail(serialNumber, model, softwareVersions, calibrationDueDate);
			State s = GetUniqueState(state);

			Image image = new Image
			{
				DeviceDetail = detail,
				State = s,
				Tags = tags,
				Location = location,
				Time = time,
				Comment = comment,
				Filename = filename,
			};

			report.Items.Add(image);
			return image;
		}

		/// <summary>
		///   Add an image to the specified report.
		/// </summary>
		public Image AddImage(Report report, string serialNumber, string model, string softwareVersions,
			string calibrationDueDate, State state, List<string> tags, Location location, DateTime time, string comment,
			byte[] data, string ext)
		{
			if (!m_supportedImageFormats.Contains(ext))
			{
				throw new ArgumentException(string.Format("Reports: Unsupported image format \"{0}\"", ext));
			}
			if (!Directory.Exists(OpenDirectory))
			{
				throw new DirectoryNotFoundException(string.Format("Reports: Could not find open directory \"{0}\"", OpenDirectory ?? ""));
			}
			// Generate file name
			string filename = string.Format(AssetFilenameFormat, "image", DateTime.Now, ext);
			using (Stream stream = new FileStream(Path.Combine(OpenDirectory, filename), FileMode.Create))
			{
				stream.Write(data, 0, data.Length);
			}

			DeviceDetail detail = GetDeviceDetail(serialNumber, model, softwareVersions, calibrationDueDate);
			State s = GetUniqueState(state);

			Image image = new Image
			{
				DeviceDetail = detail,
				State = s,
				Tags = tags,
				Location = location,
				Time = time,
				Comment = comment,
				Filename = filename,
			};

			report.Items.Add(image);
			return image;
		}

		public PlotImage AddPlot(Report report, string serialNumber, string model, string softwareVersions,
			string calibrationDueDate, State state, string mode, List<string> tags, Location location, DateTime time,
			string comment,
			byte[] png, Plot plotData)
		{
			DateTime now = DateTime.Now;
			string pngFile = string.Format(AssetFilenameFormat, "plot", now, "png");
			string csvFile = string.Format(AssetFilenameFormat, "plot", now, "csv");

			DeviceDetail detail = GetDeviceDetail(serialNumber, model, softwareVersions, calibrationDueDate);
			State s = GetUniqueState(state);

			PlotImage plotImage = new PlotImage
			{
				DeviceDetail = detail,
				State = s,
				Tags = tags,
				Location = location,
				Time = time,
				Comment = comment,
				Filename = pngFile,
				CSVFilename = csvFile,
				PlotData = plotData,
				Mode = mode
			};

			if (!Directory.Exists(OpenDirectory))
			{
				throw new DirectoryNotFoundException(string.Format("Reports: Could not find open directory \"{0}\"", OpenDirectory ?? ""));
			}

			using (Stream stream = new FileStream(Path.Combine(OpenDirectory, pngFile), FileMode.Create))
			{
				stream.Write(png, 0, png.Length);
			}

			string csv = plotData.WriteCSV();
			byte[] data = new byte[csv.Length * sizeof(char)];
			System.Buffer.BlockCopy(csv.ToCharArray(), 0, data, 0, data.Length);

			using (Stream stream = new FileStream(Path.Combine(OpenDirectory, csvFile), FileMode.Create))
			{
				stream.Write(data, 0, data.Length);
			}

			report.Items.Add(plotImage);
			return plotImage;
		}

		public TestPoint AddTestPoint(Report report, string serialNumber, string model, string softwareVersions,
			string calibrationDueDate, State state, string mode, List<string> tags, Location location, DateTime time,
			string comment,
			double p1_dBm, double p2_dBm, bool pass, double pim_dBm, double peakPIM_dBm,
			double? minPIM_dBm, double? peakRL_dB)
		{
			DeviceDetail detail = GetDeviceDetail(serialNumber, model, softwareVersions, calibrationDueDate);
			State s = GetUniqueState(state);

			TestPoint testPoint = new TestPoint
			{
				DeviceDetail = detail,
				State = s,
				Tags = tags,
				Location = location,
				Time = time,
				Comment = comment,
				P1_dBm = p1_dBm,
				P2_dBm = p2_dBm,
				Pass = pass,
				PIM_dBm = pim_dBm,
				PeakPIM_dBm = peakPIM_dBm,
				MinPIM_dBm = minPIM_dBm,
				PeakRL_dB = peakRL_dB,
				Mode = mode
			};

			report.Items.Add(testPoint);
			return testPoint;
		}

		private DeviceDetail GetDeviceDetail(string serialNumber, string model, string softwareVersions, string calibrationDueDate)
		{
			foreach (Device d in Devices)
			{
				if (d.SerialNumber == serialNumber && d.Model == model)
				{
					foreach (DeviceDetail dd in d.Details)
					{
						if (dd.SoftwareVersions == softwareVersions && dd.CalibrationDueDate == calibrationDueDate)
						{
							return dd;
						}
					}

					DeviceDetail newDetail = new DeviceDetail() { SoftwareVersions = softwareVersions, CalibrationDueDate = calibrationDueDate };
					newDetail.Device = d;
					d.Details.Add(newDetail);
					return newDetail;
				}
			}

			Device newd = new Device() { SerialNumber = serialNumber, Model = model };
			Devices.Add(newd);

			DeviceDetail newdd = new DeviceDetail() { SoftwareVersions = softwareVersions, CalibrationDueDate = calibrationDueDate };
			newdd.Device = newd;
			newd.Details.Add(newdd);

			return newdd;
		}

		// Finds a state in the list of states that holds all the same information as the provided state.
		// If none are found, we add it to the list.
		private State GetUniqueState(State s)
		{
			// This could go really slow
			foreach (State us in States)
			{
				if (us.Matches(s))
				{
					return us;
				}
			}
			States.Add(s);
			return s;
		}

		private bool CheckReportBundleIsOpen(bool throwException)
		{
			if (Directory.Exists(OpenDirectory))
			{
				return true;
			}
			else
			{
				if (throwException)
					throw new DirectoryNotFoundException("You cannot perform an operation on the report while it is not open.");
				return false;
			}
		}

		/// <summary>
		///   Create a new report as part of this bundle.
		/// </summary>
		public Report NewReport()
		{
			Report report = new Report();
			Reports.Add(report);
			return report;
		}

		/// <summary>
		///   Write the current report to disk in the working directory.
		/// </summary>
		public void SaveBackup()
		{
			lock (m_lock)
			{
				Serialize();
			}
		}

		private void Serialize()
		{
			if (!Directory.Exists(OpenDirectory))
			{
				throw new DirectoryNotFoundException(OpenDirectory);
			}
			string file = Path.Combine(OpenDirectory, "Report.xml");
			XmlSerializer s = new XmlSerializer(typeof(ReportBundle));
			TextWriter wr = new StreamWriter(file);
			s.Serialize(wr, this);
			wr.Close();
		}

		/// <summary>
		///   Saves the backup and then saves to a named ZIP file.
		/// </summary>
		public void Save(string filename, IXmpWriter xmpWriter)
		{
			lock (m_lock)
			{
				Serialize();
				Zipper.CreateZip(filename, OpenDirectory);
			}
		}

		public void Clear(string reportDir)
		{
			lock (m_lock)
			{
				if (!string.IsNullOrWhiteSpace(OpenDirectory) && Directory.Exists(OpenDirectory))
					Directory.Delete(OpenDirectory, true);

				// Create the directory for this report
				OpenDirectory = reportDir;
				Directory.CreateDirectory(OpenDirectory);

				Devices.Clear();
				States.Clear();
				Reports.Clear();

				Reports.Add(new Report());
			}
		}

		/// <summary>
		///   Clears out the backup directory and object state.
		/// </summary>
		public void Close()
		{
			lock (m_lock)
			{
				if (!string.IsNullOrWhiteSpace(OpenDirectory) && Directory.Exists(OpenDirectory))
					Directory.Delete(OpenDirectory, true);

				OpenDirectory = null;

				Devices.Clear();
				States.Clear();
				Reports.Clear();
			}
		}

		public void MergeBundle(String fileName)
		{
			IEnumerable<string> fileNames = Directory.EnumerateFiles(OpenDirectory, "*").Select(Path.GetFileName);

			string tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			ReportBundle otherRB = OpenReport(fileName, tempDir);

			Dictionary<Guid, DeviceDetail> deviceMap = new Dictionary<Guid, DeviceDetail>();

			foreach (Device otherDevice in otherRB.Devices)
			{
				bool foundDevice = false;

				for (int i = 0; i < Devices.Count; i++)
				{
					if (Devices[i].SerialNumber == otherDevice.SerialNumber)
					{
						foundDevice = true;

						foreach (DeviceDetail otherDetail in otherDevice.Details)
						{
							bool foundDetail = false;
							for (int j = 0; j < Devices[i].Details.Count; j++)
							{
								if (Devices[i].Details[j].Equals(otherDetail))
								{
									foundDetail = true;
									deviceMap[otherDetail.ID] = Devices[i].Details[j];
									break;
								}
							}

							if (!foundDetail)
								Devices[i].Details.Add(otherDetail);
						}

						break;
					}
				}

				if (!foundDevice)
					Devices.Add(otherDevice);
			}

			Dictionary<Guid, State> stateMap = new Dictionary<Guid, State>();

			foreach (State otherState in otherRB.States)
			{
				bool foundState = false;
				for (int j = 0; j < States.Count; j++)
				{
					if (States[j].Equals(otherState))
					{
						foundState = true;
						stateMap[otherState.ID] = States[j];
						break;
					}
				}
				if (!foundState)
					States.Add(otherState);
			}

			foreach (AbstractReportItem item in otherRB.Reports.First().Items)
			{
				if (deviceMap.ContainsKey(item.DeviceDetailID))
				{
					item.DeviceDetail = deviceMap[item.DeviceDetailID];
					item.DeviceDetailID = item.DeviceDetail.ID;
				}

				if (stateMap.ContainsKey(item.StateID))
				{
					item.State = stateMap[item.StateID];
					item.StateID = item.State.ID;
				}

				if (item is Asset)
				{
					Asset asset = (Asset)item;
					string fnWithoutExtension = Path.GetFileNameWithoutExtension(asset.Filename);
					string extension = Path.GetExtension(asset.Filename);
					string fnFinal = fnWithoutExtension;
					int attempt = 0;

					while (fileNames.Contains(fnFinal + extension))
					{
						attempt += 1;
						fnFinal = fnWithoutExtension + "_" + attempt.ToString();
					}

					File.Copy(GetPathInDirectory(tempDir, asset.Filename), Path.Combine(OpenDirectory, fnFinal + extension));

					if (asset is PlotImage)
					{
						try
						{
							File.Copy(Path.Combine(tempDir, fnWithoutExtension + ".csv"),
								Path.Combine(OpenDirectory, fnFinal + ".csv"));
						}
						catch
						{
						}
					}

					string thumbnailPath = Path.Combine(tempDir, Path.Combine(".thumbnail", asset.Filename));
					if (File.Exists(thumbnailPath))
					{
						try
						{
							string thumbnailsDir = Path.Combine(OpenDirectory, ".thumbnail");
							if (!Directory.Exists(thumbnailsDir))
							{
								Directory.CreateDirectory(thumbnailsDir);
							}
							File.Copy(thumbnailPath, Path.Combine(thumbnailsDir, fnFinal + extension));
						}
						catch
						{
						}
					}

					asset.Filename = fnFinal + extension;
				}

				Reports.First().Items.Add(item);
			}

			SaveBackup();
			otherRB.Close();
		}

		// Resolves a file name relative to a directory and requires the result to lie within that directory.
		private static string GetPathInDirectory(string directory, string name)
		{
			string basePath = Path.GetFullPath(directory);
			string fullPath = Path.GetFullPath(Path.Combine(basePath, name));
			string prefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
			if (!fullPath.StartsWith(prefix, StringComparison.Ordinal))
			{
				throw new InvalidDataException(string.Format("Reports: File name \"{0}\" is outside the report directory", name));
			}
			return fullPath;
		}

		//get the first report bundle from a zip file, or convert an old model file to a bundle
		public static ReportBundle OpenReport(string filename, string openDirectory)
		{
			if (String.IsNullOrEmpty(filename))
			{
				throw new ArgumentNullException("Report file name cannot be empty or null");
			}

			if (Directory.Exists(openDirectory))
			{
				throw new Exception(string.Format("Directory \"{0}\" already exists", openDirectory));
			}

			// Create the directory for this report
			Directory.CreateDirectory(openDirectory);

			if (filename.EndsWith(".zip"))
			{
				Zipper.ExtractZip(filename, openDirectory);
				return OpenUncompressedReport(openDirectory);
			}
			else if (filename.EndsWith(".rpt"))
			{
				//convert from old version.
				Original.ReportModel reportModel = Original.ReportModel.Read(filename);
				ReportBundle bundle = ConvertToBundle(reportModel);
				bundle.OpenDirectory = openDirectory;
				bundle.SaveBackup();
				return bundle;
			}
			else
			{
				throw new Exception("Invalid report format: " + filename);
			}
		}

		public static ReportBundle OpenUncompressedReport(string openDirectory)
		{
			if (!Directory.Exists(openDirectory))
			{
				throw new DirectoryNotFoundException(openDirectory);
			}
			string reportxml = openDirectory + "/Report.xml";
			if (!File.Exists(reportxml))
			{
				Console.WriteLine("Report.xml does not exist in report directory");
				return new ReportBundle(openDirectory);
			}

			ReportBundle returnValue = null;
			using (TextReader reader = new StreamReader(reportxml))
			{
				XmlSerializer s = new XmlSerializer(typeof(ReportBundle));
				returnValue = (ReportBundle)s.Deserialize(reader);
			}

			// Set up open directory
			returnValue.OpenDirectory = openDirectory;

			// Re-setup reference values.

			// Report items referring to device detail start with what we have in our datastore
			// and check for reference equality at each iteration.
			Dictionary<Guid, DeviceDetail> deviceMap = new Dictionary<Guid, DeviceDetail>();
			Dictionary<Guid, State> stateMap = new Dictionary<Guid, State>();

			foreach (Report r in returnValue.Reports)
			{
				foreach (AbstractReportItem i in r.Items)
				{
					// Map device detail fields
					Guid did = i.DeviceDetailID;
					DeviceDetail dd = null;
					if (!deviceMap.TryGetValue(did, out dd))
					{
						// We haven't found it yet - we need to iterate through
						// the devices and find matching id's.
						foreach (Device d in returnValue.Devices)
						{
							foreach (DeviceDetail di in d.Details)
							{
								if (di.ID == did)
								{
									di.Device = d;
									dd = di;
									break;
								}
							}
						}
						if (dd != null)
						{
							deviceMap[did] = dd; // cache this for later on
						}
						else
						{
							// Um, we couldn't find this device. This should never happen.
							throw new ArgumentNullException("Could not find DeviceDetail with GUID " + did);
						}
					}
					// Set now we have filled in the reference to a device detail.
					i.DeviceDetail = dd;

					// Map state fields
					Guid sid = i.StateID;
					State s = null;
					if (!stateMap.TryGetValue(sid, out s))
					{
						// We haven't found it yet - we need to iterate through
						// the states and find matching id's.
						foreach (State t in returnValue.States)
						{
							if (t.ID == sid)
							{
								s = t;
								break;
							}
						}
						if (s != null)
						{
							stateMap[sid] = s; // cache this for later on
						}
						else
						{
							// Um, we couldn't find this state. This should never happen.
							throw new ArgumentNullException("Could not find State with GUID " + sid);
						}
					}
					// Set now we have filled in the reference to a state.
					i.State = s;
				}
			}
			return returnValue;
		}

		//Converts a model to a bundle.
		public static ReportBundle ConvertToBundle(Original.ReportModel model)
		{
			ReportBundle rb = new ReportBundle();
			Report report = new Version1.Report();
			rb.Reports.Add(report);

			//copy over the global information
			report.Site = model.Site;
			report.Operator = model.Operator;
			report.Contractor = model.Company;
			report.Comments = model.Remarks;

			//copy over all the test points by making a state out of the test, and adding that to the array of states for
			// this report.
			foreach (Original.Test t in model.Tests)
			{
				//construct a state and find any duplicate
				foreach (Original.Result res in t.Results)
				{
					State state = new State
					{
						PIMThreshold_dBm = t.PIMThreshold_dBm,
						RLThreshold_dB = t.RLThreshold_dB ?? 0,
						Tx1Frequency_kHz = t.Tx1Frequency_kHz,
						Tx1FrequencyRange_kHz = null,
						Tx2Frequency_kHz = t.Tx2Frequency_kHz,
						Tx2FrequencyRange_kHz = null,
						IMFrequency_kHz = t.RxFrequency_kHz,
						RxFrequencyRange_kHz = null,
						Product = t.Product,
						Band = null,
						PowerSetpoint1_dBm = res.P1Setpoint_dBm,
						PowerSetpoint2_dBm = res.P2Setpoint_dBm,
						Tx1Enabled = res.Tx1Enabled,
						Tx2Enabled = res.Tx2Enabled,
						RTFRange_m = 0
					};

					rb.AddTestPoint(report, model.SerialNumber, model.InstrumentName, model.SoftwareVersion, model.CalibrationDueDate, state, "Time",
						res.Tags, res.Location, res.Time, null, res.P1_dBm, res.P2_dBm, res.Pass, res.PIM_dBm, res.PIMPeak_dBm, null, null);
				}
			}

			return rb;
		}
	}
}
