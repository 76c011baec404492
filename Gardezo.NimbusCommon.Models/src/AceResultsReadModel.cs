/*
 * Flat record of one ACE verification sweep in a single row: the verification run, the DUT and its
 * last calibration, client and server software versions, owning user and organisation, band and IM
 * settings, and the sweep's measured results. Name suffixes such as _kHz, _dBm and _c give each
 * number's unit.
 */
using System;
using Gardezo.PimPalClient;

namespace Gardezo.NimbusCommon.Models
{
    public class AceResultsReadModel
    {
        public int Id { get; set; }

        public int PimPalVerificationId { get; set; }
        public VerificationResultCode? PimPalVerificationResult { get; set; }
        public DateTime PimPalVerificationDate { get; set; }

        public string DutSerialNumber { get; set; } = null!;
        public string DutModel { get; set; } = null!;
        public string DutPort { get; set; } = null!;
        public DateTime DutLastCalibratedDate { get; set; }
        public string DutLastCalibratedBy { get; set; } = null!;

        public string ClientSoftwareName { get; set; } = null!;
        public string ClientSoftwareVersion { get; set; } = null!;
        public string ServerSoftwareVersion { get; set; } = null!;

        public int UserId { get; set; }
        public int OrganisationId { get; set; }

        public string AceSerialNumber { get; set; } = null!;
        public string AceModel { get; set; } = null!;
        public string LinkedAceSerialNumber { get; set; } = null!;

        public string RxBandName { get; set; } = null!;
        public string Tx1BandName { get; set; } = null!;
        public string Tx2BandName { get; set; } = null!;

        public string ImProduct { get; set; } = null!;
        /// <summary>
        /// Both tone frequencies are nullable, so a row may carry no frequencies; readers must
        /// handle null rather than treat it as zero.
        /// </summary>
        public double? F1_kHz { get; set; }
        public double? F2_kHz { get; set; }
        public double Temperature_c { get; set; }

        public int PimPalFieldResultId { get; set; }

        public SweepType SweepType { get; set; }

        public VerificationResultCode? SweepResult { get; set; }
        public double? PimDeviation_dBm { get; set; }
        public double? ResidualPimAverage_dBm { get; set; }
        public double? NoiseFloorAverage_dBm { get; set; }

        /// <summary>
        /// Total residual PIM sweep points and, on the next line, how many of them failed; both are
        /// nullable and nothing here ties the failed count to the total.
        /// </summary>
        public int? ResidualPimSweepPointCount { get; set; }
        public int? ResidualPimSweepPointFailedCount { get; set; }

        /// <summary>
        /// The Linked fields mirror the sweep result fields above for a second field result, and
        /// all are nullable, so a sweep with no linked result leaves them null.
        /// </summary>
        public int? LinkedPimPalFieldResultId { get; set; }

        public VerificationResultCode? LinkedSweepResult { get; set; }
        public double? LinkedPimDeviation_dBm { get; set; }
        public double? LinkedResidualPimAverage_dBm { get; set; }
        public double? LinkedNoiseFloorAverage_dBm { get; set; }
    }
}
