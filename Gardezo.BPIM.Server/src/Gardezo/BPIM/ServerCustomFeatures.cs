/*
 * Loads optional feature flags from an XML file that must pass a key check, turning on
 * GalvorioPimFinder when the file lists it. The constructor clears the flag and calls Read, and a
 * blank or missing file name leaves it off.
 */
using System;
using System.Xml.Linq;
using System.IO;
using Gardezo.Platform;

namespace Gardezo.BPIM {
  public class ServerCustomFeatures {
    public static int LATEST_VERSION = 1;
    private static string hpfM = "rBacbi1f1o3nlbes7OFpYSedXzXGnUO6Fl2uCHCJpyItCTql5PK/SZzJueBuBWKZrk16u4PdcXLcprgrUnwiUWwub+pniTu/hGv2GTdJdygp6rHbshP4DLPOI4jUeNi6vYn3byKB+4d8O8re7PyFcTZQRopQmqzUXDeRthHzrqc=";
    private static string hpfE = "AQAB";

    public enum CustomFeatures {
      GalvorioPimFinder
    };

    public bool GalvorioPimFinder { get; private set; }

    public ServerCustomFeatures() : this(null) { }
    public ServerCustomFeatures(string fileName) {
      GalvorioPimFinder = false;
      Read(fileName);
    }

    public void Read(string fileName) {
      if (!String.IsNullOrWhiteSpace(fileName) && File.Exists(fileName)) {
        XElement root = XDocument.Load(fileName, LoadOptions.None).Root;
        int version = Convert.ToInt32(root.Element("Version").Value);
        // Only versions above LATEST_VERSION are rejected; equal or lower versions are read as
        // usual.
        if (version != LATEST_VERSION && version > LATEST_VERSION) {
          String errorMessage = string.Format("Server Custom Features file is using a newer incompatible format, please update software. (Version found is {0}, Latest version supported is {1}, File is '{2}')", version, LATEST_VERSION, fileName);
          throw new Exception(errorMessage);
        }

        // The check covers the file before any feature is read, so a failing file throws without
        // setting a flag in this call.
        if (!EncryptionUtils.VerifyKey(fileName, hpfM, hpfE)) {
          Console.WriteLine("Invalid Key in Custom Features xml file");
          throw new Exception(String.Format("Invalid Key in Custom Features xml file ({0})", fileName));
        }

        foreach (XElement element in root.Element("CustomFeatureKeys").Elements("CustomFeature")) {
          CustomFeatures fea;
          // Unknown keys are logged and skipped, not thrown; an element with no Key attribute
          // throws from .Value. A repeat Read only sets flags, never clears them.
          if (Enum.TryParse(element.Attribute("Key").Value, out fea)) {
            if (fea == CustomFeatures.GalvorioPimFinder) {
              GalvorioPimFinder = true;
            }
          }
          else {
            Console.WriteLine("Invalid CustomFeature string detected");
          }
        }
      }
    }
  }  // ServerCustomFeatures

} // namespace
