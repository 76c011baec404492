/*
 * Renders a report model as one HTML page in the original report format. GenerateHtml first
 * resolves the time zone, then checks the PIM unit, then copies the logo resource to disk through
 * SaveImage. It then appends the site table, the remarks, each test's parameter and result tables
 * and the instrument table to one StringBuilder in page order. For each test, GetRLCount decides
 * from the first result how many return-loss columns the header and every row get, and FormatPIM
 * renders each PIM value in dBm or dBc. Company, site, remarks and test point descriptions are
 * HTML-encoded before insertion.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Resources;
using System.Globalization;
using System.Net;
using NodaTime;
using iTextSharp.text;
using iTextSharp.text.pdf;

using Mirotix.Platform.Units;
using Strings = Gardezo.Report.Strings;

namespace Mirotix.Shared.Report.Original
{
    public class ReportHtmlGenerator
    {
        /// <summary>
        /// Counts return-loss columns from the first result only. It returns 2 when that result has
        /// both RL1 and RL2, 1 when it has RL1, and 0 when there are no results or RL1 is null,
        /// even if RL2 is set. Later results are never consulted, so a test whose first point lacks
        /// RL1 gets no RL columns at all.
        /// </summary>
        private static int GetRLCount(Test test)
        {
            if(test.Results != null && test.Results.Count > 0)
            {
                Result result = test.Results[0];
                if(result.RL1_dB != null)
                {
                    if(result.RL2_dB != null)
                    {
                        return 2;
                    }
                }
                if(result.RL1_dB != null)
                {
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Copies the embedded resource Mirotix.Shared.Resources.&lt;name&gt; to a file of the same
        /// name in imageDir, replacing any existing file, and returns that full path for use as an
        /// img src. For example, gardezo_logo.png is written to imageDir/gardezo_logo.png.
        /// </summary>
        public static string SaveImage(string imageDir, string name)
        {
            string filePath = Path.Combine(imageDir, name);
            string resourceName = "Mirotix.Shared.Resources." + name;
            using(Stream stream = typeof(ReportHtmlGenerator).Assembly.GetManifestResourceStream(resourceName))
            {
                File.WriteAllBytes(filePath, RandomAccessFileOrArray.InputStreamToArray(stream));
            }

            return filePath;
        }

        private static string FormatPIM(int decimalPlaces, string pimUnits, double pim_dBm, double p1_dBm, double p2_dBm, bool tx1Enabled, bool tx2Enabled)
        {
            // Output stays in dBm when dBm is requested or when either tone is disabled. Only dBc
            // with both tones enabled passes the value through ToDBc together with the two power
            // setpoints.
            bool dBM = "dBm".Equals(pimUnits) || !tx1Enabled || !tx2Enabled;
            // The number format is built at run time, so decimalPlaces 2 gives {0:N2} and -110.456
            // renders as -110.46 dBm. The N format uses the thread's current culture, not the
            // culture argument of GenerateHtml.
            return string.Format("{0:N" + decimalPlaces + "} {1}", dBM ? pim_dBm : Gardezo.Platform.Pim.PimUnitConverter.ToDBc(pim_dBm, p1_dBm, p2_dBm), dBM ? "dBm" : "dBc");
        }

        public static string GenerateHtml(ReportModel reportModel, string imageDir, string pimUnits, int decimalPlaces, CultureInfo culture, string timeZoneString)
        {
            DateTimeZone timeZone;
            // The Tzdb indexer throws for an unknown or null id, so any lookup failure falls back
            // to UTC instead of aborting the report.
            try
            {
                timeZone = DateTimeZoneProviders.Tzdb[timeZoneString];
            }
            catch
            {
                timeZone = DateTimeZone.Utc;
            }

            // Checked before SaveImage, so a bad unit throws before the logo file is written.
            // FormatPIM treats any value other than dBm as dBc, which is why only these two values
            // are admitted.
            if (!"dBm".Equals(pimUnits) && !"dBc".Equals(pimUnits))
            {
                throw new ArgumentException(string.Format("pimUnits must be either 'dBm' or 'dBc', not '{0}'", pimUnits), "pimUnits");
            }

            string imageFileName = SaveImage(imageDir, "gardezo_logo.png");

            StringBuilder sb = new StringBuilder();

            sb.Append("<html>\n");
            sb.Append("<body>\n");

            // Only the exact culture name zh-CHS selects the Chinese font; every other culture
            // name gets Arial.
            if (culture.Name == "zh-CHS")
            {
                sb.Append("<font face = \"Microsoft YaHei\">\n");
            }
            else
            {
                sb.Append("<font face = \"Arial\">\n");
            }
            sb.Append("<center>\n");
            
            sb.AppendFormat("<h2><center>{0}</center></h2>\n", Strings.T("Report_Title"));

            if(!string.IsNullOrEmpty(reportModel.Company))
                sb.AppendFormat("<h4><center>{0}</center></h4>\n", WebUtility.HtmlEncode(reportModel.Company));

            sb.AppendFormat("<h3>{0}</h3>\n", Strings.T("Report_SiteDetails").ToUpper());
            sb.Append("<table border=\"3\" width=\"60%\" >\n");
            sb.Append("<tr style=\"text-align:center\">");
            sb.AppendFormat("<th>{0}</th>", Strings.T("Site"));
            sb.AppendFormat("<th>{0}</th>", Strings.T("Sector"));
            sb.AppendFormat("<th>{0}</th>", Strings.T("Feeder"));
            sb.AppendFormat("<th>{0}</th></tr>\n", Strings.T("Operator"));
            // Each site field is encoded first. When the field is null, encoding yields null and
            // the matching not-set label fills the cell instead.
            sb.AppendFormat("<tr style=\"text-align:center\"><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td></tr>\n", WebUtility.HtmlEncode(reportModel.Site) ?? Strings.T("Report_SiteNotSet"), WebUtility.HtmlEncode(reportModel.Sector) ?? Strings.T("Report_SectorNotSet"), WebUtility.HtmlEncode(reportModel.Feeder) ?? Strings.T("Report_FeederNotSet"), WebUtility.HtmlEncode(reportModel.Operator) ?? Strings.T("Report_OperatorNotSet"));
            sb.Append("</table>\n");

            if (!string.IsNullOrEmpty(reportModel.Remarks))
            {
                sb.Append("<table border=\"3\" width=\"60%\" >\n");
                sb.AppendFormat("<tr style=\"text-align:center\"><th>{0}</th></tr>\n", Strings.T("Remarks"));
                sb.AppendFormat("<tr style=\"text-align:center\"><td>{0}</td></tr>\n", WebUtility.HtmlEncode(reportModel.Remarks));
                sb.Append("</table>\n");
            }
            
            if(reportModel.Tests != null)
            {
                foreach(Test test in reportModel.Tests)
                {
                    // Computed once per test so that the header and every row of its results table
                    // agree on the number of RL columns.
                    int rlCount = GetRLCount(test);

                    sb.AppendFormat("<h3>{0}</h3>\n", Strings.T("Report_TestParameters").ToUpper());
                    sb.Append("<table border=\"3\" width=\"60%\">\n");
                    sb.Append("<tr style=\"text-align:center\">");
                    sb.AppendFormat("<th>{0}</th>", Strings.T("Tone1Frequency"));
                    sb.AppendFormat("<th>{0}</th>", Strings.T("Tone2Frequency"));
                    sb.Append("<th>");
                    // The localized IMFrequency text is itself the format string, with the
                    // intermodulation product filling its {0} placeholder.
                    sb.AppendFormat(Strings.T("IMFrequency"), test.Product);
                    sb.Append("</th>");

                    if(test.RLThreshold_dB != null)
                        sb.AppendFormat("<th>{0}</th>", Strings.T("RLThreshold"));
                    sb.Append("</tr>\n");
                    // Frequencies are held in kHz and shown in MHz to one decimal, so 1805000 kHz
                    // gives 1805.0 MHz. The threshold cell below is added only under the same
                    // condition as its header, which keeps the columns aligned.
                    sb.AppendFormat("<tr style=\"text-align:center\"> <td>{0:0.0} MHz</td> <td>{1:0.0} MHz</td> <td>{2:0.0} MHz</td> ", test.Tx1Frequency_kHz / 1000.0, test.Tx2Frequency_kHz / 1000.0, test.RxFrequency_kHz / 1000.0);

                    if (test.RLThreshold_dB != null)
                        sb.AppendFormat("<td>{0:N" + decimalPlaces + "}</td> ", test.RLThreshold_dB);

                    sb.Append("</tr>\n</table>\n");

                    sb.AppendFormat("<h3>{0}</h3>\n", Strings.T("Report_TestResults").ToUpper());
                    sb.Append("<table border=\"3\" >\n");
                    sb.Append("<tr style=\"text-align:center\">");
                    sb.AppendFormat("<th>{0}</th>", Strings.T("TestPoint"));
                    sb.AppendFormat("<th>{0}</th>", Strings.T("Time"));
                    sb.AppendFormat("<th>{0}<br/>{1}<br/>(dBm)</th>", Strings.T("P1"), Strings.T("P2"));

                    if(rlCount == 2)
                    {
                        sb.AppendFormat("<th>{0}</th>", Strings.T("RL1"));
                        sb.AppendFormat("<th>{0}</th>", Strings.T("RL2"));
                    }
                    else if(rlCount == 1)
                    {
                        sb.AppendFormat("<th>{0}</th>", Strings.T("RL"));
                    }

                    sb.AppendFormat("<th>{0}</th>", Strings.T("PIMThreshold"));
                    sb.AppendFormat("<th>{0}</th>", Strings.T("PIM"));
                    sb.AppendFormat("<th>{0}</th>", Strings.T("PeakPIM"));
                    sb.AppendFormat("<th>{0}</th></tr>\n", Strings.T("Result"));

                    // A null Results list still emits the header row but no data rows.
                    foreach(Result result in test.Results ?? Enumerable.Empty<Result>())
                    {
                        string resultStatus;
                        if(result.Pass)
                        {
                            resultStatus = string.Format("<td style=\"color:green;font-size:150%\">{0}</td>\n", Strings.T("Pass"));
                        }
                        else
                        {
                            resultStatus = string.Format("<td style=\"color:red;font-size:150%\">{0}</td>\n", Strings.T("Fail"));
                        }

                        // Instant.FromDateTimeUtc requires result.Time to be of DateTimeKind.Utc.
                        // The instant is then shown in the report time zone, using the culture's
                        // date format, with a line break between date and time.
                        string timestampString = Instant.FromDateTimeUtc(result.Time).InZone(timeZone).ToString("yyyy-MM-dd\nHH:mm", culture.DateTimeFormat);
                        sb.AppendFormat("<tr style=\"text-align:center\"><td>{0}</td><td>{1:yyyy-MMMM-dd HH:mm}</td><td>{2:0.0}<br/>{3:0.0}</td>", WebUtility.HtmlEncode(result.Description), timestampString, result.P1_dBm, result.P2_dBm);

                        if(rlCount == 2)
                        {
                            string rl1Status = "";
                            string rl2Status = "";
                            if(test.RLThreshold_dB != null)
                            {
                                if(result.RL1_dB != null)
                                {
                                    // Both values are rounded to one decimal before comparing, and
                                    // a reading at or below the threshold passes. With a threshold
                                    // of 18.0, a reading of 18.04 rounds to 18.0 and passes, while
                                    // 18.06 rounds to 18.1 and fails. With no threshold or no
                                    // reading, the status stays empty.
                                    rl1Status = Math.Round(result.RL1_dB.Value, 1) <= Math.Round(test.RLThreshold_dB.Value, 1) ? Strings.T("Pass") : Strings.T("Fail");
                                }
                            }
                            if(test.RLThreshold_dB != null)
                            {
                                if(result.RL2_dB != null)
                                {
                                    rl2Status = Math.Round(result.RL2_dB.Value, 1) <= Math.Round(test.RLThreshold_dB.Value, 1) ? Strings.T("Pass") : Strings.T("Fail");
                                }
                            }
                            // The status word becomes the cell's class attribute. A null RL value
                            // formats as empty text, leaving only the dB unit in the cell.
                            sb.AppendFormat("<td class=\"{0}\">{1:N" + decimalPlaces + "} dB</td>", rl1Status, result.RL1_dB);
                            sb.AppendFormat("<td class=\"{0}\">{1:N" + decimalPlaces + "} dB</td>", rl2Status, result.RL2_dB);
                        }
                        else if(rlCount == 1)
                        {
                            string rlStatus = "";
                            if(test.RLThreshold_dB != null)
                            {
                                if(result.RL1_dB != null)
                                {
                                    rlStatus = Math.Round(result.RL1_dB.Value, 1) <= Math.Round(test.RLThreshold_dB.Value, 1) ? Strings.T("Pass") : Strings.T("Fail");
                                }
                            }
                            sb.AppendFormat("<td class=\"{0}\">{1:N" + decimalPlaces + "} dB</td>", rlStatus, result.RL1_dB);
                        }

                        // Threshold, measured and peak PIM all use this result's setpoints and
                        // tone flags. The single test threshold can therefore show different dBc
                        // values on different rows, or switch to dBm on rows with a tone off.
                        sb.AppendFormat("<td>{0}</td><td>{1}</td><td>{2}</td>{3}", 
                            FormatPIM(decimalPlaces, pimUnits, test.PIMThreshold_dBm, result.P1Setpoint_dBm, result.P2Setpoint_dBm, result.Tx1Enabled, result.Tx2Enabled),
                            FormatPIM(decimalPlaces, pimUnits, result.PIM_dBm, result.P1Setpoint_dBm, result.P2Setpoint_dBm, result.Tx1Enabled, result.Tx2Enabled),
                            FormatPIM(decimalPlaces, pimUnits, result.PIMPeak_dBm, result.P1Setpoint_dBm, result.P2Setpoint_dBm, result.Tx1Enabled, result.Tx2Enabled), resultStatus);

                        sb.Append("</tr>\n");
                    }
                    sb.Append("</table>\n");
                }
            }

            // The instrument details table is written once, after all tests.
            sb.AppendFormat("<h3 >{0}</h3>\n", Strings.T("Report_TestSetDetails").ToUpper());
            sb.Append("<table border=\"3\" align=\"center\" >\n");
            sb.Append("<tr style=\"text-align:center\">");
            sb.AppendFormat("<th>{0}</th>", Strings.T("Report_Model"));
            sb.AppendFormat("<th>{0}</th>", Strings.T("SerialNumber"));
            sb.AppendFormat("<th>{0}</th>", Strings.T("CalibrationDue"));
            sb.AppendFormat("<th>{0}</th></tr>\n", Strings.T("SoftwareFirmwareVersions"));
            sb.AppendFormat("<tr style=\"text-align:center\"><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}/{4}</td></tr>\n", reportModel.InstrumentName, reportModel.SerialNumber,
                reportModel.CalibrationDueDate, reportModel.SoftwareVersion, reportModel.FirmwareVersion);
            sb.Append("</table>\n");

            // The src is the full file path returned by SaveImage, so the page shows the logo only
            // while that file remains in imageDir.
            sb.AppendFormat("<img src=\"{0}\" style=\"position:relative\" style=\"right:10\" align=\"right\" width=\"150\" height=\"65\" />\n", imageFileName);

            sb.Append("</center>\n");
            sb.Append("</font>\n");
            sb.Append("</body>\n");
            sb.Append("</html>\n");

            return sb.ToString();
        }
    }
}
