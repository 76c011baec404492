/*
 * Stores one sweep outcome from a PimPal device, with its sweep type, reference flag and result
 * code, as a child row of a PimPalVerification.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Gardezo.PimPalClient;

namespace Gardezo.NimbusCommon.Models
{
	public class PimPalFieldResult
	{
		public int Id { get; set; }
		public DateTime Created { get; set; }
		public SweepType SweepType { get; set; }
		public bool ReferenceSweep { get; set; }
		public string? PimPalSerialNumber { get; set; }
		public string? PimPalModel { get; set; }
		public string? PimPalBand { get; set; }
		public VerificationResultCode Result { get; set; }

		/// <summary>
		/// Non-nullable foreign key, so every field result must belong to a verification.
		/// </summary>
		public int PimPalVerificationId { get; set; }
		public PimPalVerification PimPalVerification { get; set; }
	}
}
