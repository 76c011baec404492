/*
 * Describes an application user: identity, contact details, comma-separated roles, organization
 * membership and the user's related records.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Gardezo.NimbusCommon.Models
{
	public class User
	{
		public int Id { get; set; }
		public string AuthId { get; set; }

		public string Name { get; set; }
		public string Email { get; set; }
		public bool IsNotificationEmailsDisabled { get; set; }
		/// <summary>
		/// Comma-separated UserRole names, read by GetRoles and written by SetRoles; a blank or
		/// partly invalid string reads back as no roles.
		/// </summary>
		public string Roles { get; set; }
		public string ServiceAdminRoles { get; set; }
		public bool Removed { get; set; }
		public int OrganizationId { get; set; }
		/// <summary>
		/// GetPermissions dereferences this navigation, so it must be loaded before permissions are
		/// checked.
		/// </summary>
		public Organization Organization { get; set; }
		public List<DeviceRegistration> LastUsedDevices { get; set; }
		public List<UserInvitation>? UserInvitations { get; set; }
		public List<Notification> Notifications { get; set; }
		public List<EmailChangeRequest>? EmailChangeRequests { get; set; }
		public List<PimPalVerification>? PimPalVerifications { get; set; }
		public List<Heal>? Heals { get; set; }
	}
}
