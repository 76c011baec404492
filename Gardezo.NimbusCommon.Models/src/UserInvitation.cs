/*
 * Holds a pending invitation: invitee email, message, token, roles to grant, optional credit
 * settings, the referring user and the target organization.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Gardezo.NimbusCommon.Models
{
	public class UserInvitation
	{
		public int Id { get; set; }

		public string Email { get; set; }
		public string Message { get; set; }
		public string Token { get; set; }
		public DateTime Created { get; set; }
		/// <summary>
		/// Same comma-separated UserRole format as User.Roles, read and written by the same
		/// extension methods.
		/// </summary>
		public string Roles { get; set; }

		public string? NavId { get; set; }
		public decimal? NavCreditLimit { get; set; }
		public decimal? NavCreditThreshold { get; set; }

		public int? ReferrerId { get; set; }
		public User? Referrer { get; set; }

		/// <summary>
		/// Optional here, yet GetPermissions(UserInvitation) reads Organization.Roles, so that call
		/// needs the organization loaded.
		/// </summary>
		public int? OrganizationId { get; set; }
		public Organization? Organization { get; set; }
	}
}
