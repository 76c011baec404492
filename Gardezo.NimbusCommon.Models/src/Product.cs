/*
 * Describes a product model with its devices, documents and the organizations linked to it.
 */
using System.Collections.Generic;

namespace Gardezo.NimbusCommon.Models
{
	public class Product
	{
		public int Id { get; set; }
		public string Model { get; set; }
		/// <summary>
		/// New instances start public unless set otherwise.
		/// </summary>
		public bool IsPublic { get; set; } = true;
		public List<Device>? Devices { get; set; }
		public List<ProductDocument> Documents { get; set; }
		public List<Organization>? Organizations { get; set; }
	}
}
