using System;
using System.Collections.Generic;
using Gardezo.Platform;
using Gardezo.Platform.Xml;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Gardezo.Report.Version2
{ 
    /// <summary>
    /// Defines the <see cref="Report" />
    /// </summary>
    public class Report
    {

        /// <summary>
        /// Defines the ID. Warning: Never edit this ID once it's created (must not change).
        /// </summary>
        public Guid ID;

		/// <summary>
        /// Defines the ReportType.
        /// </summary>
        public Pdf.ReportType ReportType;
		
        /// <summary>
        /// Defines the Location.
        /// </summary>
        public Location Location;

        /// <summary>
        /// Defines the LocationDescription.
        /// </summary>
        public string LocationDescription;

        /// <summary>
        /// Defines the Operator.
        /// </summary>
        public string Operator;

        /// <summary>
        /// Defines the Comment
        /// </summary>
        public string Comment;

        /// <summary>
        /// Defines the Contractor
        /// </summary>
        public string Contractor;

        /// <summary>
        /// Defines the ContractorDetails
        /// </summary>
        public string ContractorDetails;

        /// <summary>
        /// Defines the ContractorLogo
        /// </summary>
        public string ContractorLogo;

        /// <summary>
        /// Defines the Site
        /// </summary>
        public string Site;

        /// <summary>
        /// Defines the Description
        /// </summary>
        public string Description;

        /// <summary>
        /// Defines the TestName
        /// </summary>
        public string TestName;

        /// <summary>
        /// Defines the DUTModel
        /// </summary>
        public string DUTModel;

        /// <summary>
        /// Defines the DUTSerialNumber
        /// </summary>
        public string DUTSerialNumber;

        /// <summary>
        /// Defines the Date
        /// </summary>
        public DateTime? Date;

        /// <summary>
        /// Defines the PeakPim_dBm
        /// </summary>
        public double PeakPim_dBm;

        /// <summary>
        /// Defines the PeakPimPowerSetPoint_dBm
        /// </summary>
        public double PeakPimPowerSetPoint_dBm;

        /// <summary>
        /// Defines the TestPassed
        /// </summary>
        public bool TestPassed;

        /// <summary>
        /// Defines the Items
        /// </summary>
        public List<AbstractItem> Items = new List<AbstractItem>();

        /// <summary>
        /// Initializes a new instance of the <see cref="Report"/> class.
        /// </summary>
        public Report()
        {
            ID = Guid.NewGuid();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Report"/> class.
        /// </summary>
        /// <param name="element">The element<see cref="XElement"/></param>
        public Report(XElement element)
        {
            // The Items element must be present, since Element("Items") is used directly.
            Items = new List<AbstractItem>();
            // Only an element named Report is accepted; any other element throws before any field
            // is read.
            if (element.Name.LocalName != "Report")
            {
                throw new ArgumentException();
            }

            // Each child of Items names its class: the element's local name is resolved in the
            // Gardezo.Report.Version2 namespace and constructed with that element, so renaming an
            // item class breaks loading of saved reports. An unknown name gives a null type and
            // the load fails.
            Items.AddRange(
                element.Element("Items").Elements()
                    .Select(el => new {el, type = Type.GetType("Gardezo.Report.Version2." + el.Name.LocalName)})
                    .Select(d => (AbstractItem) Activator.CreateInstance(d.type, d.el)));

            // A stored ID is kept unchanged; a new one is created only when the element lacks a
            // readable ID.
            if (!element.TryConvertValue("ID", out ID))
            {
                ID = Guid.NewGuid();
            }

            element.TryConvertValue("Site", out Site);
            element.TryConvertValue("Operator", out Operator);
            element.TryConvertValue("Description", out Description);
            element.TryConvertValue("Comment", out Comment);
            element.TryConvertValue("Location", out Location);
            element.TryConvertValue("LocationDescription", out LocationDescription);
            element.TryConvertValue("Contractor", out Contractor);
            element.TryConvertValue("ContractorDetails", out ContractorDetails);
            element.TryConvertValue("ContractorLogo", out ContractorLogo);
            element.TryConvertValue("TestName", out TestName);
            element.TryConvertValue("DUTModel", out DUTModel);
            element.TryConvertValue("DUTSerialNumber", out DUTSerialNumber);
            // Date is written in UTC without any zone marker, so after parsing it is marked as
            // UTC; otherwise it would be read as unspecified and shift when converted to local
            // time.
            if (element.TryConvertValue("Date", out Date))
            {
                Date = DateTime.SpecifyKind(Date.Value, DateTimeKind.Utc);
            }

            element.TryConvertValue("PeakPim_dBm", out PeakPim_dBm);
            element.TryConvertValue("PeakPimPowerSetPoint_dBm", out PeakPimPowerSetPoint_dBm);
            element.TryConvertValue("TestPassed", out TestPassed);
			// A record without a ReportType element is treated as an older one: it counts as a
			// production report when either the DUT model or the serial number is set, and as a
			// site report otherwise. This rule matches the one used when upgrading from Version1.
			if (!element.TryConvertValue("ReportType", out ReportType))//Comparaison with old report type based on DUT field to add the good report type
			{
				//Check if Model & S/N exist: "Production Test Report"
				//else "Site Test Report"
				if (!String.IsNullOrEmpty(DUTModel) | !String.IsNullOrEmpty(DUTSerialNumber))
				{
					ReportType = Pdf.ReportType.ProductionTestReport;
				}
				else
				{
					ReportType = Pdf.ReportType.SiteTestReport;
				}
			}
        }
        /// <summary>
        /// Report constructor from version1.
        /// </summary>
        public Report(Version1.Report report, string root)
        {
            // An upgraded report receives a fresh ID, so every upgrade of the same old record
            // yields a different identity.
            ID = Guid.NewGuid();
            Site = report.Site;
            Operator = report.Operator;
            Description = report.Description;
            Comment = report.Comments;
            // The old format has only free text for location, which is moved into
            // LocationDescription, and no structured Location.
            Location = null;
            LocationDescription = report.Location;
            Contractor = report.Contractor;
            ContractorDetails = report.ContractorDetails;
            // The logo is referenced by file name relative to root, and only when that file exists
            // in root; otherwise ContractorLogo stays null.
            if (File.Exists(Path.Combine(root, "ContractorLogo.png")))
            {
                ContractorLogo = "ContractorLogo.png";
            }

            TestName = report.ProductionTest;
            DUTModel = report.DUTModel;
            DUTSerialNumber = report.DUTSerialNumber;
            Date = report.Date;
			//Check if Model & S/N exist: "Production Test Report"
			//else "Site Test Report"
			if (!String.IsNullOrEmpty(DUTSerialNumber) | !String.IsNullOrEmpty(DUTModel))
			{
				ReportType = Pdf.ReportType.ProductionTestReport;
			}
			else
			{
				ReportType = Pdf.ReportType.SiteTestReport;
			}
			// Old test results are not carried over, so an upgraded report starts with no items.
			// The peak readings and TestPassed also keep their defaults.
			Items = new List<AbstractItem>();
        }

        /// <summary>
        /// The Serialize
        /// </summary>
        /// <returns>The <see cref="XElement"/></returns>
        public XElement Serialize()
        {
            // Items are written first, and each item serializes itself under an element named
            // after its class, which is what the loading constructor expects.
            XElement retVal =
                new XElement("Report",
                    new XElement("Items",
                        Items.Select(item => item.Serialize())));

            retVal.TryAdd("ID", ID);
			// ReportType is always written, so reports saved by this code never go through the
			// fallback guess when loaded.
			retVal.TryAdd("ReportType", ReportType);
            retVal.TryAdd("Site", Site);
            retVal.TryAdd("Operator", Operator);
            retVal.TryAdd("Description", Description);
            retVal.TryAdd("Comment", Comment);
            retVal.TryAdd("Location", Location);
            retVal.TryAdd("LocationDescription", LocationDescription);
            retVal.TryAdd("Contractor", Contractor);
            retVal.TryAdd("ContractorDetails", ContractorDetails);
            retVal.TryAdd("ContractorLogo", ContractorLogo);
            retVal.TryAdd("TestName", TestName);
            retVal.TryAdd("DUTModel", DUTModel);
            retVal.TryAdd("DUTSerialNumber", DUTSerialNumber);
            // Only minutes are kept. For example, 14:37:52 UTC is written as "2024-05-03 14:37",
            // so seconds are lost when a report is saved and loaded again.
            retVal.TryAdd("Date", Date?.ToUniversalTime().ToString("yyyy-MM-dd HH:mm"));
            retVal.TryAdd("PeakPim_dBm", PeakPim_dBm);
            retVal.TryAdd("PeakPimPowerSetPoint_dBm", PeakPimPowerSetPoint_dBm);
            retVal.TryAdd("TestPassed", TestPassed);
            return retVal;
        }

        /// <summary>
        /// Defines the TestTypeName
        /// </summary>
        public static readonly Dictionary<TestType, string> TestTypeName = new Dictionary<TestType, string>()
        {
            { TestType.CableLoss, "CableLoss" },
            { TestType.DTF, "DistanceToFault" },
            { TestType.PIM, "PIM" },
            { TestType.RL, "ReturnLoss" },
            { TestType.RTF, "RangeToFault" },
            { TestType.Rx, "SpectrumMonitor" },
            { TestType.SweptPIM, "SweptPIM" },
            { TestType.Tx, "Report_Transmission" },
            { TestType.DTP, "DistanceToPIM" },
            { TestType.PIMFinder, "PIMFinder" }
        };

        /// <summary>
        /// Defines the TestTypeShortName
        /// </summary>
        public static readonly Dictionary<TestType, string> TestTypeShortName = new Dictionary<TestType, string>()
        {
            { TestType.CableLoss, "CableLoss" },
            { TestType.DTF, "DTF" },
            { TestType.PIM, "PIM" },
            { TestType.RL, "ReturnLoss" },
            { TestType.RTF, "RTF" },
            { TestType.Rx, "Spectrum" },
            { TestType.SweptPIM, "SweptPIM" },
            { TestType.Tx, "Report_Transmission" },
            { TestType.DTP, "DTP" },
            { TestType.PIMFinder, "PIMFinder" }
        };
    }
}
