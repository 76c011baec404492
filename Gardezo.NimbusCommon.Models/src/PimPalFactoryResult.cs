/*
 * Records one factory result for a PimPal unit against an analyzer serial number; the PimPal
 * serial and band are optional.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Gardezo.NimbusCommon.Models
{
	public class PimPalFactoryResult
	{
		public int Id { get; set; }
		public DateTime Created { get; set; }
		public string? PimPalSerialNumber { get; set; }
		public string? PimPalBand { get; set; }
		public string AnalyzerSerialNumber { get; set; }
	}
}
