/*
 * Adds front-end identity, software, calibration dates and signature to the transceiver fields;
 * ReportPrinter checks for this type to report both units together.
 */
using System;

namespace Gardezo.BpimBackEnd.Production.Reports;

public class BpimModel : InstrumentModel
{
    public string FrontEndSerialNumber { get; set; }
    public string FrontEndModel { get; set; }
    public string FrontEndSoftwareVersions { get; set; } // xml string
    public DateTime FrontEndCalDueDateUtc { get; set; }
    public DateTime FrontEndCalDateUtc { get; set; }
    public string FrontEndSignature { get; set; }
}
