/*
 * Holds one transceiver's identity, software versions, calibration dates and signature, which
 * ReportPrinter copies into each step result; BpimModel extends it with front-end fields.
 */
using System;

namespace Gardezo.BpimBackEnd.Production.Reports;

public class InstrumentModel
{
    public string TransceiverSerialNumber { get; set; }
    public string TransceiverModel { get; set; }
    public string TransceiverSoftwareVersions { get; set; } // xml string
    public DateTime TransceiverCalDueDateUtc { get; set; }
    public DateTime TransceiverCalDateUtc { get; set; }
    public string TransceiverSignature { get; set; }
}
