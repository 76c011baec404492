/*
 * Loads report files from a path or a seekable stream, first as XML and then, if that fails, as a
 * binary report through BinaryIQAReportModel and its binder, and writes reports back as XML only.
 * Loaded models marked version 1 are upgraded in place to LATEST_VERSION before they are returned.
 * AddResult groups results into tests by appending to the last test while its thresholds,
 * frequencies and product match, and starting a new test otherwise. LoadReport copies every
 * property from another model, and Tests is copied as a reference, so both models share one list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Gardezo.Platform.Pim;

namespace Gardezo.Report.Original
{
   /// <summary>
   /// Represents a complete report.
   /// </summary>
   public class ReportModel
   {
      /// <summary>
      /// XmlSerializer calls this constructor before setting the elements it finds, so an XML file
      /// with no Version element reads as LATEST_VERSION and skips the upgrade.
      /// </summary>
      public ReportModel()
      {
         Version = LATEST_VERSION;
      }
      /// <summary>
      /// Creates a new model by reading the specified report from disk.
      /// </summary>
      public ReportModel(string fileName)
         : this()
      {
         // Read has already upgraded the model, so the fields copied here are in the current
         // format.
         LoadReport(Read(fileName));
      }

      /// <summary>
      /// Read a ReportModel from the given filename.
      /// </summary>
      public static ReportModel Read(string fileName)
      {
         if (string.IsNullOrEmpty(fileName))
         {
            throw new ArgumentNullException("Report file name cannot be empty or null");
         }

         // FileMode.Open throws if the file does not exist, before any parsing is tried.
         using (FileStream input = new FileStream(fileName, FileMode.Open, FileAccess.Read))
         {
            return Read(input);
         }
      }

      /// <summary>
      /// Read a ReportModel from the given stream.
      /// </summary>
      public static ReportModel Read(Stream stream)
      {
         // Seeking is required because a failed XML attempt leaves the stream part-way through,
         // and the binary attempt must rewind it to position 0.
         if (!stream.CanSeek)
         {
            throw new ArgumentException("Stream must support seeking.", "stream");
         }

         ReportModel model = null;
         try
         {
            XmlSerializer s = new XmlSerializer(typeof(ReportModel));
            model = (ReportModel)s.Deserialize(stream);
         }
         catch (Exception ex)
         {
            // Reached on any XML failure. If the binary attempt also fails, or yields something
            // other than a BinaryIQAReportModel, the caller gets an AggregateException that holds
            // a FormatException and the XML exception, plus the binary exception when there is
            // one.
            BinaryFormatter outputFormatter = new BinaryFormatter();
            outputFormatter.Binder = new BinarySerializationBinder();
            stream.Position = 0;
            try
            {
               Object obj = outputFormatter.Deserialize(stream);

               if (obj is BinaryIQAReportModel)
               {
                  model = ((BinaryIQAReportModel)obj).ToReportModel();
               }
               else
               {
                  throw new AggregateException(
                      "Unsupported report file format",
                      new List<Exception>
                      {
                            new FormatException("Unsupported report file format"),
                            ex
                      });
               }

            }
            catch (Exception ex2)
            {
               throw new AggregateException(
                   "Unsupported report file format",
                   new List<Exception>
                   {
                            new FormatException("Unsupported report file format"),
                            ex,
                            ex2
                   });
            }
         }


         // Convert old reports to the new format

         if (model.Version == 1)
         {
            // The loop runs over a copy because removing from model.Tests while enumerating that
            // same list would throw InvalidOperationException.
            Test[] tests = new Test[model.Tests.Count];
            model.Tests.CopyTo(tests, 0);
            // Convert over old reports
            foreach (Test test in tests)
            {
               // Removing empty tests first means every test that reaches the dBc conversion below
               // has at least one result, so Results[0] exists there.
               if (test.Results.Count == 0)
               {
                  // Remove tests that never got any results
                  model.Tests.Remove(test);
                  continue;
               }

               // Copy the description into the tags when none are set, and record the
               // P1 and P2 setpoints.
               foreach (Result result in test.Results)
               {
                  if (!String.IsNullOrEmpty(result.Description) && result.Tags.Count == 0)
                  {
                     result.Tags.Add(result.Description);
                  }

                  // The setpoints are set to the measured P1 and P2 of the same result.
                  result.P1Setpoint_dBm = result.P1_dBm;
                  result.P2Setpoint_dBm = result.P2_dBm;
               }

               // The threshold is converted with the powers of the first result only, while each
               // result is converted with its own P1 and P2.
               if (test.PIMUnits == "dBc")
               {
                  // Convert over to dBm
                  test.PIMThreshold_dBm = PimUnitConverter.ToDBm(test.PIMThreshold_dBm, test.Results[0].P1_dBm, test.Results[0].P2_dBm);
                  foreach (Result result in test.Results)
                  {
                     result.PIM_dBm = PimUnitConverter.ToDBm(result.PIM_dBm, result.P1_dBm, result.P2_dBm);
                     result.PIMPeak_dBm = PimUnitConverter.ToDBm(result.PIMPeak_dBm, result.P1_dBm, result.P2_dBm);
                  }

                  test.PIMUnits = "dBm";
               }

            }
            // Only version 1 is upgraded. A model with any other version, such as an XML file
            // already at 2, is returned without changes.
            model.Version = LATEST_VERSION;
         }
         return model;
      }

      /// <summary>
      /// Writes a ReportModel structure to the specified file on disk.
      /// Makes no attempt to backup the old file or to do anything safe.
      /// </summary>
      public void Write(string fileName)
      {
         if (string.IsNullOrEmpty(fileName))
         {
            throw new ArgumentException("File name must not be null or empty", "fileName");
         }

         // FileMode.Create truncates an existing file, so an exception during serialization leaves
         // it partly written.
         using (FileStream output = new FileStream(fileName, FileMode.Create, FileAccess.Write))
         {
            Write(output);
         }
      }

      /// <summary>
      /// Writes a ReportModel structure to the specified stream.
      /// </summary>
      public void Write(Stream stream)
      {
         XmlSerializer s = new XmlSerializer(typeof(ReportModel));
         s.Serialize(stream, this);
      }

      public const int LATEST_VERSION = 2;

      public int Version { get; set; }

      public string SerialNumber { get; set; }
      public string InstrumentName { get; set; }
      public string CalibrationDueDate { get; set; }
      public string FirmwareVersion { get; set; }
      public string SoftwareVersion { get; set; }
      public string Company { get; set; }

      public string Operator { get; set; }
      public string Site { get; set; }
      public string Sector { get; set; }
      public string Feeder { get; set; }
      public string Remarks { get; set; }
      public int ReportNumber { get; set; }

      /// <summary>
      /// Excluded from the XML, so a model returned by Read always has Saved false.
      /// </summary>
      [XmlIgnore]
      public bool Saved { get; set; }

      public List<Test> Tests { get; set; }

      /// <summary>
      /// Taken from the original MIROTIX program. Used to work out a default filename for the
      /// PDF report. In the end this gets changed by the user.
      /// </summary>
      public string GetReportFileName()
      {
         String Sep = "_";
         // Null parts become empty strings in String.Join. For example, Site "A" with Sector null
         // gives "A__" followed by the remaining parts, ending with the date and then the report
         // number.
         String[] ReportParts = { Site, Sector, Feeder, Operator, DateTime.Now.ToString("yyyyMMMdd"), ReportNumber.ToString() };
         return String.Join(Sep, ReportParts);
      }

      public void LoadReport(ReportModel model)
      {
         SerialNumber = model.SerialNumber;
         InstrumentName = model.InstrumentName;
         CalibrationDueDate = model.CalibrationDueDate;
         FirmwareVersion = model.FirmwareVersion;
         SoftwareVersion = model.SoftwareVersion;
         Company = model.Company;
         Operator = model.Operator;
         Site = model.Site;
         Sector = model.Sector;
         Feeder = model.Feeder;
         Remarks = model.Remarks;
         ReportNumber = model.ReportNumber;
         Saved = model.Saved;
         Tests = model.Tests;
      }

      /// <summary>
      /// A new Test is appended unless the last test matches all six grouping values. The result
      /// always goes to the last test, whether it was just added or already there.
      /// </summary>
      public Result AddResult(double? rlThreshold_dB, double pimThreshold_dBm,
          double tx1Frequency_kHz, double tx2Frequency_kHz, double rxFrequency_kHz,
          int product, List<string> tags, DateTime time, double p1Setpoint_dBm, double p2Setpoint_dBm,
          double p1_dBm, double p2_dBm, double? rl1_dB, double? rl2_dB, double pim_dBm, double pimPeak_dBm, bool pass,
          Gardezo.Platform.Location location, bool tx1Enabled, bool tx2Enabled)
      {
         if (this.Tests == null)
         {
            this.Tests = new List<Test>();
         }

         // Only the last test is checked, so returning to settings used by an earlier test opens a
         // new test rather than rejoining the old one.
         if (!IsLastTestValid(rlThreshold_dB, pimThreshold_dBm, tx1Frequency_kHz, tx2Frequency_kHz, rxFrequency_kHz, product))
         {
            // We haven't got any results yet, or this is a new test, so
            // add a test for this site.
            this.Tests.Add(new Test(rlThreshold_dB, pimThreshold_dBm,
                                tx1Frequency_kHz, tx2Frequency_kHz,
                                rxFrequency_kHz, product));
         }

         Test lastTest = this.Tests[this.Tests.Count - 1];

         var r = new Result(tags, time, p1Setpoint_dBm, p2Setpoint_dBm, p1_dBm, p2_dBm, rl1_dB, rl2_dB, pim_dBm, pimPeak_dBm, pass, location, tx1Enabled, tx2Enabled);
         lastTest.Results.Add(r);

         return r;
      }

      private bool IsLastTestValid(double? rlThreshold_dB, double pimThreshold_dBm,
          double tx1Frequency_kHz, double tx2Frequency_kHz, double rxFrequency_kHz,
          int product)
      {
         if (Tests == null || Tests.Count == 0)
         {
            return false;
         }
         Test t = Tests[Tests.Count - 1];

         // The lifted != on double? treats two nulls as equal, and a null against any value as
         // different. The frequency and threshold checks are exact double comparisons, so any
         // difference, however small, starts a new test.
         if (t.RLThreshold_dB != rlThreshold_dB) return false;
         if (t.PIMThreshold_dBm != pimThreshold_dBm) return false;
         if (t.Tx1Frequency_kHz != tx1Frequency_kHz) return false;
         if (t.Tx2Frequency_kHz != tx2Frequency_kHz) return false;
         if (t.RxFrequency_kHz != rxFrequency_kHz) return false;
         if (t.Product != product) return false;

         return true;
      }
   }
}
