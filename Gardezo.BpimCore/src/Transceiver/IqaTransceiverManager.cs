using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Timers;

using Gardezo.Platform;
using Gardezo.FtdiSharp;
using Gardezo.IqaCore;

using NLog;

using Gardezo.BpimCommon;

using Newtonsoft.Json.Linq;

namespace Gardezo.BpimCore.Transceiver
{
  public class IqaTransceiverManager
  {

    #region fields

    private readonly ILevelledLogger m_logger;
    private readonly string m_instrumentsPath; // location of individual iQA instrument files, created from discovery of iQA with <ipaddress>/Instrument.xml
    private readonly string m_configPath; // Folder where IQA-Datasheet.xml files were copied with iQA Pim Client. This will be relative to the AppData Folder
    private readonly string m_calibrationPath; // primary calibration path for all iQA transceivers
    private readonly string m_rtfCalibrationPath; // primary rtf calibration path for all Factory Transceivers
    private readonly string m_logPath;
    private readonly LogLevel m_transceiverLogLevel; 
    private readonly FTDIMonitor m_ftdiMonitor; // shared FTDIMonitor

    private System.Timers.Timer m_checkIqaPowerTimer = null;

    private const string m_minimumIqaVersionSupportingAce = "2.11.0"; // Minimum iQA Software Version for ACE 2.0 Attenuator Support

    private readonly object m_lock = new object();

    #endregion

    #region properties

    /// <summary>
    /// Dictionary of <model, xml file>
    /// </summary>
    public Dictionary<string, string> Configurations { get; private set; }

    /// <summary>
    /// Dictionary of <serial number, transceiver>
    /// </summary>
    public Dictionary<string, IqaTransceiver> Transceivers { get; private set; }

    #endregion

    #region events

    public event EventHandler<Gardezo.Platform.EventArgs<IqaEventArgs>> IqaTransceiverManagerEventDataReceived;
    public event EventHandler<Gardezo.Platform.EventArgs<ElapsedEventArgs>> IqaCheckPowerTimerExpired;
    #endregion

    public IqaTransceiverManager(string configurationDirectory, string appDataPath, FTDIMonitor ftdiMonitor, LogLevel transceiverLogLevel, ILevelledLogger logger = null)
    {
      m_configPath = configurationDirectory;
      m_instrumentsPath = Path.Combine(appDataPath, "iQA", "Instruments");
      m_calibrationPath = Path.Combine(appDataPath, "Calibration", "Transceiver");
      m_rtfCalibrationPath = Path.Combine(appDataPath, "Calibration", "RTF");
      m_logPath = Path.Combine(appDataPath, "Logs", "Transceiver");
      m_logger = logger;
      m_transceiverLogLevel = transceiverLogLevel;
      m_ftdiMonitor = ftdiMonitor; // a shared ftdi monitor with other components

      Configurations = new Dictionary<string, string>();
      // This is a one-shot timer: AutoReset is false and the handler disables it again.
      // EnableCheckPowerTimer must be called for every 5000 ms check.
      m_checkIqaPowerTimer = new System.Timers.Timer();
      m_checkIqaPowerTimer.Interval = 5000;
      m_checkIqaPowerTimer.AutoReset = false;
      m_checkIqaPowerTimer.Elapsed += OnIqaPowerCheckTime;
      m_checkIqaPowerTimer.Enabled = false;

      // initialize Configurations
      try
      {
        // Process Configuration Data for all iQA data files
        string[] dataFiles = Directory.GetFiles(configurationDirectory, "*.xml");
        // Configurations is keyed by model. A second datasheet for the same model makes Add throw,
        // and the catch below then stops processing the remaining files.
        foreach (string file in dataFiles)
        {
          // only process iQA Datasheet configuration files
          if (file.ToUpper().Contains("IQA-"))
          {
            TransceiverConfiguration config = new TransceiverConfiguration(file);
            if (!string.IsNullOrEmpty(config.Model))
              Configurations.Add(config.Model, file);
          }
        }
      }
      catch (Exception ex)
      {
        m_logger?.LogError("Error reading iQA Configuration files.", ex);
      }


      // The directories must exist before Refresh, because Directory.GetFiles throws on a missing
      // instrument folder.
      try
      {
        System.IO.Directory.CreateDirectory(m_instrumentsPath);
        System.IO.Directory.CreateDirectory(m_calibrationPath);
        System.IO.Directory.CreateDirectory(m_rtfCalibrationPath);
      }
      catch (Exception ex)
      {
        m_logger?.LogError("Unable to create directory required for iQA calibration files.", ex);
      }

      Transceivers = new Dictionary<string, IqaTransceiver>();
      try
      {
        // A failure here leaves Transceivers empty and is only logged at debug level.
        Refresh();
      }
      catch (Exception ex)
      {
        m_logger?.LogDebug($"IQATransceiverManager.Refresh exception: {ex}");
      }

    }

    private void OnIqaPowerCheckTime(Object state, System.Timers.ElapsedEventArgs e)
    {
      // Disabling the timer first ensures it does not fire again until a handler calls
      // EnableCheckPowerTimer.
      DisableCheckPowerTimer();
      IqaCheckPowerTimerExpired?.Invoke(this, new Gardezo.Platform.EventArgs<ElapsedEventArgs>(e));
    }

    public void EnableCheckPowerTimer()
    {
      if(m_checkIqaPowerTimer != null)
        m_checkIqaPowerTimer.Enabled = true;
    }

    public void DisableCheckPowerTimer()
    {
      if (m_checkIqaPowerTimer != null)
        m_checkIqaPowerTimer.Enabled = false;
    }

    public void DisposeCheckPowerTimer()
    {
      // After disposal the field is null. Enable and Disable then do nothing, and the timer cannot
      // be restarted.
      if (m_checkIqaPowerTimer != null)
      {
        m_checkIqaPowerTimer.Dispose();
        m_checkIqaPowerTimer = null;
      }
    }

    /// <summary>
    /// Returns the configuration file for the specified model.
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    public string GetConfigFilePath(string model)
    {
      string path;
      if(Configurations.TryGetValue(model, out path))
        return path;

      // Fall through, so File not found
      return null;
    }

    /// <summary>
    /// Creates a transceiver instance
    /// </summary>
    /// <param name="serialNumber"></param>
    /// <param name="model"></param>
    /// <param name="build"></param>
    /// <param name="calFile"></param>
    /// <param name="ipAddress"></param>
    /// <returns></returns>
    public IqaTransceiver CreateTransceiver(string serialNumber, string model, string build, string calFile, string ipAddress)
    {
      // The build-specific datasheet is preferred. For example, model "X" with build "B" looks for
      // "X-B.xml" first and falls back to "X.xml". The fallback path is used even if that file
      // does not exist.
      string configFile = Path.Combine(m_configPath, model + "-" + build + ".xml");

      if(!File.Exists(configFile))
        configFile = Path.Combine(m_configPath, model + ".xml");

      // search for the rtf default file
      string defaultRtfCalibrationFile = Path.Combine(System.IO.Directory.GetParent(m_configPath).ToString(), "RTF", "Default.xml");


      return new IqaTransceiver(serialNumber, configFile, calFile, defaultRtfCalibrationFile, m_rtfCalibrationPath, ipAddress, m_ftdiMonitor, m_logPath, m_transceiverLogLevel);
    }

    // the GetIqaVersion function will read iQA terminal software version
    public string GetIqaVersion(string ipAddress)
    {
      // The version is read from /public/version. It returns null for a non-200 status, a non-JSON
      // content type, a request exception, or a reply with no "version" field.
      var webRequest = (HttpWebRequest)WebRequest.Create(String.Format("http://{0}/public/version", ipAddress));
      webRequest.Method = "GET";
      string jsonResult = String.Empty;

      try
      {
        using (var webResponse = (HttpWebResponse)webRequest.GetResponse())
        {
          if (webResponse.StatusCode == HttpStatusCode.OK && webResponse.ContentType.Contains("application/json"))
          {
            Stream stream = webResponse.GetResponseStream();

            StreamReader streamReader = new StreamReader(stream);
            jsonResult = streamReader.ReadToEnd();
            streamReader.Close();
            stream.Close();
          }
          else
            return null; // failed to retrieve iqa version number
        }
      }
      catch (Exception ex)
      {
        if(m_logger != null)
          m_logger.LogDebug($"[IQATransceiverManager] Error reading iQA Terminal software version from {ipAddress} - {ex}");
      }

      // jsonResult stays empty whenever the request threw, so the method falls through and returns
      // null.
      if (jsonResult != String.Empty)
      {
        JObject o = JObject.Parse(jsonResult);
      
        return (string)o["version"];
      }
      return null;
    }

    public bool UploadCalibrationFile(string ipAddress, string filename)
    {

      string uploadUrl = String.Format("http://{0}/public/UploadCalibration", ipAddress);

      using (var client = new WebClient())
      {
        try
        {
          // This setting is process-wide. It affects every later request made through
          // ServicePointManager, not just this upload.
          System.Net.ServicePointManager.Expect100Continue = false;
          byte[] response = client.UploadFile(uploadUrl, filename);
          m_logger?.LogDebug("Response Received from iQA." + Encoding.ASCII.GetString(response));
          // Any response without an exception counts as success. The body is only logged.
          return true;
        }
        catch (Exception ex)
        {
          if (m_logger != null)
            m_logger.LogDebug($"[IQATransceiverManager.UploadCalibrationFile] Failed to upload Calibration.xml to {ipAddress} - {ex}");
        }
        return false;
      }
    }

   
    public string GetLatestCalibrationFile(string serialNumber)
    {
      string ipAddress = GetIqaIpAddress(serialNumber);
      string defaultCalFile = GetCalibrationFilePath(serialNumber);
      // A null path means the serial number would resolve outside the calibration folder.
      if (defaultCalFile == null)
      {
        m_logger?.LogWarning($"[IQATransceiverManager] Invalid iQA serial number '{serialNumber}' for calibration file");
        return "";
      }

      // If the iQA is not added, we can't check it, so return the default cal file from storage if its there
      if( string.IsNullOrEmpty(ipAddress) )
      {
        if (File.Exists(defaultCalFile))
          return defaultCalFile;
        return "";
      }

      WebClient client = new WebClient();
      
      // The temporary downloads sit beside the stored file as <serial>.xml.c and <serial>.xml.d.
      // Any that are not chosen are deleted or moved into place.
      string tempCalFileC = defaultCalFile + ".c";  // Installed Calibration.xml
      string tempCalFileD = defaultCalFile + ".d";  // Product Test Generated ACE Calibration.xml
      string selectedCalFile = null;  // cal file selected from comparing the two downloaded calibration files (C or D)
      Calibration calFileC = null;  // Installed Calibration.xml
      Calibration calFileD = null;  // Product Test Generated ACE Calibration.xml
      Calibration localCalFile = null;  // Calibration file in attenuator calibration storage

      DateTime? lastModifiedCalFileC = null; // Last Modified Date of the ACE Downloaded calibration.xml
      DateTime? lastModifiedCalFileD = null; // Last Modified Date of the original calibration.xml
      DateTime? lastModifiedLocalCalFile = null; // Last Modified Date of the calibration.xml saved in storage


      try
      {
        // The ACE file (D) is downloaded before the installed file (C). ResponseHeaders holds only
        // the most recent response, so each Last-Modified value must be read straight after its
        // own download.
        client.DownloadFile("http://" + ipAddress + "/Ace/" + serialNumber + ".xml", tempCalFileD);

        // If file exists parse it
        if (File.Exists(tempCalFileD))
        {
          calFileD = new Calibration(tempCalFileD);
          // Get last modified date
          WebHeaderCollection headers = client.ResponseHeaders;
          // If the header is missing or cannot be parsed, the exception lands in the catch below.
          // calFileD is then already set but its date stays null.
          lastModifiedCalFileD = DateTime.Parse(headers["Last-Modified"]);
        }
      }
      catch (Exception ex)
      {
        if (m_logger != null)
          m_logger.LogDebug($"[IQATransceiverManager] Failed to download ACE Calibration.xml from {ipAddress} - {ex}");
      }

      
      try
      {
        client.DownloadFile("http://" + ipAddress + "/Calibration.xml", tempCalFileC);

        // If file exists parse it
        if (File.Exists(tempCalFileC))
        {
          calFileC = new Calibration(tempCalFileC);
          // Get last modified date
          WebHeaderCollection headers = client.ResponseHeaders;
          lastModifiedCalFileC = DateTime.Parse(headers["Last-Modified"]);
        }
      }
      catch (Exception ex)
      {
        if (m_logger != null)
          m_logger.LogDebug($"[IQATransceiverManager] Failed to download Calibration.xml from {ipAddress} - {ex}");
      }


      try
      {
        localCalFile = (File.Exists(defaultCalFile)) ? new Calibration(defaultCalFile) : null;
      }
      catch (Exception ex)
      {
        if (m_logger != null)
          m_logger.LogDebug($"[IQATransceiverManager] Error reading Calibration.xml - {ex}");
      }

      if (File.Exists(defaultCalFile))
      {
        lastModifiedLocalCalFile = File.GetLastWriteTime(defaultCalFile);
      }

      // The rules for choosing between C and D are these. The later DueDate wins. If the due dates
      // are equal, D wins when its Last-Modified is the same as or later than C's. If either
      // timestamp is missing, C wins. The copy that is not chosen is deleted.
      if(File.Exists(tempCalFileC) && calFileC != null && File.Exists(tempCalFileD) && calFileD != null)
      {
        // Check DueDate, prefer to use cal file with newer Due date.
        int dueDateCompare = DateTime.Compare(calFileD.DueDate, calFileC.DueDate);
        if (dueDateCompare == 0)
        {
          // Due Date Is Equal - check Last Modified Date, prefer Newer Timestamp
          if (lastModifiedCalFileC != null && lastModifiedCalFileD != null && DateTime.Compare((DateTime)lastModifiedCalFileD, (DateTime)lastModifiedCalFileC) >= 0)
          {
            selectedCalFile = tempCalFileD;
            // Delete unused temp cal file
            try
            {
              File.Delete(tempCalFileC);
            }
            catch (Exception ex)
            {
              if (m_logger != null)
                m_logger.LogDebug($"[IQATransceiverManager] Failed to delete temp calibration file (calFileC) - {ex}");
            }
          }
          else
          {
            selectedCalFile = tempCalFileC;

            // Delete unused temp cal file
            try
            {
              File.Delete(tempCalFileD);
            }
            catch (Exception ex)
            {
              if (m_logger != null)
                m_logger.LogDebug($"[IQATransceiverManager] Failed to delete temp calibration file (calFileD) - {ex}");
            }
          }
        }
        else if(dueDateCompare > 0)
        {
          // calFileD has a more recent due date/time
          selectedCalFile = tempCalFileD;
          // Delete unused temp cal file
          try
          {
            File.Delete(tempCalFileC);
          }
          catch (Exception ex)
          {
            if (m_logger != null)
              m_logger.LogDebug($"[IQATransceiverManager] Failed to delete temp calibration file (calFileC) - {ex}");
          }
        }
        else
        {
          // calFileC has a more recent due date/time
          selectedCalFile = tempCalFileC;
          // Delete unused temp cal file
          try
          {
            File.Delete(tempCalFileD);
          }
          catch (Exception ex)
          {
            if (m_logger != null)
              m_logger.LogDebug($"[IQATransceiverManager] Failed to delete temp calibration file (calFileD) - {ex}");
          }
        }
      }
      else if (File.Exists(tempCalFileC) && calFileC != null)
      {
        // calFileC is valid and calFileD is not
        selectedCalFile = tempCalFileC;
      }
      else if (File.Exists(tempCalFileD) && calFileD != null)
      {
        // calFileD is valid and calFileC is not
        selectedCalFile = tempCalFileD;
      }

      if (!string.IsNullOrEmpty(selectedCalFile))
      {
        if (File.Exists(defaultCalFile) && localCalFile != null)
        {
          // There is an existing calibration file in storage, we need to take the most recent file if duedate's are equal
          if (m_logger != null)
            m_logger.LogDebug($"[IQATransceiverManager] Comparing cal file " + (selectedCalFile + " with local calibration file"));

          // The downloaded copy replaces the stored file only if its DueDate is later, or if the
          // due dates are equal and its Last-Modified is strictly newer than the stored file's
          // write time. Otherwise the downloaded copy is deleted.
          Calibration selectedCal = (selectedCalFile == tempCalFileC) ? calFileC : calFileD;
          int dueComp = DateTime.Compare(selectedCal.DueDate, localCalFile.DueDate);

          if (dueComp == 0)
          {
            DateTime? lastModifiedSelectedCalFile = (selectedCalFile == tempCalFileC) ? lastModifiedCalFileC : lastModifiedCalFileD;

            // Both timestamps must be present. Without either one, the stored file is kept.
            if (lastModifiedSelectedCalFile != null && lastModifiedLocalCalFile != null && DateTime.Compare((DateTime)lastModifiedSelectedCalFile, (DateTime)lastModifiedLocalCalFile) > 0)
            {
              try
              {
                File.Delete(defaultCalFile);  // Delete saved cal file in storage and replace with copied file from iQA.
                File.Move(selectedCalFile, defaultCalFile);
                if (m_logger != null)
                  m_logger.LogInfo("A newer calibration file was copied from iQA " + serialNumber);
              }
              catch (Exception ex)
              {
                if (m_logger != null)
                  m_logger.LogDebug($"[IQATransceiverManager] Error updating local calibration file - {ex}");
              }
            }
            else
            {
              try
              {
                File.Delete(selectedCalFile); // Delete copied cal file since it is older than what is already saved.
              }
              catch(Exception ex)
              {
                if (m_logger != null)
                  m_logger.LogDebug($"[IQATransceiverManager] Error deleting calibration file copied from iQA - {ex}");
              }
            }
          }
          else if (dueComp > 0)
          {
            try
            {
              //The new calibration file has a more recent due date/time, replace saved cal file in storage
              File.Delete(defaultCalFile);
              File.Move(selectedCalFile, defaultCalFile);
              if (m_logger != null)
                m_logger.LogInfo("Newer calibration file copied from iQA");
            }
            catch (Exception ex)
            {
              if (m_logger != null)
                m_logger.LogDebug($"[IQATransceiverManager] Error updating local calibration file - {ex}");
            }
          }
          else
          {
            try
            {
              File.Delete(selectedCalFile); //The new calibration file has older due date/time, delete copied cal file.
            }
            catch (Exception ex)
            {
              if (m_logger != null)
                m_logger.LogDebug($"[IQATransceiverManager] Error deleting calibration file copied from iQA - {ex}");
            }
          }
        }
        else
        {
          //No cal file is stored, copy the downloaded file and save in the cal cache repository
          if (m_logger != null)
            m_logger.LogInfo("Calibration file copied from iQA " + serialNumber);
          // With no readable stored file, the download becomes the stored file. This move is
          // outside any try, so a failure here reaches the caller.
          File.Move(selectedCalFile, defaultCalFile);
        }
      }
    
      // return the saved cal file
      if (File.Exists(defaultCalFile))
        return defaultCalFile;
      else
      {
        if (m_logger != null)
          m_logger.LogWarning("[IQATransceiverManager] Error reading Calibration.xml from iQA");
      }
      return "";
    }

    /// <summary>
    /// Attempts to add a device to the list of known iQA. If successful, returns the serial number.
    /// </summary>
    public string AddDevice(string ipAddress)
    {
      WebClient client = new WebClient();

      // Grab Instrument.xml
      string instrumentFile, serialNumber, model, build;
      try
      {
        // Instrument files are named by IP address. Refresh, GetIqaSerial and GetIqaIpAddress all
        // rely on this naming.
        instrumentFile = Path.Combine(m_instrumentsPath, "Instrument_" + ipAddress + ".xml");
        client.DownloadFile("http://" + ipAddress + "/Instrument.xml", instrumentFile);

        PropertyBag instrument = new PropertyBag(instrumentFile);

        serialNumber = instrument.Get<string>("SerialNumber", "");
        model = instrument.Get<string>("Model", "");
        // When Build is absent it defaults to "A". This selects the model-build datasheet in
        // CreateTransceiver.
        build = instrument.Get<string>("Build", "A");

        // A unit that is already registered is removed first so it can be added again below. If
        // its address changed, the instrument file under the old address is deleted, because
        // Refresh would otherwise register the unit from both files.
        lock (m_lock)
        {
          // Delete file if the serial number already exists
          if (Transceivers.ContainsKey(serialNumber))
          {
            // If at a different ip address, delete instrument file at old location
            string oldIpAddress = Transceivers[serialNumber].IpAddress;
            if(oldIpAddress != ipAddress)
            {
              System.IO.File.Delete(Path.Combine(m_instrumentsPath, "Instrument_" + oldIpAddress + ".xml"));
              m_logger?.LogInfo($"[IQATransceiverManager.AddDevice] Updating iQA ({model}) IP Address from {oldIpAddress} to {ipAddress}");
            }
            Transceivers.Remove(serialNumber);
          }
        }
      }
      catch( Exception ex )
      {
        m_logger?.LogError("[IQATransceiverManager.AddDevice] Failed to download Instrument.xml from " + ipAddress, ex);
        return "";
      }


      // The serial number was read inside the try above. Every path that fails to set it has
      // already returned.
      string fileName = GetLatestCalibrationFile(serialNumber);

      // Initialize Calibration
      if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
      {
        m_logger?.LogWarning("[IQATransceiverManager.AddDevice] Error reading Calibration.xml from iQA " + serialNumber);
      }

      // Create transceiver from config files and calibration
      IqaTransceiver xcvr;
      try
      {
        // When no calibration file exists, fileName is "". Path.GetFullPath then throws, and the
        // catch below returns "" without registering the unit.
        xcvr = CreateTransceiver(serialNumber, model, build, Path.GetFullPath(fileName), ipAddress);
        if (xcvr != null)
          xcvr.EventClient.OnEventDataReceived += OnIqaEventDataReceived;
        else
        {
          m_logger?.LogWarning("IQATransceiverManager: Unable to create IQATransceiver  at IP Address " + ipAddress);
          return "";
        }
      }
      catch (Exception ex)
      {
        m_logger?.LogError("IQATransceiverManager: Unable to create IQATransceiver '" + serialNumber + "'", ex);
        return "";
      }

      // Add to list of transceivers
      lock(m_lock)
        Transceivers.Add(serialNumber, xcvr);

      return serialNumber;
    }
    
    public void RemoveDevice(string ipAddress)
    {
      string instrumentFile = Path.Combine(m_instrumentsPath, "Instrument_" + ipAddress + ".xml");
      
      if (File.Exists(instrumentFile))
      {
        PropertyBag instrument = new PropertyBag(instrumentFile);
        string serialNumber = instrument.Get<string>("SerialNumber", "");
        string calFile = GetCalibrationFilePath(serialNumber);

        // Delete Calibration File
        if (calFile != null)
        {
          try
          {
            File.Delete(calFile);
          }
          catch (Exception ex)
          {
            if (m_logger != null)
              m_logger.LogDebug($"Unable to delete iQA calibration file ({ipAddress}). {ex}");
          }
        }
        else if (m_logger != null)
          m_logger.LogDebug($"Unable to delete iQA calibration file ({ipAddress}). Invalid serial number '{serialNumber}'.");

        // Delete instrument file
        try
        {
          File.Delete(instrumentFile);
        }
        catch (Exception ex)
        {
          if (m_logger != null)
            m_logger.LogDebug($"Unable to delete iQA instrument file ({ipAddress}). {ex}");
        }
      }

      // Refresh rebuilds the collection from the instrument files that remain, which drops the
      // removed unit.
      try
      {
        Refresh();
      }
      catch (Exception ex)
      {
        m_logger?.LogDebug($"IQATransceiverManager.Refresh exception: {ex}");
      }
    }

    public string GetIqaSerial(string ipAddress)
    {
      string instrumentFile = Path.Combine(m_instrumentsPath, "Instrument_" + ipAddress + ".xml");
      // An empty string means no instrument file exists for this address.
      if (File.Exists(instrumentFile))
      {
        PropertyBag instrument = new PropertyBag(instrumentFile);
        return instrument.Get<string>("SerialNumber", "");
      }

      return "";
    }

    public string GetIqaIpAddress(string serialNumber)
    {
      IqaTransceiver xcvr;
      // The registered unit is checked first. The instrument files are a fallback for units not
      // yet in the collection.
      if (Transceivers.TryGetValue(serialNumber, out xcvr))
        return xcvr.IpAddress;

      // Check installed instrument files instead as backup
      try
      {
        string[] instrumentFiles = System.IO.Directory.GetFiles(m_instrumentsPath, "Instrument_*.xml");
        foreach (string instFile in instrumentFiles)
        {
          FileInfo fileInfo = new FileInfo(instFile);
          string fileName = fileInfo.Name;
          string ipAddress = fileName.Remove(fileName.IndexOf("Instrument_"), "Instrument_".Length);
          ipAddress = ipAddress.Remove(ipAddress.IndexOf(".xml"));
          PropertyBag instrument = new PropertyBag(instFile);
          if (instrument.Get<string>("SerialNumber", "") == serialNumber)
            return ipAddress;
        }
      }
      catch (Exception ex)
      {
        if (m_logger != null)
          m_logger.LogDebug($"Error obtaining IP address for iQA {serialNumber}. {ex}");
      }
      return "";
    }

    public void Refresh()
    {
      lock (m_lock)
      {
        // The collection is rebuilt into a new dictionary and swapped in at the end, so
        // transceivers whose instrument file is gone drop out. Instances that already exist are
        // reused rather than recreated.
        Dictionary<string, IqaTransceiver> completeTransceivers = new Dictionary<string, IqaTransceiver>();
        string[] instrumentFiles = System.IO.Directory.GetFiles(m_instrumentsPath, "Instrument_*.xml");
        foreach (string instFile in instrumentFiles)
        {
          try
          {
            FileInfo fileInfo = new FileInfo(instFile);
            string fileName = fileInfo.Name;
            string ipAddress = fileName.Remove(fileName.IndexOf("Instrument_"), "Instrument_".Length);
            ipAddress = ipAddress.Remove(ipAddress.IndexOf(".xml"));

            // Instantiate a transceiver
            PropertyBag instrument = new PropertyBag(instFile);
            string serialNumber = instrument.Get<string>("SerialNumber", "");
            string model = instrument.Get<string>("Model", "");
            string build = instrument.Get<string>("Build", "A");
            string calFile = GetCalibrationFilePath(serialNumber);
            // Throwing here skips only this instrument file. The catch below logs it and the loop
            // goes on.
            if (calFile == null)
              throw new InvalidDataException($"Invalid iQA serial number '{serialNumber}' in {instFile}");

            IqaTransceiver xcvr;
            if(!Transceivers.TryGetValue(serialNumber, out xcvr) )
            {
              // Create Transceiver
              try
              {
                xcvr = CreateTransceiver(serialNumber, model, build, calFile, ipAddress);
              }
              catch (Exception ex)
              {
                m_logger?.LogError("IQATransceiverManager: Unable to create IQATransceiver '" + serialNumber + "'", ex);
              }
            }

            // Transceiver valid, add it to the list
            if (xcvr != null)
            {

              // When two instrument files hold the same serial number, the first one enumerated is
              // kept and the rest are only logged.
              if (completeTransceivers.ContainsKey(serialNumber))
              {
                string ip = completeTransceivers[serialNumber].IpAddress;
                m_logger?.LogWarning($"IQA Manager: Unable to create IQA '{serialNumber}', IP Address {ipAddress}\r\nIt has already been added with IP Address {ip}");
              }
              else
              {
                xcvr.EventClient.OnEventDataReceived += OnIqaEventDataReceived;
                completeTransceivers.Add(serialNumber, xcvr);

                // Event Support Check - False to Unknown change - Unknown means iQA 2.6.4 and earlier that did not support eventing or had the eventing option.
                if (xcvr.IqaEventSupport == IqaTransceiver.EventSupport.FALSE && xcvr.EventClient.IsEventServerEnabled())
                {
                  xcvr.IqaEventSupport = IqaTransceiver.EventSupport.TRUE;
                }
              }
            }
          }
          catch (Exception ex)
          {
            m_logger?.LogError("IQATransceiverManager: Error adding IQATransceiver.", ex);
          }
        }

        // The swap happens under m_lock, the same lock AddDevice uses when it removes and adds
        // entries.
        Transceivers = completeTransceivers;
      }
    }

    // Returns the full path of the calibration file for a serial number, or null if it would lie outside the calibration folder
    private string GetCalibrationFilePath(string serialNumber)
    {
      string basePath = Path.GetFullPath(m_calibrationPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      string path = Path.GetFullPath(Path.Combine(basePath, serialNumber + ".xml"));
      if (!string.Equals(Path.GetDirectoryName(path), basePath, StringComparison.OrdinalIgnoreCase))
        return null;
      return path;
    }

    private void OnIqaEventDataReceived(object sender, Gardezo.Platform.EventArgs<IqaEventArgs> e)
    {
      // Messages containing "VID" are also written to the console.
      if (e.Value.Message.Contains("VID"))
        Console.Write("{0}", e.Value);

      // The event is re-raised with this manager as sender and a fresh IqaEventArgs holding the
      // same message and address.
      IqaTransceiverManagerEventDataReceived?.Invoke(this, new Gardezo.Platform.EventArgs<IqaEventArgs>(new IqaEventArgs(e.Value.Message, e.Value.IpAddress)));


    }
  }
  public class PimUpdatedEventArgs : EventArgs
  {
    public PimUpdatedEventArgs(int tickCount, MeasurementPoint measurementPoint)
    {
      TickCount = tickCount;
      MeasurementPoint = measurementPoint;
    }

    public int TickCount { get; private set; }
    public MeasurementPoint MeasurementPoint { get; private set; }
  }
}
