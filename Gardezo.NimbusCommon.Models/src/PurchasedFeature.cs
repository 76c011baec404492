/*
 * Defines the feature flags a device can hold and a record of one feature purchased for a device,
 * with an optional expiry.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Gardezo.NimbusCommon.Models
{
	public enum Feature
	{
		None,
		ChannelPower,
		Transmission,
		/// <summary>
		/// Free is pinned to 4, so no member has value 3, and the members after it run from Cheap =
		/// 5 up to BasicAcquisition = 11.
		/// </summary>
		Free = 4,
		Cheap,
		PimFinder,
		Theremin,
		Experimental,
		MultiIbaTesting,
		DocumentsPortal,
		BasicAcquisition
	}

	public class PurchasedFeature
	{
		public int Id { get; set; }
		public Feature Feature { get; set; }
		public DateTime Created { get; set; }
		public DateTime? Expires { get; set; }

		/// <summary>
		/// Non-nullable key, so every purchase belongs to exactly one device.
		/// </summary>
		public int DeviceId { get; set; }
		public Device Device { get; set; }
	}
}
