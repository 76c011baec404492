/*
 * Builds a localized HTML test report from a ReportModel and returns it as a string. GenerateHtml
 * first resolves the time zone, checks the PIM unit choice and copies the logo from an embedded
 * resource to disk through SaveImage. It then writes site details, optional remarks, a parameter
 * table and a results table per test, and the instrument details, in that order. GetRLCount picks
 * the return-loss columns for each test's results table, and FormatPIM writes every PIM value in
 * dBm or dBc.
 */
using System;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Net;
using NodaTime;
using System.IO;
using iTextSharp.text.pdf;
using Gardezo.Platform.Pim;

namespace Gardezo.Report.Original
{
   /// <summary>
   /// Generator that builds an HTML report from a ReportModel.
   /// </summary>
   public class ReportHtmlGenerator
   {
      // A test without any results gets [None] for RL line even when RLThreshold is enabled
      // So need to check how many RLs there are in the first result of the test
      static int GetRLCount(Test test)
      {
         if (test.Results != null && test.Results.Count > 0)
         {
            Result result = test.Results[0];
            if (result.RL1_dB.HasValue)
            {
               if (result.RL2_dB.HasValue)
                  return 2;
            }
            if (result.RL1_dB.HasValue)
               return 1;
         }
         return 0;
      }

      /// <summary>
      /// Writes the embedded resource named by name into imageDir and returns the file's full path.
      /// The path is returned even when deleting or writing fails, because both errors are only
      /// written to the console.
      /// </summary>
      public static string SaveImage(string imageDir, string name)
      {
         String ImagePath = Path.Combine(imageDir, name);
         // An existing file is removed first, so the newest resource bytes replace it.
         if (File.Exists(ImagePath))
         {
            try
            {
               File.Delete(ImagePath);
            }
            catch (Exception ex)
            {
               Console.WriteLine("Unable to delete image file. " + ex);
            }
         }

         var resourceName = "Mirotix.Shared.Resources." + name;

         using var stream = typeof(ReportHtmlGenerator).Assembly
                                         .GetManifestResourceStream(resourceName)!;
         try
         {
            File.WriteAllBytes(ImagePath, RandomAccessFileOrArray.InputStreamToArray(stream));
         }
         catch (Exception ex)
         {
            Console.WriteLine("Unable to save image file. " + ex);
         }

         return ImagePath;
      }

      /// <summary>
      /// Returns the value with decimalPlaces digits and a unit label. If either tone is off, dBm
      /// is used even when dBc was asked for, since the dBc form needs both set-points. For
      /// example, with 1 decimal place, dBm units and -110.26 it returns "-110.3 dBm". No format
      /// provider is passed, so the number follows the current thread culture.
      /// </summary>
      static string FormatPIM(int decimalPlaces, string pimUnits, double pim_dBm, double p1_dBm, double p2_dBm, bool tx1Enabled, bool tx2Enabled)
      {
         bool UseDbm = "dBm".Equals(pimUnits) || (!tx1Enabled) || (!tx2Enabled);

         // The format string is assembled at run time, so decimalPlaces 2 gives "{0:N2} {1}".
         string formattedPIM = string.Format("{0:N" + decimalPlaces.ToString() + "} {1}", UseDbm ? pim_dBm : PimUnitConverter.ToDBc(pim_dBm, p1_dBm, p2_dBm), UseDbm ? "dBm" : "dBc");

         return formattedPIM;
      }

      /// <summary>
      /// Generate a report in HTML (no PDF is generated here for Mirotix!)
      /// </summary>
      /// <param name="reportModel">The report model structure.</param>
      /// <param name="imageDir">Directory where image should be saved.</param>
      /// <param name="pimUnits">"dBm" for dBm, "dBc" for dBc</param>
      /// <returns>String containing the HTML.</returns>
      public static string GenerateHtml(ReportModel reportModel, string imageDir, string pimUnits, int decimalPlaces, CultureInfo culture, string timeZoneString)
      {
         // An unknown zone id makes the Tzdb lookup throw, and the bare catch falls back to UTC
         // instead of failing the report.
         DateTimeZone timeZone;
         try
         {
            timeZone = DateTimeZoneProviders.Tzdb[timeZoneString];
         }
         catch
         {
            timeZone = DateTimeZone.Utc;
         }

         // Only the exact, case-sensitive strings "dBm" and "dBc" are accepted. The check comes
         // before the logo is written and any HTML is built.
         if (!"dBm".Equals(pimUnits) && !"dBc".Equals(pimUnits))
         {
            throw new ArgumentException(string.Format("pimUnits must be either 'dBm' or 'dBc', not '{0}'", pimUnits), "pimUnits");
         }

         // The logo is written to disk now, and its path is put into the img tag near the end of
         // the page.
         String LogoPath = SaveImage(imageDir, "gardezo_logo.png");

         StringBuilder html = new StringBuilder();
         html.Append("<html>\n");
         html.Append("<body>\n");
         // Chinese cultures get a font with CJK glyphs, and all others use Arial.
         if (culture.TwoLetterISOLanguageName == "zh")
         {
            html.Append("<font face = \"Microsoft YaHei\">\n");
         }
         else
         {
            html.Append("<font face = \"Arial\">\n");
         }


         html.Append("<center>\n");
         html.AppendFormat("<h2><center>{0}</center></h2>\n", Strings.T("Report_Title"));

         if (!string.IsNullOrEmpty(reportModel.Company))
         {
            html.AppendFormat("<h4><center>{0}</center></h4>\n", WebUtility.HtmlEncode(reportModel.Company));
         }

         html.AppendFormat("<h3>{0}</h3>\n", Strings.T("Report_SiteDetails").ToUpper());
         html.Append("<table border=\"3\" width=\"60%\" >\n");
         html.Append("<tr style=\"text-align:center\">");
         html.AppendFormat("<th>{0}</th>", Strings.T("Site"));
         html.AppendFormat("<th>{0}</th>", Strings.T("Sector"));
         html.AppendFormat("<th>{0}</th>", Strings.T("Feeder"));
         html.AppendFormat("<th>{0}</th></tr>\n", Strings.T("Operator"));
         
         // Null fields encode to null, so the localized "not set" label replaces them. An empty
         // string stays empty and leaves a blank cell.
         html.AppendFormat("<tr style=\"text-align:center\"><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td></tr>\n", WebUtility.HtmlEncode(reportModel.Site)??  Strings.T("Report_SiteNotSet"), WebUtility.HtmlEncode(reportModel.Sector)??  Strings.T("Report_SectorNotSet"), WebUtility.HtmlEncode(reportModel.Feeder)?? Strings.T("Report_FeederNotSet"), WebUtility.HtmlEncode(reportModel.Operator) ?? Strings.T("Report_OperatorNotSet"));
   
         html.Append("</table>\n");
         
         if (!string.IsNullOrEmpty(reportModel.Remarks))
         {
            html.Append("<table border=\"3\" width=\"60%\" >\n");
            html.AppendFormat("<tr style=\"text-align:center\"><th>{0}</th></tr>\n", Strings.T("Remarks"));
            html.AppendFormat("<tr style=\"text-align:center\"><td>{0}</td></tr>\n", WebUtility.HtmlEncode(reportModel.Remarks));
            html.Append("</table>\n");
         }

         // A null Tests list skips straight to the instrument details, so the report still has its
         // header and footer.
         if (reportModel.Tests != null)
         {
            foreach (Test test in reportModel.Tests)
            {
               int RLCount = GetRLCount(test);

               html.AppendFormat("<h3>{0}</h3>\n", Strings.T("Report_TestParameters").ToUpper());
               html.Append("<table border=\"3\" width=\"60%\">\n");
               html.Append("<tr style=\"text-align:center\">");
               html.AppendFormat("<th>{0}</th>", Strings.T("Tone1Frequency"));
               html.AppendFormat("<th>{0}</th>", Strings.T("Tone2Frequency"));
               html.Append("<th>");
               // The localized IMFrequency text is itself used as the format string, with the
               // test's Product filling its {0} placeholder.
               html.AppendFormat(Strings.T("IMFrequency"), test.Product);
               html.Append("</th>");

               if (test.RLThreshold_dB.HasValue)
               {
                  html.AppendFormat("<th>{0}</th>", Strings.T("RLThreshold"));
               }
               html.Append("</tr>\n");

               // Frequencies are kept in kHz and shown in MHz with one decimal, so 1805000 kHz
               // becomes "1805.0 MHz".
               html.AppendFormat("<tr style=\"text-align:center\"> <td>{0:0.0} MHz</td> <td>{1:0.0} MHz</td> <td>{2:0.0} MHz</td> ",
                                           test.Tx1Frequency_kHz / 1000.0,
                                           test.Tx2Frequency_kHz / 1000.0,
                                           test.RxFrequency_kHz / 1000.0);

               if (test.RLThreshold_dB.HasValue)
               {
                  html.AppendFormat("<td>{0:N" + decimalPlaces.ToString() + "}</td> ", test.RLThreshold_dB);
               }

               html.Append("</tr>\n</table>\n");
               

               html.AppendFormat("<h3>{0}</h3>\n", Strings.T("Report_TestResults").ToUpper());
               html.Append("<table border=\"3\" >\n");
               html.Append("<tr style=\"text-align:center\">");
               html.AppendFormat("<th>{0}</th>", Strings.T("TestPoint"));
               html.AppendFormat("<th>{0}</th>", Strings.T("Time"));
               html.AppendFormat("<th>{0}<br/>{1}<br/>(dBm)</th>", Strings.T("P1"), Strings.T("P2"));

               // Uses the column count from GetRLCount, so the header and every data row of this
               // test have the same number of cells.
               if (RLCount == 2)
               {
                  html.AppendFormat("<th>{0}</th>", Strings.T("RL1"));
                  html.AppendFormat("<th>{0}</th>", Strings.T("RL2"));
               }
               else if (RLCount == 1)
               {
                  html.AppendFormat("<th>{0}</th>", Strings.T("RL"));
               }

               html.AppendFormat("<th>{0}</th>", Strings.T("PIMThreshold"));
               html.AppendFormat("<th>{0}</th>", Strings.T("PIM"));
               html.AppendFormat("<th>{0}</th>", Strings.T("PeakPIM"));
               html.AppendFormat("<th>{0}</th></tr>\n", Strings.T("Result"));

               // A null Results list gives a table with only its header row.
               foreach (Result measurement in test.Results ?? Enumerable.Empty<Result>())
               {
                  string descriptionHtml;

                  if (measurement.Pass)
                  {
                     descriptionHtml = string.Format("<td style=\"color:green;font-size:150%\">{0}</td>\n", Strings.T("Pass"));
                  }
                  else
                  {
                     descriptionHtml = string.Format("<td style=\"color:red;font-size:150%\">{0}</td>\n", Strings.T("Fail"));
                  }

                  // Converts the stored UTC time to the chosen zone. NodaTime's FromDateTimeUtc
                  // requires a DateTime of Kind Utc. The pattern breaks date and time onto two
                  // lines.
                  string zonedTimestampString = Instant.FromDateTimeUtc(measurement.Time).InZone(timeZone).ToString("yyyy-MM-dd\nHH:mm", culture.DateTimeFormat);

                  html.AppendFormat("<tr style=\"text-align:center\"><td>{0}</td><td>{1:yyyy-MMMM-dd HH:mm}</td><td>{2:0.0}<br/>{3:0.0}</td>", WebUtility.HtmlEncode(measurement.Description), zonedTimestampString, measurement.P1_dBm, measurement.P2_dBm);

                  if (RLCount == 2)
                  {
                     string rl1pass = "";
                     string rl2pass = "";

                     if (test.RLThreshold_dB.HasValue)
                     {
                        if (measurement.RL1_dB.HasValue)
                        {
                           // Both values are rounded to one decimal before they are compared, and
                           // an RL at or below the threshold passes. For example, RL 14.96 becomes
                           // 15.0 and threshold 15.04 becomes 15.0, so the result is Pass. The
                           // localized text is used as the cell's CSS class.
                           rl1pass = Math.Round(measurement.RL1_dB.Value, 1) <= Math.Round(test.RLThreshold_dB.Value, 1) ? Strings.T("Pass") : Strings.T("Fail");
                        }
                     }

                     if (test.RLThreshold_dB.HasValue)
                     {
                        if (measurement.RL2_dB.HasValue)
                        {
                           rl2pass = Math.Round(measurement.RL2_dB.Value, 1) <= Math.Round(test.RLThreshold_dB.Value, 1) ? Strings.T("Pass") : Strings.T("Fail");
                        }
                     }

                     // With no threshold or no value, the class stays empty. A null RL value
                     // formats as empty text, leaving only " dB" in the cell.
                     html.AppendFormat("<td class=\"{0}\">{1:N" + decimalPlaces.ToString() + "} dB</td>", rl1pass, measurement.RL1_dB);
                     html.AppendFormat("<td class=\"{0}\">{1:N" + decimalPlaces.ToString() + "} dB</td>", rl2pass, measurement.RL2_dB);
                  }
                  else if (RLCount == 1)
                  {
                     string rl1pass = "";

                     if (test.RLThreshold_dB.HasValue)
                     {
                        if (measurement.RL1_dB.HasValue)
                        {
                           rl1pass = Math.Round(measurement.RL1_dB.Value, 1) <= Math.Round(test.RLThreshold_dB.Value, 1) ? Strings.T("Pass") : Strings.T("Fail");
                        }
                     }

                     html.AppendFormat("<td class=\"{0}\">{1:N" + decimalPlaces.ToString() + "} dB</td>", rl1pass, measurement.RL1_dB);

                  }

                  // Need to know P1/P2 set-points for the conversion below...
                  html.AppendFormat("<td>{0}</td><td>{1}</td><td>{2}</td>{3}</tr>\n",
                                    FormatPIM(decimalPlaces, pimUnits, test.PIMThreshold_dBm, measurement.P1Setpoint_dBm, measurement.P2Setpoint_dBm, measurement.Tx1Enabled, measurement.Tx2Enabled),
                                    FormatPIM(decimalPlaces, pimUnits, measurement.PIM_dBm, measurement.P1Setpoint_dBm, measurement.P2Setpoint_dBm, measurement.Tx1Enabled, measurement.Tx2Enabled),
                                    FormatPIM(decimalPlaces, pimUnits, measurement.PIMPeak_dBm, measurement.P1Setpoint_dBm, measurement.P2Setpoint_dBm, measurement.Tx1Enabled, measurement.Tx2Enabled),
                                    descriptionHtml);
               }

               html.Append("</table>\n");
            }
         }

         html.AppendFormat("<h3 >{0}</h3>\n", Strings.T("Report_TestSetDetails").ToUpper());
         html.Append("<table border=\"3\" align=\"center\" >\n");
         html.Append("<tr style=\"text-align:center\">");
         html.AppendFormat("<th>{0}</th>", Strings.T("Report_Model"));
         html.AppendFormat("<th>{0}</th>", Strings.T("SerialNumber"));
         html.AppendFormat("<th>{0}</th>", Strings.T("CalibrationDue"));
         html.AppendFormat("<th>{0}</th></tr>\n", Strings.T("SoftwareFirmwareVersions"));
         // The instrument fields go into the HTML as they are, with no encoding, and a null field
         // gives an empty cell.
         html.AppendFormat("<tr style=\"text-align:center\"><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}/{4}</td></tr>\n", reportModel.InstrumentName, reportModel.SerialNumber, reportModel.CalibrationDueDate, reportModel.SoftwareVersion, reportModel.FirmwareVersion);
         html.Append("</table>\n");
         
         html.AppendFormat("<img src=\"{0}\" style=\"position:relative\" style=\"right:10\" align=\"right\" width=\"150\" height=\"65\" />\n",LogoPath);
         html.Append("</center>\n");
         html.Append("</font>\n");
         html.Append("</body>\n");
         html.Append("</html>\n");

         return html.ToString();
      }
   }
}
