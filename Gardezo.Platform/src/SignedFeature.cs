using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Gardezo.Platform
{
    /// <summary>
    /// The SignedFeature class is intended to handle the in-memory and on-disk representation of signed features for 
    /// Gardezo devices. A signed feature carries the date it was added and the date it expires.
    /// </summary>
    public class SignedFeature
    {
        /// <summary>
        /// This is the highest file format version Read accepts. Write always stamps this value.
        /// </summary>
        public const int LATEST_VERSION = 1;

        // Public Properties
        public string SerialNumber { get; private set; }
        public string Feature { get; private set; }
        public string Signature { get; private set; }
        public DateTime FeatureAddedDate { get; private set; }
        public DateTime FeatureExpiryDate { get; private set; }

        private bool m_signatureIsValid;
        public bool SignatureIsValid
        {
            get { return m_signatureIsValid; }
        }

        public bool IsExpired
        {
            // The feature counts as expired before its added date as well as after its expiry
            // date. A missing or unparsable date stays DateTime.MinValue: as the added date it
            // never blocks, and as the expiry date it always expires.
            get { return FeatureAddedDate > DateTime.UtcNow || FeatureExpiryDate < DateTime.UtcNow; }
        }

        public bool FeatureIsValid
        {
            // Both the time window and the signature must hold for the feature to be valid.
            get { return !IsExpired && SignatureIsValid; }
        }

        // Version number
        public int Version = LATEST_VERSION;

        /// <summary>
        /// Reads and verifies at once. File, XML and version errors propagate out of the
        /// constructor.
        /// </summary>
        public SignedFeature(string fileName)
        {
            Read(fileName);
        }

        public SignedFeature()
        {
        }

        /// <summary>
        /// Reads a signed feature from disk.
        /// </summary>
        /// <param name="fileName">The filename of the signed feature to read</param>
        /// <exception cref="ArgumentException">Thrown if fileName is null or empty</exception>
        /// <exception cref="FileNotFoundException">Thrown if fileName is not found</exception>
        public void Read(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("File name must not be null or empty", "fileName");
            else if (!File.Exists(fileName))
                throw new FileNotFoundException("Feature file not found", fileName);

            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                Read(stream);
            }
        }

        /// <summary>
        /// Reads a signed feature from a stream.
        /// </summary>
        /// <param name="stream">The stream to read from</param>
        public void Read(Stream stream)
        {
            var document = new XmlDocument();
            document.Load(stream);
            var root = document.DocumentElement;
            // The Version element is required. If it is absent, the cast yields null and the next
            // line throws. Non-numeric text throws FormatException.
            var node = (XmlElement)root.SelectSingleNode("Version");
            Version = Convert.ToInt32(node.InnerText, CultureInfo.InvariantCulture);

            // Older and equal versions are read with the same element names.
            if (Version > LATEST_VERSION)
                throw new InvalidOperationException(string.Format("Feature file is using a newer incompatible format, please update software. " +
                    "(Version found is {0}, Latest version supported is {1})", 
                    Version, LATEST_VERSION));

            // A missing element leaves the property as it was. On a new object that means null.
            node = (XmlElement)root.SelectSingleNode("SerialNumber");
            if (node != null) SerialNumber = node.InnerText;

            node = (XmlElement)root.SelectSingleNode("Feature");
            if (node != null) Feature = node.InnerText;

            node = (XmlElement)root.SelectSingleNode("Signature");
            if (node != null) Signature = node.InnerText;

            node = (XmlElement)root.SelectSingleNode("FeatureAddedDate");
            if (node != null)
            {
                try
                {
                    // Parsing and then converting gives a UTC value with Kind Utc, which the
                    // signature check requires. Unspecified Kind there throws ArgumentException.
                    FeatureAddedDate = DateTime.Parse(node.InnerText, CultureInfo.InvariantCulture).ToUniversalTime();
                }
                catch
                {
                }

            }

            node = (XmlElement)root.SelectSingleNode("FeatureExpiryDate");
            if (node != null)
            {
                try
                {
                    FeatureExpiryDate = DateTime.Parse(node.InnerText, CultureInfo.InvariantCulture).ToUniversalTime();
                }
                catch
                {
                }

            }

            // Verify the signature
            try
            {
                // The check rebuilds the signed string from the parsed fields, so any field that
                // differs from its value at signing time gives false. A null Signature also
                // returns false.
                m_signatureIsValid = SignUtilities.VerifyFeatureLockSignature(SerialNumber, Feature, FeatureAddedDate, FeatureExpiryDate, SignUtilities.ProductionCalibrationPublicKey, Signature);
            }
            catch (Exception ex)
            {
                // Bad base64, an Unspecified date Kind or key errors are reported here and not
                // rethrown. The validity flag is not set in that case.
                Console.WriteLine("Error verifying signature: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes a signed feature file to disk.
        /// </summary>
        /// <param name="fileName">Path and file name to write</param>
        /// <param name="serialNumber">Serial number of device to write the feature for</param>
        /// <param name="feature">The name of the software feature to write</param>
        /// <param name="signature">The RSASSA signature to write</param>
        /// <example>WriteFeatureFile("foo.dat", "KXX-1234", "HighSpeedVideo", "1m8RFbg=");</example>
        /// <exception cref="ArgumentException">Thrown if any argument is null or empty</exception>
        public static void Write(string fileName, string serialNumber, string feature, string signature, DateTime featureAddedDate, DateTime featureExpiryDate)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("File name must not be null or empty", "fileName");

            // FileMode.Create replaces any existing file.
            using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                Write(stream, serialNumber, feature, signature, featureAddedDate, featureExpiryDate);
            }
        }

        /// <summary>
        /// Writes a signed feature to a stream.
        /// </summary>
        /// <param name="stream">Stream to write signed feature to</param>
        /// <param name="serialNumber">Serial number of device to write the feature for</param>
        /// <param name="feature">The name of the software feature to write</param>
        /// <param name="signature">The RSASSA signature to write</param>
        public static void Write(Stream stream, string serialNumber, string feature, string signature, DateTime featureAddedDate, DateTime featureExpiryDate)
        {
            var document = new XmlDocument();
            document.AppendChild(document.CreateXmlDeclaration("1.0", null, null));
            
            // Element names must match the names Read selects.
            XmlElement root = document.CreateElement("SignedFeature");
            document.AppendChild(root);

            XmlElement node = document.CreateElement("Version");
            node.InnerText = Convert.ToString(LATEST_VERSION);
            root.AppendChild(node);

            node = document.CreateElement("SerialNumber");
            node.InnerText = serialNumber;
            root.AppendChild(node);

            node = document.CreateElement("Feature");
            node.InnerText = feature;
            root.AppendChild(node);

            node = document.CreateElement("Signature");
            node.InnerText = signature;
            root.AppendChild(node);

            node = document.CreateElement("FeatureAddedDate");
            // The "u" format gives yyyy-MM-dd HH:mm:ssZ, with whole seconds only. That is why
            // signing truncates sub-second parts.
            node.InnerText = featureAddedDate.ToUniversalTime().ToString("u");
            root.AppendChild(node);

            node = document.CreateElement("FeatureExpiryDate");
            node.InnerText = featureExpiryDate.ToUniversalTime().ToString("u");
            root.AppendChild(node);

            // A null encoding writes UTF-8 and leaves the encoding out of the declaration.
            var writer = new XmlTextWriter(stream, null);
            writer.Formatting = Formatting.Indented;
            document.Save(writer);
        }
    }
}
