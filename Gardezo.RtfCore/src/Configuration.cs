/*
 * Holds receiver and reflectometer settings, starting from built-in defaults, and can overlay
 * values from an XML file and save all settings back as XML. Read opens the file, first follows
 * any Include element by reading the named file, then checks the version. After that it hands the
 * Rx and Reflectometer sections to their own parsers. Each parser fills the existing RxData or
 * ReflectometerData object in place. Because every element is optional and only overwrites the
 * current value, defaults, included files and the main file layer on top of each other in that
 * order.
 */
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Xml;
using System;
using System.CodeDom.Compiler;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Range = Gardezo.Platform.Range;

namespace Gardezo.RtfCore
{
    [Serializable()]
    public class Configuration
    {
        /// <summary>
        /// Read rejects files whose Version is above this value. Lower versions pass the check and
        /// are parsed with the same element names.
        /// </summary>
        public const int LATEST_VERSION = 1;

        public RxData Rx;
        public ReflectometerData Reflectometer;

        /// <summary>
        /// Read checks the file's version but never assigns it here, so this stays at
        /// LATEST_VERSION and Write records that value.
        /// </summary>
        public int Version = LATEST_VERSION;

        public Configuration()
        {
            Rx = new RxData();
            Reflectometer = new ReflectometerData();
        }
        /// <summary>
        /// The chained constructor sets the defaults first, so any element missing from the file
        /// keeps its default.
        /// </summary>
        public Configuration(string fileName) : this()
        {
            Read(fileName);
        }


        /// <summary>
        /// Reads configuration from the specified configuration file.
        /// </summary>
        /// <param name="fileName">Configuration XML file.</param>
        public void Read(string fileName)
        {
            if(string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("Configuration file name cannot be empty or null");
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(fileName);
            XmlElement root = doc.DocumentElement;

            //  Check to see if this configuration file is including another one.
            XmlElement el = (XmlElement)root.SelectSingleNode("Include");
            // The included file is read before this file's own elements, so values here override
            // values from the include. Its path is taken relative to this file's folder.
            if(el != null && string.IsNullOrEmpty(el.InnerText) == false)
            {
                Read(Path.Combine(Path.GetDirectoryName(fileName), el.InnerText));
            }

            // Every file in an include chain, included files as well, needs a Version element, and
            // its text is parsed as an integer.
            el = (XmlElement)root.SelectSingleNode("Version");
            int version = Convert.ToInt32(el.InnerText);
            // Only a newer version is an error. For example, version 0 passes and parsing
            // continues.
            if(version != LATEST_VERSION)
            {
                if(version > LATEST_VERSION)
                {
                    throw new Exception(string.Format("Configuration file is using a newer incompatible format, please update software. (Version found is {0}, Latest version supported is {1}, File is '{2}')", version, LATEST_VERSION, fileName));
                }
            }


            // A missing Rx or Reflectometer section leaves that object with its current values.
            el = (XmlElement)root.SelectSingleNode("Rx");
            if(el != null)
            {
                ReadRx(this.Rx, el);
            }

            el = (XmlElement)root.SelectSingleNode("Reflectometer");
            if(el != null)
            {
                ReadReflectometer(this.Reflectometer, el);
            }
        }


        /// <summary>
        /// Reads the RxData from the specified configuration file.
        /// </summary>
        /// <param name="rx">RxData object to populate.</param>
        /// <param name="root">XML element of the RxData in the configuration file to parse.</param>
        private void ReadRx(RxData rx, XmlElement root)
        {
            // Integer settings are converted with the current culture and throw OverflowException
            // outside the target type's range, such as -128 to 127 for sbyte. Doubles use the
            // invariant culture, so a dot is the decimal separator.
            XmlElement el = (XmlElement)root.SelectSingleNode("LOPower_dBm");
            if(el != null)
            {
                rx.LOPower_dBm = Convert.ToSByte(el.InnerText);
            }

            el = (XmlElement)root.SelectSingleNode("LOFrequencyOffset_kHz");
            if(el != null)
            {
                rx.LOFrequencyOffset_kHz = Convert.ToInt32(el.InnerText);
            }

            el = (XmlElement)root.SelectSingleNode("PIMMonotonicLimit_dBm");
            if(el != null)
            {
                rx.PIMMonotonicLimit_dBm = Convert.ToDouble(el.InnerText, CultureInfo.InvariantCulture);
            }

            el = (XmlElement)root.SelectSingleNode("PIMSwitchPoint_dBm");
            if(el != null)
            {
                rx.PIMSwitchPoint_dBm = Convert.ToDouble(el.InnerText, CultureInfo.InvariantCulture);
            }

            el = (XmlElement)root.SelectSingleNode("RLPower_dBm");
            if(el != null)
            {
                rx.RLPower_dBm = Convert.ToSByte(el.InnerText);
            }

            el = (XmlElement)root.SelectSingleNode("RLFrequencyOffset_kHz");
            if(el != null)
            {
                rx.RLFrequencyOffset_kHz = Convert.ToInt32(el.InnerText);
            }

            el = (XmlElement)root.SelectSingleNode("RLThreshold_dB");
            if(el != null)
            {
                rx.RLThreshold_dB = Convert.ToDouble(el.InnerText, CultureInfo.InvariantCulture);
            }

            el = (XmlElement)root.SelectSingleNode("RLPriRxCal");
            if(el != null)
            {
                // Enum.Parse matches the RtfMode member name case-sensitively and throws
                // ArgumentException for an unknown name.
                rx.RLPriRxCal = (RtfMode)Enum.Parse(typeof(RtfMode), el.InnerText);
            }

            el = (XmlElement)root.SelectSingleNode("MaxVPhaseDelta");
            if(el != null)
            {
                rx.MaxVPhaseDelta = Convert.ToDouble(el.InnerText, CultureInfo.InvariantCulture);
            }

            el = (XmlElement)root.SelectSingleNode("Averaging");
            if(el != null)
            {
                // The value must fit a ushort, from 0 to 65535.
                rx.Averaging = Convert.ToUInt16(el.InnerText);
            }

        }


        /// <summary>
        /// Reads the ReflectometerData from the specified configuration file.
        /// </summary>
        /// <param name="refl">ReflectometerData object to populate.</param>
        /// <param name="root">XML element of the ReflectometerData in the configuration file to parse.</param>
        private void ReadReflectometer(ReflectometerData refl, XmlElement root)
        {
            XmlElement el = (XmlElement)root.SelectSingleNode("LOPower_dBm");
            if(el != null)
            {
                refl.LOPower_dBm = Convert.ToSByte(el.InnerText);
            }

            el = (XmlElement)root.SelectSingleNode("RLPower_dBm");
            if(el != null)
            {
                refl.RLPower_dBm = Convert.ToSByte(el.InnerText);
            }

            el = (XmlElement)root.SelectSingleNode("Averaging");
            if(el != null)
            {
                refl.Averaging = Convert.ToUInt16(el.InnerText);
            }

            el = (XmlElement)root.SelectSingleNode("RLReferenceRange_dBm");
            if (el != null)
            {
                // Unlike the other settings, this range is built by XmlUtilities from the whole
                // element's XML rather than from its text.
                refl.RLReferenceRange_dBm = XmlUtilities.Deserialise<Range>(el);
            }

            el = (XmlElement)root.SelectSingleNode("MaxDistStep_m");
            if (el != null)
            {
                refl.MaxDistStep_m = Convert.ToDouble(el.InnerText, CultureInfo.InvariantCulture);
            }

        }

        /// <summary>
        /// Writes every public field. An Include element is not written, so the saved file stands
        /// alone. An existing file is overwritten.
        /// </summary>
        public void Write(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("File name must not be null or empty", "fileName");
            }

            // Because the serializer is built from GetType, a derived class is serialized with its
            // own public fields as well.
            XmlSerializer xmlSerializer = new XmlSerializer(GetType());
            // The using block closes the file even if serialization throws.
            using (TextWriter tw = new StreamWriter(fileName))
            {
                xmlSerializer.Serialize(tw, this);
            }
        }




        /// <summary>
        /// Receiver settings. The constructor's values stay in force for any element the file
        /// omits.
        /// </summary>
        public class RxData
        {
            public sbyte LOPower_dBm;
            public int LOFrequencyOffset_kHz;
            public double PIMMonotonicLimit_dBm;
            public double PIMSwitchPoint_dBm;
            public sbyte RLPower_dBm;
            public int RLFrequencyOffset_kHz;
            public double RLThreshold_dB;
            public RtfMode RLPriRxCal;
            public double MaxVPhaseDelta;
            public ushort Averaging;

            public RxData()
            {
                LOPower_dBm = 2;
                LOFrequencyOffset_kHz = -70000;
                PIMMonotonicLimit_dBm = -70.0;
                PIMSwitchPoint_dBm = -60.0;
                RLPower_dBm = 5;
                RLFrequencyOffset_kHz = 0;
                RLThreshold_dB = -75.0;
                RLPriRxCal = RtfMode.RlMonotonic;
                MaxVPhaseDelta = 650.0;
                Averaging = 16;
            }
        }

        /// <summary>
        /// Reflectometer settings, filled the same way. LOPower_dBm, RLPower_dBm and Averaging
        /// share element names with RxData but are read only from the Reflectometer section.
        /// </summary>
        public class ReflectometerData
        {
            public sbyte LOPower_dBm;
            public sbyte RLPower_dBm;
            public ushort Averaging;
            public Range RLReferenceRange_dBm;
            public double MaxDistStep_m;

            public ReflectometerData()
            {
                LOPower_dBm = 2;
                RLPower_dBm = 5;
                Averaging = 500;
                RLReferenceRange_dBm = new Range(-40.0, -30.0);
                MaxDistStep_m = 0.2;
            }
        }

    }
}
