/*
 * Stores one submitted service request: who sent it, when, and the request body kept as a JSON
 * string.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Gardezo.NimbusCommon.Models
{
	public class ServiceRequestRecord
	{
		public int Id { get; set; }
		public DateTime Created { get; set; }
		public string FullName { get; set; }
		public string Email { get; set; }
		public string Company { get; set; }
		public string ServiceRequestJson { get; set; }
	}
}
