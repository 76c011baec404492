/*
 * Records one PimPal verification of a device under test: the calibration and due dates before and
 * after, its cost and overall result, the user who ran it and its per-sweep field results.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Gardezo.PimPalClient;

namespace Gardezo.NimbusCommon.Models
{
	public class PimPalVerification
	{
		public int Id { get; set; }
		public string? DutSerialNumber { get; set; }
		public string DutModel { get; set; }
		public string AnalyzerSerialNumber { get; set; }
		/// <summary>
		/// The Old and New date pairs hold the calibration and due dates before and after this
		/// verification.
		/// </summary>
		public DateTime OldCalDate { get; set; }
		public DateTime NewCalDate { get; set; }
		public DateTime OldCalDueDate { get; set; }
		public DateTime NewCalDueDate { get; set; }
		public decimal Cost { get; set; }
		/// <summary>
		/// Nullable, so a verification can exist before any overall result is recorded.
		/// </summary>
		public VerificationResultCode? Result { get; set; }

		public int UserId { get; set; }
		public User? User { get; set; }

		public List<PimPalFieldResult>? PimPalFieldResults { get; set; }

		/// <summary>
		/// These ids are plain numbers with no navigation property, so nothing in this class loads
		/// the linked transaction or calibration events.
		/// </summary>
		public int? TransactionId { get; set; }
		public int? OldCalibrationEventId { get; set; }
		public int? NewCalibrationEventId { get; set; }
	}
}
