/*
 * Holds the test-wide values that ReportPrinter copies onto the report header, such as operator,
 * DUT identity, start time, overall pass and peak PIM.
 */
using System;

namespace Gardezo.BpimBackEnd.Production.Reports;

public class TestModel
{
    public string SoftwareVersion { get; set; }

    public string Operator { get; set; }
    public string Description { get; set; }
    public string TestName { get; set; }
    public string DutModel { get; set; }
    public string DutSerialNumber { get; set; }
    public DateTime DateUtc { get; set; }
    public bool Passed { get; set; }
    public double PeakPim_dBm { get; set; }
    public double? PeakPimPowerSetpoint_dBm { get; set; } // null means max power
}
