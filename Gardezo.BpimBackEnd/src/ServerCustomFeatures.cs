/*
 * Reads a key-checked XML file that switches on optional server features and turns it into a
 * SystemConfiguration.CustomFeature. With no file name or a missing file, Read returns an object
 * with default flags; otherwise it checks the version, requires the file to pass
 * EncryptionUtils.VerifyKey with the two embedded strings, and lets each recognised feature key
 * set its flag.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Gardezo.BpimCommon;
using Gardezo.Platform;

namespace Gardezo.BpimBackEnd
{
    public class ServerCustomFeatures
    {
        /// <summary>
        /// Files with a higher Version are rejected; lower versions pass the check and are read the
        /// same way.
        /// </summary>
        public static int LATEST_VERSION = 1;

        public enum CustomFeatures
        {
            HuaweiPimFinder
        }
        
        /// <summary>
        /// Passed with hpfE to EncryptionUtils.VerifyKey; Read throws unless that check succeeds.
        /// </summary>
        static string hpfM = "rBacbi1f1o3nlbes7OFpYSedXzXGnUO6Fl2uCHCJpyItCTql5PK/SZzJueBuBWKZrk16u4PdcXLcprgrUnwiUWwub+pniTu/hGv2GTdJdygp6rHbshP4DLPOI4jUeNi6vYn3byKB+4d8O8re7PyFcTZQRopQmqzUXDeRthHzrqc=";
        static string hpfE = "AQAB";


        string m_fileName;
        public ServerCustomFeatures() : this(null)
        {
        }

        public ServerCustomFeatures(string fileName)
        {
            m_fileName = fileName;
        }

        public SystemConfiguration.CustomFeature Read()
        {
            SystemConfiguration.CustomFeature cf = new SystemConfiguration.CustomFeature();
            if (string.IsNullOrWhiteSpace(m_fileName) || !File.Exists(m_fileName))
            {
                return cf;
            }

            XDocument doc = XDocument.Load(m_fileName);
            XElement root = doc.Root;
            // The root must have a Version element holding an integer; Convert.ToInt32 throws on
            // text that is not a number.
            int ver = Convert.ToInt32(root.Element("Version").Value);
            if (ver != LATEST_VERSION)
            {
                if (ver > LATEST_VERSION)
                {
                    throw new Exception($"Server Custom Features file is using a newer incompatible format, please update software. (Version found is {ver}, Latest version supported is {LATEST_VERSION}, File is '{m_fileName}')");

                }
            }

            if (!EncryptionUtils.VerifyKey(m_fileName, hpfM, hpfE))
            {
                Console.WriteLine("Invalid Key in Custom Features xml file");
                throw new Exception($"Invalid Key in Custom Features xml file ({m_fileName})");
            }

            foreach (XElement e in root.Element("CustomFeatureKeys").Elements("CustomFeature"))
            {
                CustomFeatures i;
                // TryParse is case-sensitive here, so the Key text must match the member name
                // exactly; unrecognised keys are reported and skipped rather than failing the
                // read.
                if (Enum.TryParse(e.Attribute("Key").Value, out i))
                {
                    //Extend when more custom features added
                    switch (i)
                    {
                        case CustomFeatures.HuaweiPimFinder:
                            cf.GalvorioPimFinder = true;
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    Console.WriteLine("Invalid CustomFeature string detected");
                }
            }

            return cf;
        }
    }
}
