using System.IO;
using Gardezo.Report.Version2.Pdf;
using OfficeOpenXml;
using Unit = Gardezo.Platform.Units.Unit;

namespace Gardezo.Report.Version2.SpreadSheet
{
    public static class ProductionXlsxReport
    {
        /**
         * @brief Creates or updates the production Excel report with summary and detail pages
         *
         * @param fileName The file name of the output Excel file (.xlsx)
         * @param testName The Test Name from the .det file
         * @param reportBundle The Bundle we're currently generating Excel output for
         * @param reportFileName The report Out file name (full path and filename)
         * @param pimUnits The units used for PIM values
         * @param stringFormatter The formatter used for texts and values
         */
        public static void CreateOrUpdateProductionXlsxReport(string fileName, string testName, Bundle reportBundle, string reportFileName, Unit pimUnits, StringFormatter stringFormatter)
        {
            // fileName may not exist yet; EPPlus then starts a new package and creates the file on
            // Save.
            var fileInfo = new FileInfo(fileName);
            // Previous runs leave the file read-only, so the attribute is cleared before saving.
            if (File.Exists(fileName))
            {
                // open file and change the settings to allow write
                fileInfo.Attributes = FileAttributes.Normal;
            }

            ExcelPackage reportsPackage = new ExcelPackage(fileInfo);
            // Both sheet classes index worksheets from 1, so this must be set before they are
            // constructed.
            reportsPackage.Compatibility.IsWorksheets1Based = true;
			// The summary is built first so that it is sheet 1 and the details sheet becomes sheet
			// 2.
			ProductionSummarySheet productionSummarySheet = new ProductionSummarySheet(reportsPackage, testName, stringFormatter);
			ProductionDetailSheet productionDetailSheet = new ProductionDetailSheet(reportsPackage, testName, stringFormatter);

			// Add the data
			productionSummarySheet.AddTestResults(reportBundle, reportFileName,pimUnits);
            productionDetailSheet.AddTestResults(reportBundle,pimUnits);

            // An exception before this point leaves the file writable, because the read-only
            // attribute is reset only after saving.
            reportsPackage.Save();

            // set the fileinfo back to read only; Refresh drops the "missing" state cached before Save
            fileInfo.Refresh();
            fileInfo.Attributes = FileAttributes.ReadOnly;
        }
    }
}
