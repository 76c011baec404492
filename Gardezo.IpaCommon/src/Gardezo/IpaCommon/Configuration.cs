/*
 * Loads an instrument's configuration from XML files through a resource provider and holds it as a
 * tree of plain objects. The top-level Read first follows the file's Include elements recursively,
 * then checks the Version element. For each Transceiver element it loads a separate transceiver
 * file, whose name is built from Model and ConfigVersion and which may pull in RTF files of its
 * own. It then reads the battery, alarm and hardware sections, rebuilds the port configurations,
 * derives band-to-port pairs and reads the software features last. Nearly every nested Read
 * returns early on a null element and overwrites only the fields whose elements exist. Constructor
 * defaults and values from earlier files therefore survive later reads.
 */
using System;
using System.Collections.Generic;
using Gardezo.Platform;
using Range = Gardezo.Platform.Range;
using Gardezo.Platform.Xml;
using System.Xml;
using System.IO;
using System.Linq;
using System.Globalization;
using Gardezo.Platform.Collections;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Resources;
using Newtonsoft.Json;

namespace Gardezo.IpaCommon
{
  /// <summary>
  /// Configuration information.
  /// </summary>
  [Serializable, PreserveAttribute(AllMembers = true)]
  public class Configuration
  {
    /// <summary>
    /// The highest file Version that each Read accepts, and the starting value of both Version
    /// fields. It is a mutable static, so changing it at run time moves the accepted limit for
    /// every configuration and transceiver loaded afterwards.
    /// </summary>
    public static int LATEST_VERSION = 2;
    /// <summary>
    /// Set only at construction. Read checks the file's Version element against LATEST_VERSION but
    /// never stores it here, so an object loaded from a version 1 file still reports 2.
    /// </summary>
    public int Version = LATEST_VERSION;
    /// <summary>
    /// Every string is empty and every collection and section object exists before any Read,
    /// because each Read merges into these objects in place instead of creating them. SerialNumber
    /// is the one property left null.
    /// </summary>
    public Configuration()
    {
      Model = "";
      Build = "";
      CoreConf = "";
      StateConf = "";
      Transceivers = new Dictionary<TransceiverId, TransceiverData>();
      PortConfigurations = new Dictionary<int, PortConfiguration>();
      BandPortPairs = new Dictionary<string, BandPortPair>();
      Battery = new BattData();
      Alarms = new AlarmData();
      HardwareFeatures = new HWFeatures();
      SoftwareFeatures = new SWFeatures();
    }

    /// <summary>
    /// Read never assigns these top-level strings, so they keep the constructor's empty values
    /// until a caller sets them.
    /// </summary>
    public string Model { get; set; }
    public string Build { get; set; }
    public string CoreConf { get; set; }
    public string StateConf { get; set; }
    public string SerialNumber { get; set; }

    /// <summary>
    /// Derived on each access from the prefix of the top-level Model, ignoring letter case, so
    /// "ixa-200" gives Ixa. The prefixes are tested in the order iPA, iXA, iTA, and the first match
    /// wins. Read never assigns Model, so the constructor's empty string throws here until a caller
    /// sets it. The band-pair step in Read reads this property for every band it adds.
    /// </summary>
    public InstrumentType InstrumentType
    {
      get
      {
        if (Model.StartsWith("iPA", StringComparison.InvariantCultureIgnoreCase))
        {
          return InstrumentType.Ipa;
        }
        else if (Model.StartsWith("iXA", StringComparison.InvariantCultureIgnoreCase))
        {
          return InstrumentType.Ixa;
        }
        else if (Model.StartsWith("iTA", StringComparison.InvariantCultureIgnoreCase))
        {
          return InstrumentType.Ita;
        }
        else
        {
          // Any other model, including an empty one, reaches this throw, and callers get a plain
          // Exception rather than a typed one.
          throw new Exception("Unknown instrument type for model '" + Model + "'.");
        }
      }
    }

    /// <summary>
    /// Keyed by each PortConfiguration's Id, which Read takes from the Id attribute. The whole map
    /// is cleared and refilled whenever a file being read has a PortConfigurations element.
    /// </summary>
    public Dictionary<int, PortConfiguration> PortConfigurations { get; set; }
    /// <summary>
    /// Keyed by band name, with the port name appended on iXA models. Each value keeps the plain
    /// band name and the port Id. Read fills this map only while it is empty.
    /// </summary>
    public Dictionary<string, BandPortPair> BandPortPairs { get; set; }

    /// <summary>
    /// Data for one transceiver, loaded from its own XML file that the top-level Read finds from
    /// Model and ConfigVersion. Its Read merges into the existing object, so values from includes
    /// and earlier reads persist unless a later element replaces them.
    /// </summary>
    [Serializable, PreserveAttribute(AllMembers = true)]
    public class TransceiverData
    {
      public string Model { get; set; }
      public string Build { get; set; }
      public string ConfigVersion { get; set; }
      public string CalibrationVersion { get; set; }
      /// <summary>
      /// Stays 0 unless a SpurShift_kHz element is present. The text is parsed with the invariant
      /// culture, so "12.5" gives 12.5. In "12,5" the comma is read as a group separator, which
      /// gives 125.
      /// </summary>
      public double SpurShift_kHz { get; set; }

      public RxData Rx { get; set; }
      public Dictionary<TransmitterID, TxData> Tx { get; set; }
      public SynthData Synth { get; set; }
      public Dictionary<string, RTFData> RTF { get; set; }
      /// <summary>
      /// Inside TransceiverData the name HWFeatures binds to the nested TransceiverData.HWFeatures,
      /// with reference-clock and power-detect fields, not to Configuration.HWFeatures.
      /// </summary>
      public HWFeatures HardwareFeatures { get; set; }

      /// <summary>
      /// Like the top-level Version, initialised from LATEST_VERSION and never updated from the
      /// file.
      /// </summary>
      public int Version { get; set; } = LATEST_VERSION;

      public TransceiverData()
      {
        Model = "";
        Build = "";
        ConfigVersion = "";
        CalibrationVersion = "";
        SpurShift_kHz = 0.0;

        // Rx, Synth, RTF and HardwareFeatures exist before Read so their Read methods can fill
        // them in place. A missing element in the file leaves these defaults.
        Rx = new RxData();
        Tx = new Dictionary<TransmitterID, TxData>();
        // Every transmitter gets an empty entry up front, so later reads and lookups can index
        // Tx[id] without checking.
        foreach (TransmitterID id in Enum.GetValues(typeof(TransmitterID)))
        {
          Tx[id] = new TxData();
        }
        Synth = new SynthData();
        RTF = new Dictionary<string, RTFData>();
        HardwareFeatures = new HWFeatures();
      }

      /// <summary>
      /// Loads one transceiver file and merges it into this object. Include children are read first
      /// and Version is checked next. The required Transceiver element then supplies SpurShift_kHz,
      /// Rx, each transmitter, Synth, the RTF entries and HardwareFeatures. fileName is relative to
      /// the resource provider, and includes are resolved against its folder.
      /// </summary>
      internal void Read(IResourceProvider resourceProvider, string fileName)
      {
        // An empty or null name is rejected before any stream is opened.
        if (string.IsNullOrEmpty(fileName))
        {
          throw new ArgumentNullException("Configuration file name cannot be empty or null");
        }

        XmlDocument doc = new XmlDocument();
        // The stream is disposed as soon as the document is loaded. All later parsing works on the
        // in-memory document, and nested reads open their own streams.
        using (var stream = resourceProvider.GetStream(fileName, FileMode.Open, FileAccess.Read))
        {
          doc.Load(stream);
        }

        XmlElement root = doc.DocumentElement;
        // Only direct Include children of the root are found. Each one is followed recursively, so
        // an include can itself include further files.
        var includes = root.SelectNodes("Include");
        foreach (XmlElement elem in includes)
        {
          if (elem != null && !String.IsNullOrEmpty(elem.InnerText))
          {
            // Includes are read first, so this file's values win. Each include goes through the
            // full read, including its own Version check and Transceiver element.
            Read(resourceProvider, Path.Combine(Path.GetDirectoryName(fileName), elem.InnerText));
          }
        }
          
        // Version is required here too: a missing element throws a null reference, and non-numeric
        // text throws a format error. Older numbers such as 1 pass and are parsed with today's
        // rules.
        var xmlNode = (XmlElement)root.SelectSingleNode("Version");
        var version = Convert.ToInt32(xmlNode.InnerText);
        if (version != LATEST_VERSION)
        {
          if (version > LATEST_VERSION)
          {
            throw new Exception(String.Format("Configuration file is using a newer incompatible format, please update software. (Version found is {0}, Latest version supported is {1}, File is '{2}')", version, LATEST_VERSION, fileName));
          }
        }

        // The Transceiver element is required; without it the next line throws a null reference.
        XmlElement txdata = (XmlElement)root.SelectSingleNode("Transceiver");
        xmlNode = (XmlElement)txdata.SelectSingleNode("SpurShift_kHz");
        if (xmlNode != null)
        {
          SpurShift_kHz = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
        }
        // A missing Rx element makes Rx.Read return at once, keeping the bands and products from
        // any earlier read.
        Rx.Read((XmlElement)txdata.SelectSingleNode("Rx"));
        foreach (TransmitterID id in Enum.GetValues(typeof(TransmitterID)))
        {
          // Each transmitter reads the element named after its enum value, such as Tx1. A missing
          // element leaves that transmitter's data unchanged.
          Tx[id].Read((XmlElement)txdata.SelectSingleNode(id.ToString()));
        }
        // Synth and HardwareFeatures follow the same rule: an absent element changes nothing.
        Synth.Read((XmlElement)txdata.SelectSingleNode("Synth"));
        foreach (var rtfElem in txdata.SelectNodes("RTF"))
        {
          // RTF entries are keyed by the Model attribute. A repeated model replaces the earlier
          // entry, and a missing attribute uses the empty key.
          RTF[((XmlElement)rtfElem).GetAttribute("Model")] = new RTFData().Read((XmlElement)rtfElem, resourceProvider, fileName);
        }
        HardwareFeatures.Read((XmlElement)txdata.SelectSingleNode("HardwareFeatures"));
      }

      /// <summary>
      /// Settings for one transmitter: its bands, keyed by the Band element's Name attribute, and
      /// power limits that apply across those bands.
      /// </summary>
      [Serializable, PreserveAttribute(AllMembers = true)]
      public class TxData
      {
        public TxData()
        {
          Bands = new XmlSerializableDictionary<string, TxBandData>();
          PowerRange_dBm = Range.Empty;
          // PowerStep_dB and PowerAccuracy_dB start at 1 and RLThreshold_dB at -5, while
          // ParkFrequency_kHz is left at 0. Each keeps its value when the file has no matching
          // element.
          PowerStep_dB = 1;
          PowerAccuracy_dB = 1;
          RLThreshold_dB = -5;
        }
        public XmlSerializableDictionary<string, TxBandData> Bands { get; set; }

        public Range PowerRange_dBm { get; set; }
        public double PowerStep_dB { get; set; }
        public double PowerAccuracy_dB { get; set; }
        public double RLThreshold_dB { get; set; }
        public double ParkFrequency_kHz { get; set; }

        /// <summary>
        /// Merges one transmitter element, such as Tx1, into this object. Bands from earlier reads
        /// stay unless a Band with the same name replaces them, and each scalar changes only when
        /// its element is present.
        /// </summary>
        internal void Read(XmlElement root)
        {
          if (root == null)
          {
            return;
          }

          // BAND_TAG and BAND_NAME_ATT are the outer class's constants, so bands are Band children
          // identified by their Name attribute.
          foreach (XmlElement elem in root.SelectNodes(BAND_TAG))
          {
            XmlElement bandElem = elem;
            var name = bandElem.GetAttribute(BAND_NAME_ATT);
            // A repeated band name replaces the earlier band rather than throwing.
            Bands[name] = new TxBandData().Read(bandElem);
          }

          XmlElement xmlNode = (XmlElement)root.SelectSingleNode("PowerRange_dBm");
          if (xmlNode != null)
          {
            // A present PowerRange_dBm element replaces the whole range, so its bounds are not
            // merged with the earlier value.
            PowerRange_dBm = xmlNode.Deserialise<Range>();
          }
          xmlNode = (XmlElement)root.SelectSingleNode("PowerStep_dB");
          if (xmlNode != null)
          {
            PowerStep_dB = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
          }
          xmlNode = (XmlElement)root.SelectSingleNode("PowerAccuracy_dB");
          if (xmlNode != null)
          {
            PowerAccuracy_dB = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
          }
          xmlNode = (XmlElement)root.SelectSingleNode("RLThreshold_dB");
          if (xmlNode != null)
          {
            RLThreshold_dB = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
          }
          xmlNode = (XmlElement)root.SelectSingleNode("ParkFrequency_kHz");
          if (xmlNode != null)
          {
            ParkFrequency_kHz = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
          }
        }
      }

      /// <summary>
      /// One row of a band's power table: the synth output level, whether the attenuator is in the
      /// path, and the power range these settings give. Unset elements keep Neg1, false and an
      /// empty range.
      /// </summary>
      [Serializable, PreserveAttribute(AllMembers = true)]
      public class TxPowerSetting
      {
        public TxPowerSetting()
        {
          SynthPowerLevel = TxPowerLevelValues.Neg1;
          AttenuatorSwitchedIn = false;
          PowerRange_dBm = Range.Empty;
        }

        public TxPowerLevelValues SynthPowerLevel { get; set; }
        public bool AttenuatorSwitchedIn { get; set; }
        public Range PowerRange_dBm { get; set; }
      }

      /// <summary>
      /// One frequency band of a transmitter, with its frequency limits, its step and a table of
      /// settings for each TxPowerLevel.
      /// </summary>
      [Serializable, PreserveAttribute(AllMembers = true)]
      public class TxBandData
      {
        public TxBandData()
        {
          FrequencyBand_kHz = Range.Empty;
          FrequencyStep_kHz = 1;
          PowerLevelValue = new XmlSerializableDictionary<TxPowerLevel, TxPowerSetting>();
        }
        public Range FrequencyBand_kHz { get; set; }
        public double FrequencyStep_kHz { get; set; }
        public XmlSerializableDictionary<TxPowerLevel, TxPowerSetting> PowerLevelValue { get; set; }

        /// <summary>
        /// Unlike the other Read methods, this one has no null check. The caller in TxData.Read
        /// passes elements taken from SelectNodes, which are never null. It returns this so that a
        /// band can be built and stored in one expression.
        /// </summary>
        internal TxBandData Read(XmlElement root)
        {
          XmlElement xmlNode = (XmlElement)root.SelectSingleNode("FrequencyBand_kHz");
          if (xmlNode != null)
          {
            FrequencyBand_kHz = xmlNode.Deserialise<Range>();
          }
          xmlNode = (XmlElement)root.SelectSingleNode("FrequencyStep_kHz");
          if (xmlNode != null)
          {
            // FrequencyStep_kHz keeps its default of 1 when the element is absent.
            FrequencyStep_kHz = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
          }

          // The power table is rebuilt on every read, so levels from an earlier read of this band
          // never carry over.
          PowerLevelValue = new XmlSerializableDictionary<TxPowerLevel, TxPowerSetting>();
          // Each PowerLevelValue child adds one level, and children with other names are ignored.
          foreach (XmlElement elem in root.SelectNodes("PowerLevelValue"))
          {
            var powerElem = elem;
            if (powerElem != null)
            {
              var txPowerSetting = new TxPowerSetting();
              // The power level is taken from the Name attribute and must parse as a TxPowerLevel.
              // The level names the caller can rely on come from that enum.
              TxPowerLevel level = (TxPowerLevel)Enum.Parse(typeof(TxPowerLevel), powerElem.GetAttribute(BAND_NAME_ATT));
              xmlNode = (XmlElement)powerElem.SelectSingleNode("AttenuatorSwitchedIn");
              if (xmlNode != null)
              {
                // Convert.ToBoolean accepts only True or False, in any letter case, so text such
                // as 1 or yes throws a format error. The same holds for every boolean element in
                // this file.
                txPowerSetting.AttenuatorSwitchedIn = Convert.ToBoolean(xmlNode.InnerText);
              }
              xmlNode = (XmlElement)powerElem.SelectSingleNode("PowerRange_dBm");
              if (xmlNode != null)
              {
                txPowerSetting.PowerRange_dBm = xmlNode.Deserialise<Range>();
              }
              xmlNode = (XmlElement)powerElem.SelectSingleNode("SynthPowerLevel");
              if (xmlNode != null)
              {
                // Enum.Parse here is case-sensitive. It also accepts a plain number, even one that
                // matches no defined member.
                txPowerSetting.SynthPowerLevel = (TxPowerLevelValues)Enum.Parse(typeof(TxPowerLevelValues), xmlNode.InnerText);
              }
              // Add throws if two PowerLevelValue elements name the same level in one band.
              PowerLevelValue.Add(level, txPowerSetting);
            }
          }
          // Returning this lets TxData store the band directly under its name in Bands.
          return this;
        }
      }

      /// <summary>
      /// Receive-side data for a transceiver: a product list, the receive bands keyed by Name, and
      /// the monitor port settings. These band names are also what the top-level Read gives a port
      /// whose configuration lists no bands.
      /// </summary>
      [Serializable, PreserveAttribute(AllMembers = true)]
      public class RxData
      {
        public RxData()
        {
          Products = new List<int>();
          Bands = new XmlSerializableDictionary<string, RxBandData>();
          MonitorPort = new MonitorPortData();
        }
        public List<int> Products { get; set; }
        public XmlSerializableDictionary<string, RxBandData> Bands { get; set; }
        public MonitorPortData MonitorPort { get; set; }

        /// <summary>
        /// Merges an Rx element. An absent Products element keeps the earlier list. Bands from
        /// earlier reads stay unless a band of the same name is read again.
        /// </summary>
        internal void Read(XmlElement root)
        {
          if (root == null)
          {
            return;
          }

          XmlElement xmlNode = (XmlElement)root.SelectSingleNode("Products");
          if (xmlNode != null)
          {
            // A Products element replaces the whole list; without one, the earlier list stays.
            Products = new List<int>();
            // Child names are not checked, only their text matters, so
            // <Products><P>3</P><P>5</P></Products> gives [3, 5]. Each child must be an element
            // with integer text.
            foreach (XmlElement elem in xmlNode.ChildNodes)
            {
              Products.Add(Convert.ToInt32(elem.InnerText));
            }
          }

          // Every child is cast to XmlElement, so a comment or text node directly under Rx throws
          // an invalid cast.
          foreach (var xmlElem in root.ChildNodes)
          {
            var elem = (XmlElement)xmlElem;
            // Name is the element's qualified name, so only an unprefixed Band child counts as a
            // band.
            if (elem.Name == BAND_TAG)
            {
              var name = elem.GetAttribute(BAND_NAME_ATT);
              // A repeated band name is replaced with fresh defaults, not merged with the earlier
              // band.
              Bands[name] = new RxBandData();
              Bands[name].Read(elem);
            }
          }

          // MonitorPort is read into the existing object, so fields missing from this element keep
          // their earlier values rather than resetting.
          xmlNode = (XmlElement)root.SelectSingleNode("MonitorPort");
          if (xmlNode != null)
          {
            MonitorPort.Read(xmlNode);
          }
        }
      }

      /// <summary>
      /// Settings for one receive band. The defaults are no switch position, an empty frequency
      /// range, a step of 1, High for both product sides and the monitor port mode Off. Each is
      /// replaced only when its element is present.
      /// </summary>
      [Serializable, PreserveAttribute(AllMembers = true)]
      public class RxBandData
      {
        public RxBandData()
        {
          SwitchPosition = BandSwitchPostion.None;
          FrequencyBand_kHz = Range.Empty;
          FrequencyStep_kHz = 1;
          IMSide = ProductSide.High;
          IFSide = ProductSide.High;
          MonitorPortMode = MonitorPortMode.Off;
        }

        public BandSwitchPostion SwitchPosition { get; set; }
        /// <summary>
        /// This attribute makes Newtonsoft.Json use RangeJsonConverter for this property; none of
        /// the other Range properties here carry a converter attribute.
        /// </summary>
        [JsonConverter(typeof(RangeJsonConverter))]
        public Range FrequencyBand_kHz { get; set; }
        public double FrequencyStep_kHz { get; set; }
        public ProductSide IMSide { get; set; }
        public ProductSide IFSide { get; set; }
        public MonitorPortMode MonitorPortMode { get; set; }

        /// <summary>
        /// Reads a Band element under Rx. RxData.Read calls it on a freshly built object, so any
        /// element absent here leaves the constructor defaults.
        /// </summary>
        internal void Read(XmlElement root)
        {
          if (root == null)
          {
            return;
          }

          XmlElement xmlNode = (XmlElement)root.SelectSingleNode("FrequencyBand_kHz");
          if (xmlNode != null)
          {
            FrequencyBand_kHz = xmlNode.Deserialise<Range>();
          }
          xmlNode = (XmlElement)root.SelectSingleNode("FrequencyStep_kHz");
          if (xmlNode != null)
          {
            FrequencyStep_kHz = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
          }
          xmlNode = (XmlElement)root.SelectSingleNode("IMSide");
          if (xmlNode != null)
          {
            // Side names must match ProductSide member names exactly, including letter case.
            IMSide = (ProductSide)Enum.Parse(typeof(ProductSide), xmlNode.InnerText);
          }
          xmlNode = (XmlElement)root.SelectSingleNode("IFSide");
          if (xmlNode != null)
          {
            IFSide = (ProductSide)Enum.Parse(typeof(ProductSide), xmlNode.InnerText);
          }
          xmlNode = (XmlElement)root.SelectSingleNode("SwitchPosition");
          if (xmlNode != null)
          {
            SwitchPosition = (BandSwitchPostion)Enum.Parse(typeof(BandSwitchPostion), xmlNode.InnerText);
          }
          xmlNode = (XmlElement)root.SelectSingleNode("MonitorPortMode");
          if (xmlNode != null)
          {
            MonitorPortMode = (MonitorPortMode)Enum.Parse(typeof(MonitorPortMode), xmlNode.InnerText);
          }

        }
      }

      /// <summary>
      /// Input and output frequency limits of the receive monitor port, with its step and IF side.
      /// Both ranges start empty and the step starts at 1.
      /// </summary>
      [Serializable, PreserveAttribute(AllMembers = true)]
      public class MonitorPortData
      {
        public MonitorPortData()
        {
          InputFrequencyBand_kHz = Range.Empty;
          OutputFrequencyBand_kHz = Range.Empty;
          FrequencyStep_kHz = 1;
          IFSide = ProductSide.High;
        }

        public Range InputFrequencyBand_kHz { get; set; }
        public Range OutputFrequencyBand_kHz { get; set; }
        public double FrequencyStep_kHz { get; set; }
        public ProductSide IFSide { get; set; }

        /// <summary>
        /// Merges a MonitorPort element. Each field changes only when its element exists, so
        /// repeated reads layer their values.
        /// </summary>
        internal void Read(XmlElement root)
        {
          if (root == null)
          {
            return;
          }

          XmlElement xmlNode = (XmlElement)root.SelectSingleNode("InputFrequencyBand_kHz");
          if (xmlNode != null)
          {
            InputFrequencyBand_kHz = xmlNode.Deserialise<Range>();
          }
          xmlNode = (XmlElement)root.SelectSingleNode("OutputFrequencyBand_kHz");
          if (xmlNode != null)
          {
            OutputFrequencyBand_kHz = xmlNode.Deserialise<Range>();
          }
          xmlNode = (XmlElement)root.SelectSingleNode("FrequencyStep_kHz");
          if (xmlNode != null)
          {
            FrequencyStep_kHz = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
          }
          xmlNode = (XmlElement)root.SelectSingleNode("IFSide");
          if (xmlNode != null)
          {
            IFSide = (ProductSide)Enum.Parse(typeof(ProductSide), xmlNode.InnerText);
          }
        }
      }

      /// <summary>
      /// Limits for one RTF model, stored in TransceiverData.RTF under the element's Model
      /// attribute. An entry may take its values from a separate file through a single Include and
      /// then override them with its own elements.
      /// </summary>
      [PreserveAttribute(AllMembers = true)]
      public class RTFData
      {
        /// <summary>
        /// These two maps are public fields rather than properties, and both start empty. Each is
        /// keyed by an integer. A present element replaces the whole map, so entries from an
        /// included file are dropped rather than merged.
        /// </summary>
        public XmlSerializableDictionary<int, Range> PIMReferenceRange_dBm = new XmlSerializableDictionary<int, Range>();
        public XmlSerializableDictionary<int, Range> PIMPrimaryRange_dBm = new XmlSerializableDictionary<int, Range>();

        public RTFData()
        {
          MaxTemperature_degC = 70;
          // The defaults are 70 for the maximum temperature, 20 to 42 for the power offset, 24 for
          // the calibration duration, 1000 for averaging and -50 to 0 for the return-loss
          // threshold range.
          PowerOffsetRange_dB = new Range(20, 42);
          DTPCalDuration_hrs = 24;
          DTPAveraging = 1000;
          Products = new List<int>();
          RLThresholdRange_dB = new Range(-50, 0);
          RLRange_kHz = new Range();
        }
        public double MaxTemperature_degC { get; set; }
        public Range PowerOffsetRange_dB { get; set; }
        public double DTPCalDuration_hrs { get; set; }
        public ushort DTPAveraging { get; set; }
        public List<int> Products { get; set; }
        public Range RLThresholdRange_dB { get; set; }
        public Range RLRange_kHz { get; set; }

        /// <summary>
        /// Opens an included RTF file by path and passes its root element to the element overload.
        /// The new file name goes with it, so that file's own Include is resolved relative to it.
        /// </summary>
        internal void Read(IResourceProvider resourceProvider, string fileName)
        {
          if (string.IsNullOrEmpty(fileName))
          {
            throw new ArgumentNullException("Configuration file name cannot be empty or null");
          }

          XmlDocument doc = new XmlDocument();
          using (var stream = resourceProvider.GetStream(fileName, FileMode.Open, FileAccess.Read))
          {
            doc.Load(stream);
          }

          XmlElement root = doc.DocumentElement;
          Read(root, resourceProvider, fileName);
        }

        /// <summary>
        /// Fills this object from an RTF element and returns it, so TransceiverData can store the
        /// entry in one step. fileName is the file the element came from and is used only to place
        /// the Include path.
        /// </summary>
        internal RTFData Read(XmlElement root, IResourceProvider resourceProvider, string fileName)
        {
          // Only the first Include is followed. It is read before the values here, so this
          // element's own values override it.
          XmlElement xmlNode = (XmlElement)root.SelectSingleNode("Include");
          if (xmlNode != null && !String.IsNullOrEmpty(xmlNode.InnerText))
          {
            // Path.Combine uses the file that holds the RTF element, so the included RTF file is
            // found relative to that transceiver file.
            Read(resourceProvider, Path.Combine(Path.GetDirectoryName(fileName), xmlNode.InnerText));
          }
          xmlNode = (XmlElement)root.SelectSingleNode("MaxTemperature_degC");
          if (xmlNode != null)
          {
            MaxTemperature_degC = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
          }
          xmlNode = (XmlElement)root.SelectSingleNode("PowerOffsetRange_dB");
          if (xmlNode != null)
          {
            PowerOffsetRange_dB = xmlNode.Deserialise<Range>();
          }
          xmlNode = (XmlElement)root.SelectSingleNode("PIMReferenceRange_dBm");
          if (xmlNode != null)
          {
            PIMReferenceRange_dBm = xmlNode.Deserialise<XmlSerializableDictionary<int, Range>>();
          }
          xmlNode = (XmlElement)root.SelectSingleNode("PIMPrimaryRange_dBm");
          if (xmlNode != null)
          {
            PIMPrimaryRange_dBm = xmlNode.Deserialise<XmlSerializableDictionary<int, Range>>();
          }
          xmlNode = (XmlElement)root.SelectSingleNode("DTPCalDuration_hrs");
          if (xmlNode != null)
          {
            DTPCalDuration_hrs = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
          }
          xmlNode = (XmlElement)root.SelectSingleNode("DTPAveraging");
          if (xmlNode != null)
          {
            // DTPAveraging must fit in 0 to 65535, or Convert throws an overflow.
            DTPAveraging = Convert.ToUInt16(xmlNode.InnerText);
          }
          xmlNode = (XmlElement)root.SelectSingleNode("Products");
          if (xmlNode != null)
          {
            // A Products element replaces the list. It is built the same way as RxData.Products,
            // from each child element's integer text in order.
            Products = new List<int>();
            foreach (XmlElement elem in xmlNode.ChildNodes)
            {
              Products.Add(Convert.ToInt32(elem.InnerText));
            }
          }
          xmlNode = (XmlElement)root.SelectSingleNode("RLThresholdRange_dB");
          if (xmlNode != null)
          {
            RLThresholdRange_dB = xmlNode.Deserialise<Range>();
          }
          xmlNode = (XmlElement)root.SelectSingleNode("RLRange_kHz");
          if (xmlNode != null)
          {
            RLRange_kHz = xmlNode.Deserialise<Range>();
          }

          return this;
        }
      }

      /// <summary>
      /// Synthesiser settings. Only the lock timeout is read; it defaults to 400 and is replaced
      /// when a LockTimeout_ms element exists.
      /// </summary>
      [Serializable, PreserveAttribute(AllMembers = true)]
      public class SynthData
      {
        public SynthData()
        {
          LockTimeout_ms = 400;
        }

        public int LockTimeout_ms { get; set; }

        internal void Read(XmlElement root)
        {
          if (root == null)
          {
            return;
          }

          XmlElement xmlNode = (XmlElement)root.SelectSingleNode("LockTimeout_ms");
          if (xmlNode != null)
          {
            LockTimeout_ms = Convert.ToInt32(xmlNode.InnerText);
          }
        }
      }

      /// <summary>
      /// Transceiver-level hardware flags, read from the HardwareFeatures child of the Transceiver
      /// element. Both reference inputs default to 10000 and power-detect isolation to false.
      /// </summary>
      [Serializable, PreserveAttribute(AllMembers = true)]
      public class HWFeatures
      {
        public HWFeatures()
        {
          TxPwrDetIsolation = false;
          RxReferenceIn_kHz = 10000;
          TxReferenceIn_kHz = 10000;
        }

        public bool TxPwrDetIsolation { get; set; }
        public uint RxReferenceIn_kHz { get; set; }
        public uint TxReferenceIn_kHz { get; set; }

        internal void Read(XmlElement root)
        {
          if (root == null)
          {
            return;
          }

          XmlElement xmlNode;
          xmlNode = (XmlElement)root.SelectSingleNode("TxPwrDetIsolation");
          if (xmlNode != null)
          {
            TxPwrDetIsolation = Convert.ToBoolean(xmlNode.InnerText);
          }
          xmlNode = (XmlElement)root.SelectSingleNode("RxReferenceIn_kHz");
          if (xmlNode != null)
          {
            // Convert.ToUInt32 rejects negative text with an overflow error and accepts values up
            // to 4294967295.
            RxReferenceIn_kHz = Convert.ToUInt32(xmlNode.InnerText);
          }
          xmlNode = (XmlElement)root.SelectSingleNode("TxReferenceIn_kHz");
          if (xmlNode != null)
          {
            TxReferenceIn_kHz = Convert.ToUInt32(xmlNode.InnerText);
          }
        }
      }
    }

    /// <summary>
    /// One entry per TransceiverId. It is added the first time a Transceiver element with that Id
    /// is read and reused after that.
    /// </summary>
    public Dictionary<TransceiverId, TransceiverData> Transceivers { get; set; }


    /// <summary>
    /// Battery thresholds and timings. Only FlatFullRange_V gets a default, an empty range; every
    /// other value is 0 until a Battery element supplies it.
    /// </summary>
    [Serializable, PreserveAttribute(AllMembers = true)]
    public class BattData
    {
      public BattData()
      {
        FlatFullRange_V = Range.Empty;
      }

      public Range FlatFullRange_V { get; set; }
      public double Warning_percent { get; set; }
      public double RFDisabled_percent { get; set; }
      public double RFDisabledLongTest_percent { get; set; }
      public double Shutdown_percent { get; set; }
      public double MaxChargeTemp_C { get; set; }
      public double ChargeEnableThreshold_V { get; set; }
      public double ChargeReEnableThreshold_V { get; set; }
      public double ChargeCurrentLimit_mA { get; set; }
      public double ChargerDetected_mA { get; set; }
      public double ChargerOvervoltage_V { get; set; }
      public UInt32 ChargeDisabledWait_seconds { get; set; }
      public UInt32 ChargeTimeout_minutes { get; set; }
      public UInt32 ChargeTimeoutWait_minutes { get; set; }

      /// <summary>
      /// Merges a Battery element. Each field is replaced only when its element exists, so a later
      /// file can change one threshold and keep the rest.
      /// </summary>
      internal void Read(XmlElement root)
      {
        if (root == null)
        {
          return;
        }

        XmlElement xmlNode = (XmlElement)root.SelectSingleNode("FlatFullRange_V");
        if (xmlNode != null)
        {
          FlatFullRange_V = xmlNode.Deserialise<Range>();
        }
        xmlNode = (XmlElement)root.SelectSingleNode("Warning_percent");
        if (xmlNode != null)
        {
          Warning_percent = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
        }
        xmlNode = (XmlElement)root.SelectSingleNode("RFDisabled_percent");
        if (xmlNode != null)
        {
          RFDisabled_percent = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
        }
        xmlNode = (XmlElement)root.SelectSingleNode("RFDisabledLongTest_percent");
        if (xmlNode != null)
        {
          RFDisabledLongTest_percent = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
        }
        xmlNode = (XmlElement)root.SelectSingleNode("Shutdown_percent");
        if (xmlNode != null)
        {
          Shutdown_percent = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
        }
        xmlNode = (XmlElement)root.SelectSingleNode("MaxChargeTemp_C");
        if (xmlNode != null)
        {
          MaxChargeTemp_C = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
        }
        xmlNode = (XmlElement)root.SelectSingleNode("ChargeEnableThreshold_V");
        if (xmlNode != null)
        {
          ChargeEnableThreshold_V = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
        }
        xmlNode = (XmlElement)root.SelectSingleNode("ChargeReEnableThreshold_V");
        if (xmlNode != null)
        {
          ChargeReEnableThreshold_V = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
        }
        xmlNode = (XmlElement)root.SelectSingleNode("ChargeCurrentLimit_mA");
        if (xmlNode != null)
        {
          ChargeCurrentLimit_mA = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
        }
        xmlNode = (XmlElement)root.SelectSingleNode("ChargerDetected_mA");
        if (xmlNode != null)
        {
          ChargerDetected_mA = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
        }
        xmlNode = (XmlElement)root.SelectSingleNode("ChargerOvervoltage_V");
        if (xmlNode != null)
        {
          ChargerOvervoltage_V = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
        }
        xmlNode = (XmlElement)root.SelectSingleNode("ChargeDisabledWait_seconds");
        if (xmlNode != null)
        {
          // The three timing values are unsigned, so negative text throws an overflow error
          // instead of reading as a negative count.
          ChargeDisabledWait_seconds = Convert.ToUInt32(xmlNode.InnerText, CultureInfo.InvariantCulture);
        }
        xmlNode = (XmlElement)root.SelectSingleNode("ChargeTimeout_minutes");
        if (xmlNode != null)
        {
          ChargeTimeout_minutes = Convert.ToUInt32(xmlNode.InnerText, CultureInfo.InvariantCulture);
        }
        xmlNode = (XmlElement)root.SelectSingleNode("ChargeTimeoutWait_minutes");
        if (xmlNode != null)
        {
          ChargeTimeoutWait_minutes = Convert.ToUInt32(xmlNode.InnerText, CultureInfo.InvariantCulture);
        }
      }
    }

    /// <summary>
    /// Acceptable voltage band for one supply rail. The parameterless constructor leaves both
    /// bounds at 0; AlarmData uses the other constructor to derive defaults from each rail's ideal
    /// value.
    /// </summary>
    [PreserveAttribute(AllMembers = true)]
    public class VoltageRailData
    {
      public VoltageRailData()
      {
      }

      public VoltageRailData(double idealValue)
      {
        // The acceptable band is plus or minus 5 percent of the ideal. For example, 3.3 V gives
        // 3.135 V to 3.465 V. Values read from XML override either bound.
        AcceptableLowValue_V = (0.95 * idealValue);
        AcceptableHighValue_V = (1.05 * idealValue);
      }

      public double AcceptableLowValue_V { get; set; }
      public double AcceptableHighValue_V { get; set; }

      /// <summary>
      /// Either bound can be set on its own, and the other keeps its derived or earlier value.
      /// </summary>
      internal void Read(XmlElement root)
      {
        if (root == null)
        {
          return;
        }

        XmlElement xmlNode = (XmlElement)root.SelectSingleNode("AcceptableLowValue_V");
        if (xmlNode != null)
        {
          AcceptableLowValue_V = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
        }
        xmlNode = (XmlElement)root.SelectSingleNode("AcceptableHighValue_V");
        if (xmlNode != null)
        {
          AcceptableHighValue_V = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
        }
      }
    }

    /// <summary>
    /// Alarm limits: four supply rails, each built with a plus or minus 5 percent band around its
    /// ideal voltage, and two temperature limits that default to 60.
    /// </summary>
    [Serializable, PreserveAttribute(AllMembers = true)]
    public class AlarmData
    {
      public AlarmData()
      {
        // For example, the 1.8 V rail starts at about 1.71 to 1.89 and the 9 V rail at about 8.55
        // to 9.45.
        VoltageRail1V8 = new VoltageRailData(1.8);
        VoltageRail3V3 = new VoltageRailData(3.3);
        VoltageRail5V0 = new VoltageRailData(5);
        VoltageRail9V0 = new VoltageRailData(9);

        TempAlarmHPA_C = 60;
        TempAlarmIsolator_C = 60;
      }

      public VoltageRailData VoltageRail1V8 { get; set; }
      public VoltageRailData VoltageRail3V3 { get; set; }
      public VoltageRailData VoltageRail5V0 { get; set; }
      public VoltageRailData VoltageRail9V0 { get; set; }

      public double TempAlarmHPA_C { get; set; }
      public double TempAlarmIsolator_C { get; set; }

      /// <summary>
      /// Merges an Alarms element. Each rail reads its own child element, and a missing rail
      /// element returns early inside VoltageRailData.Read.
      /// </summary>
      internal void Read(XmlElement root)
      {
        if (root == null)
        {
          return;
        }

        XmlElement xmlNode;

        // A rail with no matching element keeps its plus or minus 5 percent default.
        VoltageRail1V8.Read((XmlElement)root.SelectSingleNode("VoltageRail1V8"));
        VoltageRail3V3.Read((XmlElement)root.SelectSingleNode("VoltageRail3V3"));
        VoltageRail5V0.Read((XmlElement)root.SelectSingleNode("VoltageRail5V0"));
        VoltageRail9V0.Read((XmlElement)root.SelectSingleNode("VoltageRail9V0"));
        xmlNode = (XmlElement)root.SelectSingleNode("TempAlarmHPA_C");
        if (xmlNode != null)
        {
          TempAlarmHPA_C = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
        }
        xmlNode = (XmlElement)root.SelectSingleNode("TempAlarmIsolator_C");
        if (xmlNode != null)
        {
          TempAlarmIsolator_C = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);
        }
      }
    }

    /// <summary>
    /// Software feature flags. Reporting starts true and is the only value read.
    /// </summary>
    [Serializable, PreserveAttribute(AllMembers = true)]
    public class SWFeatures
    {
      public SWFeatures()
      {
        Reporting = true;
      }

      public bool Reporting { get; set; }

      internal void Read(XmlElement root)
      {
        if (root == null)
        {
          return;
        }

        XmlElement xmlNode;
        xmlNode = (XmlElement)root.SelectSingleNode("Reporting");
        if (xmlNode != null)
        {
          Reporting = Convert.ToBoolean(xmlNode.InnerText);
        }
      }
    }

    /// <summary>
    /// Instrument-level hardware flags, read from the top-level HardwareFeatures element. It shares
    /// its name with TransceiverData.HWFeatures but is a separate type with different members.
    /// </summary>
    [Serializable, PreserveAttribute(AllMembers = true)]
    public class HWFeatures
    {
      public HWFeatures()
      {
        // OptimisedMUX and ChargerVDetect default to false, and WiFiInstalled and RlCheckEnabled
        // to true. A file must include an element to change any of them.
        OptimisedMUX = false;
        ChargerVDetect = false;
        WiFiInstalled = true;
        RlCheckEnabled = true;
      }

      public bool OptimisedMUX { get; set; }
      public bool ChargerVDetect { get; set; }
      public bool WiFiInstalled { get; set; }
      public bool RlCheckEnabled { get; set; }

      internal void Read(XmlElement root)
      {
        if (root == null)
        {
          return;
        }

        XmlElement xmlNode;
        xmlNode = (XmlElement)root.SelectSingleNode("OptimisedMUX");
        if (xmlNode != null)
        {
          OptimisedMUX = Convert.ToBoolean(xmlNode.InnerText);
        }
        xmlNode = (XmlElement)root.SelectSingleNode("ChargerVDetect");
        if (xmlNode != null)
        {
          ChargerVDetect = Convert.ToBoolean(xmlNode.InnerText);
        }
        xmlNode = (XmlElement)root.SelectSingleNode("WiFiInstalled");
        if(xmlNode != null)
        {
          WiFiInstalled = Convert.ToBoolean(xmlNode.InnerText);
        }
        xmlNode = (XmlElement)root.SelectSingleNode("RlCheckEnabled");
        if (xmlNode != null)
        {
          RlCheckEnabled = Convert.ToBoolean(xmlNode.InnerText);
        }
      }
    }


    /// <summary>
    /// Shared element and attribute names. Band elements with a Name attribute are read for
    /// transmitter bands, receive bands and ports. Name is also the attribute that holds a port's
    /// name and a power level.
    /// </summary>
    public const string BAND_TAG = "Band";
    public const string BAND_NAME_ATT = "Name";
    /// <summary>
    /// Maps one port configuration to a transceiver, its receive port, its two transmit ports, a
    /// transmit path loss and the bands it serves. Read requires every field except the Band list.
    /// </summary>
    public class PortConfiguration
    {
      public int Id { get; set; }
      public string Name { get; set; }
      public TransceiverId Transceiver { get; set; }
      public FrontPort Rx { get; set; }
      public Dictionary<TransmitterID, FrontPort> Tx { get; set; }
      public double TxPathLoss_dB { get; set; }
      /// <summary>
      /// Starts empty, never null. An empty list after reading means the port had no Band elements,
      /// which the top-level Read treats as all receive bands of the transceiver.
      /// </summary>
      public List<string> BandNames { get; set; } = new List<string>();

      /// <summary>
      /// Used before Read. Id is 0 and Name and Tx stay null until Read fills them.
      /// </summary>
      public PortConfiguration() { }
      /// <summary>
      /// Builds a port in code without XML. Id and Name keep their defaults, and BandNames starts
      /// empty.
      /// </summary>
      public PortConfiguration(TransceiverId transceiver, FrontPort rx, FrontPort tx1, FrontPort tx2, double txPathLoss_dB = 0)
      {
        Transceiver = transceiver;
        Rx = rx;
        // Both transmitters always get an entry, so Tx lookups by TransmitterID need no existence
        // check.
        Tx = new Dictionary<TransmitterID, FrontPort> { { TransmitterID.Tx1, tx1 }, { TransmitterID.Tx2, tx2 } };
        TxPathLoss_dB = txPathLoss_dB;
      }

      /// <summary>
      /// Reads one PortConfiguration element. Unlike the section readers, it replaces each scalar
      /// field and Tx rather than merging them. Any missing required part stops the whole read with
      /// an exception naming that part.
      /// </summary>
      internal void Read(XmlElement root)
      {
        if (root == null)
        {
          return;
        }
        string id = root.GetAttribute("Id");
        // Id, Name, Transceiver, Rx, Tx1, Tx2 and TxPathLoss_dB are all required; each missing one
        // throws with the name of the missing part.
        if (string.IsNullOrWhiteSpace(id)) throw new Exception("PortConfiguration missing Id attribute.");
        // Id must be integer text in the invariant culture, so "3" gives 3; non-numeric text
        // throws a format error.
        Id = Convert.ToInt32(id, CultureInfo.InvariantCulture);
        // The variable id is reused here to hold the Name attribute.
        id = root.GetAttribute(BAND_NAME_ATT);
        if (string.IsNullOrWhiteSpace(id)) throw new Exception("PortConfiguration missing Name attribute.");
        Name = id;
        XmlElement xmlNode = (XmlElement)root.SelectSingleNode("Transceiver");
        if (xmlNode == null || string.IsNullOrWhiteSpace(xmlNode.InnerText)) throw new Exception("PortConfiguration missing Transceiver element.");
        Transceiver = (TransceiverId)Enum.Parse(typeof(TransceiverId), xmlNode.InnerText);
        xmlNode = (XmlElement)root.SelectSingleNode("Rx");
        if (xmlNode == null || string.IsNullOrWhiteSpace(xmlNode.InnerText)) throw new Exception("PortConfiguration missing Rx element.");
        Rx = (FrontPort)Enum.Parse(typeof(FrontPort), xmlNode.InnerText);
        // Tx is rebuilt on each read, so earlier transmit ports never carry over.
        Tx = new Dictionary<TransmitterID, FrontPort>();

        xmlNode = (XmlElement)root.SelectSingleNode("Tx1");
        if (xmlNode == null || string.IsNullOrWhiteSpace(xmlNode.InnerText)) throw new Exception("PortConfiguration missing Tx1 element.");
        Tx[TransmitterID.Tx1] = (FrontPort)Enum.Parse(typeof(FrontPort), xmlNode.InnerText);
        xmlNode = (XmlElement)root.SelectSingleNode("Tx2");
        if (xmlNode == null || string.IsNullOrWhiteSpace(xmlNode.InnerText)) throw new Exception("PortConfiguration missing Tx2 element.");
        Tx[TransmitterID.Tx2] = (FrontPort)Enum.Parse(typeof(FrontPort), xmlNode.InnerText);
        xmlNode = (XmlElement)root.SelectSingleNode("TxPathLoss_dB");
        if (xmlNode == null || string.IsNullOrWhiteSpace(xmlNode.InnerText)) throw new Exception("PortConfiguration missing TxPathLoss_dB element.");
        TxPathLoss_dB = Convert.ToDouble(xmlNode.InnerText, CultureInfo.InvariantCulture);

        XmlNodeList bandNodes = root.SelectNodes(BAND_TAG);
        // Band children with empty text are skipped. The rest are kept in document order,
        // duplicates included.
        foreach (XmlElement elem in bandNodes)
        {
          if (elem != null && !String.IsNullOrEmpty(elem.InnerText))
          {
            // BandNames is appended to and not cleared, so reading the same object twice would
            // duplicate names. Each port gets a fresh object, which avoids this.
            BandNames.Add(elem.InnerText);
          }
        }
      }
    }
    /// <summary>
    /// Links one band name to the Id of the port configuration that serves it, with both values
    /// fixed at construction. BandName is the plain name even on iXA models, where the dictionary
    /// key also carries the port name.
    /// </summary>
    public class BandPortPair
    {
      public BandPortPair(string bandName, int portConfigurationId)
      {
        BandName = bandName;
        PortConfigurationId = portConfigurationId;
      }

      public string BandName { get; private set; }
      public int PortConfigurationId { get; private set; }
    }

    /// <summary>
    /// These section objects are created in the constructor, and each top-level Read merges its
    /// matching element into them.
    /// </summary>
    public BattData Battery { get; set; }
    public AlarmData Alarms { get; set; }
    public HWFeatures HardwareFeatures { get; set; }
    public SWFeatures SoftwareFeatures { get; set; }

    /// <summary>
    /// Entry point for a file system path. It builds a file provider rooted at the path's root and
    /// reads the rest of the path through the provider overload.
    /// </summary>
    public void Read(string fileName)
    {
      if (string.IsNullOrEmpty(fileName))
      {
        throw new ArgumentNullException("Configuration file name cannot be empty or null");
      }

      // The path root becomes the provider's base and the rest stays relative, so include paths
      // combine against the relative part. For example, "C:\cfg\main.xml" splits into "C:\" and
      // "cfg\main.xml".
      string root = Path.GetPathRoot(fileName);
      fileName = fileName.Substring(root.Length);
      Read(new FileResourceProvider(root), fileName);
    }

    /// <summary>
    /// Loads one top-level file through the provider and merges it into this object. The order is:
    /// includes, Version check, transceivers and their files, battery, alarms, hardware features,
    /// port configurations, band-port pairs, then software features. Calling it again on the same
    /// object layers the new file over what is already loaded.
    /// </summary>
    public void Read(IResourceProvider resourceProvider, string fileName)
    {
      if (string.IsNullOrEmpty(fileName))
      {
        throw new ArgumentNullException("Configuration file name cannot be empty or null");
      }

      XmlDocument doc = new XmlDocument();
      // The document is fully loaded and the stream closed before any include or transceiver file
      // is opened.
      using (var stream = resourceProvider.GetStream(fileName, FileMode.Open, FileAccess.Read))
      {
        doc.Load(stream);
      }

      XmlElement root = doc.DocumentElement;
      var includes = root.SelectNodes("Include");
      foreach (XmlElement elem in includes)
      {
        if (elem != null && !String.IsNullOrEmpty(elem.InnerText))
        {
          // Includes are read before this file's own elements, so any value this file sets
          // overrides what an included file set. Nested includes resolve relative to the including
          // file's folder.
          Read(resourceProvider, Path.Combine(Path.GetDirectoryName(fileName), elem.InnerText));
        }
      }

      XmlElement xmlNode = (XmlElement)root.SelectSingleNode("Version");
      var version = Convert.ToInt32(xmlNode.InnerText);
      if (version != LATEST_VERSION)
      {
        // Older versions are accepted and parsed as if current; only a version above
        // LATEST_VERSION is rejected. A missing Version element fails here with a null reference
        // before any check.
        if (version > LATEST_VERSION)
        {
          throw new Exception(String.Format("Configuration file is using a newer incompatible format, please update software. (Version found is {0}, Latest version supported is {1}, File is '{2}')", version, LATEST_VERSION, fileName));
        }
      }

      // Transceiver elements are optional. A file with none goes straight on to the sections
      // below.
      var transceivers = root.SelectNodes("Transceiver");
      if (transceivers.Count > 0)
      {
        foreach (XmlElement elem in transceivers)
        {
          // A Transceiver element with no text content is skipped even if it carries an Id.
          if (elem != null && !String.IsNullOrEmpty(elem.InnerText))
          {
            string id = elem.GetAttribute("Id");
            if (string.IsNullOrWhiteSpace(id)) throw new Exception("Transceiver missing Id attribute.");
            // The Id text must name a TransceiverId member in exact letter case, or Enum.Parse
            // throws.
            var transId = (TransceiverId)Enum.Parse(typeof(TransceiverId), id);
            TransceiverData tdata;
            // A transceiver seen again, from this file or an included one, reuses the existing
            // entry, so its Tx, Rx and RTF maps keep what was read before and are only overwritten
            // key by key.
            if (!Transceivers.TryGetValue(transId, out tdata))
            {
              tdata = new TransceiverData();
              Transceivers.Add(transId, tdata);
            }
            // Model, ConfigVersion and CalibrationVersion are required; a missing element throws a
            // null reference here.
            tdata.Model = elem.SelectSingleNode("Model").InnerText;
            tdata.ConfigVersion = elem.SelectSingleNode("ConfigVersion").InnerText;
            tdata.CalibrationVersion = elem.SelectSingleNode("CalibrationVersion").InnerText;

            // dirName comes from the file being read now, so transceivers named in an included
            // file are found beside that included file.
            var dirName = Path.GetDirectoryName(fileName);
            // The transceiver file is found by name under a Transceiver folder beside this file.
            // For example, Model "TRX1" with ConfigVersion "3" loads Transceiver/TRX1-3.xml.
            var innerFileName = tdata.Model + "-" + tdata.ConfigVersion + ".xml";
            var innerFilePath = Path.Combine(dirName, "Transceiver", innerFileName);
            // The transceiver file is read after Model and both version strings are set from this
            // element. Its own includes and Version check apply.
            tdata.Read(resourceProvider, innerFilePath);
          }
        }
      }

      // Each file, includes first, applies its Battery, Alarms and HardwareFeatures on top of the
      // previous values, element by element.
      Battery.Read((XmlElement)root.SelectSingleNode("Battery"));
      Alarms.Read((XmlElement)root.SelectSingleNode("Alarms"));
      HardwareFeatures.Read((XmlElement)root.SelectSingleNode("HardwareFeatures"));

      XmlElement bandPortConfigs = (XmlElement)root.SelectSingleNode("PortConfigurations");
      // When this file has a PortConfigurations element, it replaces every port configuration and
      // band-port pair built by included files instead of merging with them.
      if (bandPortConfigs != null)
      {
        PortConfigurations.Clear();
        BandPortPairs.Clear();

        var XML_PORT_CONFIG = "PortConfiguration";
        var portConfigNodes = bandPortConfigs.SelectNodes(XML_PORT_CONFIG);
        foreach (XmlElement elem in portConfigNodes)
        {
          // Each port is a new object, so its BandNames starts empty.
          var config = new PortConfiguration();
          config.Read(elem);
          // Add throws when two PortConfiguration elements share an Id.
          PortConfigurations.Add(config.Id, config);
        }
      }

      // Pairs are built only when none exist yet. Because the list is cleared whenever
      // PortConfigurations is present, this runs after each file that defines ports, and after an
      // include that defines none.
      if (BandPortPairs.Count == 0)
      {
        foreach (var config in PortConfigurations.Values)
        {
          // A port with no Band elements takes every receive band of its transceiver. This throws
          // if that transceiver id was never loaded but other transceivers were.
          if (config.BandNames.Count == 0 && Transceivers.Count > 0)
          {
            // The key list is a copy, so bands read later into the transceiver are not added to
            // this port.
            config.BandNames = Transceivers[config.Transceiver].Rx.Bands.Keys.ToList();
          }
          // If no transceiver has been loaded, a port without Band elements keeps an empty list
          // and adds no pairs.
          foreach (var band in config.BandNames)
          {
            // On iXA models the same band can sit on several ports, so the port name is appended
            // to keep keys unique, for example "B1" on port "A" becomes "B1 (A)". On other models
            // a band named on two ports throws on the duplicate key.
            string bandName = InstrumentType == InstrumentType.Ixa ? band + " (" + config.Name + ")" : band;
            BandPortPairs.Add(bandName, new BandPortPair(band, config.Id));
          }
        }
      }

      // Software features come last; an absent element keeps Reporting as it was.
      SoftwareFeatures.Read((XmlElement)root.SelectSingleNode("SoftwareFeatures"));
    }
  }
}
