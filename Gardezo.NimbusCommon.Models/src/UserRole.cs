/*
 * Works out permissions from role strings. User and UserInvitation store comma-separated UserRole
 * names, and Organization stores comma-separated OrganizationRole names; each GetRoles parses
 * these into sets. GetPermissions then expands each user role into permissions, where some grants
 * depend on the organization's Calibrator or Super role, and unions the results.
 * CheckNotificationPermission relies on that union, and the GetIsAvailable methods apply the same
 * organization-role rules to single roles and permissions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardezo.NimbusCommon.Models
{
	public enum UserRole
	{
		Field,
		Lead,
		Purchasing,
		Finance,
		GardezoSales,
		GardezoService,
		Administrator
	}

	public static class UserRoleAndPermissionExtensions
	{
		/// <summary>
		/// Display names only: GardezoSales shows as "Sales" and GardezoService as "Service", while
		/// stored strings use the enum names. An undefined value throws.
		/// </summary>
		public static string GetName(this UserRole role)
		{
			return role switch
			{
				UserRole.Field => "Field",
				UserRole.Lead => "Lead",
				UserRole.Purchasing => "Purchasing",
				UserRole.Finance => "Finance",
				UserRole.GardezoSales => "Sales",
				UserRole.GardezoService => "Service",
				UserRole.Administrator => "Administrator",
				_ => throw new ArgumentOutOfRangeException(nameof(role), role, "Invalid UserRole"),
			};
		}

		/// <summary>
		/// Purchasing and Finance reach the default arm, so they return false for any organization
		/// roles; the Gardezo roles need Super.
		/// </summary>
		public static bool GetIsAvailable(
			this UserRole userRole,
			ISet<OrganizationRole> organizationRoles)
		{
			return userRole switch
			{
				UserRole.Field or UserRole.Lead or UserRole.Administrator => true,
				UserRole.GardezoSales or UserRole.GardezoService => organizationRoles.Contains(OrganizationRole.Super),
				_ => false
			};
		}

		/// <summary>
		/// Follows the Administrator rules in GetPermissions: calibration tools need Calibrator or
		/// Super, the four Super-only permissions need Super, and everything else is available.
		/// </summary>
		public static bool GetIsAvailable(
			this UserPermission permission,
			ISet<OrganizationRole> organizationRoles
		) {
			return permission switch
			{
				UserPermission.UseCalibrationTools => organizationRoles.Contains(OrganizationRole.Super) || organizationRoles.Contains(OrganizationRole.Calibrator),
				UserPermission.UseDiagnosticTools or UserPermission.UseSalesPortal or UserPermission.UseServicePortal or UserPermission.UploadDocuments => organizationRoles.Contains(OrganizationRole.Super),
				_ => true,
			};
		}

		/// <summary>
		/// Enum.TryParse here is case-sensitive and also accepts numeric strings; failure throws,
		/// which GetRoles catches to fall back.
		/// </summary>
		public static OrganizationRole ParseOrganizationRole(string roleId)
		{
			if (!Enum.TryParse(roleId, out OrganizationRole role))
			{
				throw new ArgumentOutOfRangeException(nameof(roleId), roleId, "Invalid OrganizationRole");
			}
			return role;
		}

		public static UserRole ParseUserRole(string roleId)
		{
			if (!Enum.TryParse(roleId, out UserRole role))
			{
				throw new ArgumentOutOfRangeException(nameof(roleId), roleId, "Invalid UserRole");
			}
			return role;
		}
		/// <summary>
		/// Blank storage gives {Standard}. One bad entry discards the whole string, e.g.
		/// "Super,Bogus" → {Standard}, because the throw lands in the catch.
		/// </summary>
		public static HashSet<OrganizationRole> GetRoles(this Organization organization)
		{
			if (string.IsNullOrWhiteSpace(organization.Roles))
			{
				return [ OrganizationRole.Standard ];
			}
			try
			{
				return organization.Roles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
					.Select(ParseOrganizationRole)
					.ToHashSet();
			}
			catch
			{
				return [ OrganizationRole.Standard ];
			}
		}

		/// <summary>
		/// Blank storage gives an empty set. Entries are trimmed, so "Lead, Finance" parses, but
		/// one invalid entry empties the result, e.g. "Lead,Nope" → {}.
		/// </summary>
		public static HashSet<UserRole> GetRoles(this User user)
		{
			if (string.IsNullOrWhiteSpace(user.Roles))
			{
				return [];
			}
			try
			{
				return user.Roles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
					.Select(ParseUserRole)
					.ToHashSet();
			}
			catch
			{
				return [];
			}
		}

		/// <summary>
		/// Joins enum names, e.g. {Field, Lead} → "Field,Lead", which GetRoles reads back; an empty
		/// set stores "", read back as no roles.
		/// </summary>
		public static void SetRoles(this User user, ISet<UserRole> roles)
		{
			user.Roles = string.Join(',', roles);
		}

		/// <summary>
		/// Same parsing and fallback as the User overload.
		/// </summary>
		public static HashSet<UserRole> GetRoles(this UserInvitation user)
		{
			if (string.IsNullOrWhiteSpace(user.Roles))
			{
				return [];
			}
			try
			{
				return user.Roles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
					.Select(ParseUserRole)
					.ToHashSet();
			}
			catch
			{
				return [];
			}
		}

		public static void SetRoles(this UserInvitation user, ISet<UserRole> roles)
		{
			user.Roles = string.Join(',', roles);
		}

		/// <summary>
		/// Gives the permissions for a single role, adjusted by the organization's roles; an
		/// undefined role value hits default and gets none.
		/// </summary>
		public static List<UserPermission> GetPermissions(this UserRole userRole, ISet<OrganizationRole> organizationRoles)
		{
			// Shared by the Lead and Administrator arms, which build lists conditionally; the
			// other arms return fixed lists.
			List<UserPermission> permissions;
			switch (userRole)
			{
				default:
					return [];
				case UserRole.Field:
					return [
						UserPermission.ViewDevices,
				];
				case UserRole.Lead:
					permissions = [
						UserPermission.ViewDevices,
						UserPermission.RegisterUnregisterDevices,
						UserPermission.ViewUsers,
						UserPermission.PerformCalibrations,
				];
					// Calibration tools come with Calibrator or Super, but diagnostic tools only
					// with Super.
					if (organizationRoles.Contains(OrganizationRole.Calibrator) || organizationRoles.Contains(OrganizationRole.Super))
					{
						permissions.Add(UserPermission.UseCalibrationTools);
					}
					if (organizationRoles.Contains(OrganizationRole.Super))
					{
						permissions.Add(UserPermission.UseDiagnosticTools);
					}
					return permissions;
				case UserRole.Purchasing:
					return [
						UserPermission.ViewDevices,
						UserPermission.RegisterUnregisterDevices,
						UserPermission.PurchaseAddOns,
						UserPermission.RequestCancelDeviceService,
						UserPermission.ViewUsers,
				];
				case UserRole.Finance:
					return [
						UserPermission.ViewBilling,
						UserPermission.ChangePaymentMethod,
						UserPermission.ViewUsers,
				];
				case UserRole.GardezoSales:
					return [
						UserPermission.UseSalesPortal
				];
				case UserRole.GardezoService:
					return [
						UserPermission.UseServicePortal
				];
				case UserRole.Administrator:
					// Starts from every UserPermission value (18) and strips the Super-only ones:
					// a Calibrator organization keeps 14, a Standard-only one 13, and a Super
					// organization all 18.
					permissions = Enum.GetValues(typeof(UserPermission)).Cast<UserPermission>().ToList();
					if (!organizationRoles.Contains(OrganizationRole.Super))
					{
						permissions.Remove(UserPermission.UseDiagnosticTools);
						permissions.Remove(UserPermission.UseSalesPortal);
						permissions.Remove(UserPermission.UseServicePortal);
						permissions.Remove(UserPermission.UploadDocuments);
						if (!organizationRoles.Contains(OrganizationRole.Calibrator))
						{
							permissions.Remove(UserPermission.UseCalibrationTools);
						}
					}
					return permissions;
			}
		}

		/// <summary>
		/// Unions permissions across all of the user's roles, e.g. Field plus Finance →
		/// ViewDevices, ViewBilling, ChangePaymentMethod, ViewUsers. Both the roles and the
		/// organization roles are parsed again on each call.
		/// </summary>
		public static ISet<UserPermission> GetPermissions(this User user)
		{
			var organizationRoles = user.Organization.GetRoles();
			return user.GetRoles().SelectMany(r => r.GetPermissions(organizationRoles)).ToHashSet();
		}

		/// <summary>
		/// Same union for an invitation; it reads invitation.Organization, so the organization must
		/// be present.
		/// </summary>
		public static ISet<UserPermission> GetPermissions(this UserInvitation invitation)
		{
			var organizationRoles = invitation.Organization.GetRoles();
			return invitation.GetRoles().SelectMany(r => r.GetPermissions(organizationRoles)).ToHashSet();
		}

		/// <summary>
		/// A user may always see their own notification. Others' notifications are allowed only for
		/// the four calibration and service types, and only with RequestCancelDeviceService. The
		/// ownership test runs first, so permissions are computed only when it fails.
		/// </summary>
		public static bool CheckNotificationPermission(this User user, Notification notification)
		{
			return notification.UserId == user.Id || (notification.Type switch
			{
				NotificationType.CalibrationDue or NotificationType.ServicePlanned or NotificationType.ServiceComplete or NotificationType.CalibrationWarning =>
					user.GetPermissions().Contains(UserPermission.RequestCancelDeviceService),
				_ => false,
			});
		}

		/// <summary>
		/// One-line UI description per permission; an undefined value throws.
		/// </summary>
		public static string GetShortDescription(this UserPermission permission)
		{
			return permission switch
			{
				UserPermission.ManageUsers => "Invite users and manage user accounts",
				UserPermission.ChangeCompanySettings => "Change company settings",
				UserPermission.DeleteCompany => "Delete company account",
				UserPermission.ViewBilling => "View billing details",
				UserPermission.ChangePaymentMethod => "Change payment method",
				UserPermission.ViewDevices => "View device details",
				UserPermission.RegisterUnregisterDevices => "Register/unregister devices",
				UserPermission.PurchaseAddOns => "Purchase device addons",
				UserPermission.RequestCancelDeviceService => "Request/cancel device service",
				UserPermission.ViewUsers => "View all user accounts",
				UserPermission.AcceptLegalTerms => "Accept legal agreements on behalf of the company",
				UserPermission.PerformCalibrations => "Extend effective calibration period using ACE service",
				UserPermission.UseCalibrationTools => "Use the calibration utilities",
				UserPermission.UseDiagnosticTools => "Use the diagnostic utilities",
				UserPermission.UseSalesPortal => "Use the sales portal",
				UserPermission.UseServicePortal => "Use the service portal",
				UserPermission.UploadDocuments => "Upload documents",
				UserPermission.BetaTester => "Use beta software features",
				_ => throw new ArgumentOutOfRangeException(nameof(permission), permission, "Invalid UserPermission"),
			};
		}
	}

	/// <summary>
	/// Administrators receive every member through Enum.GetValues, so a new member here is granted
	/// to them unless removed in that arm, and GetShortDescription throws for it until it gets its
	/// own arm.
	/// </summary>
	public enum UserPermission
	{
		ManageUsers,
		ChangeCompanySettings,
		DeleteCompany,
		ViewBilling,
		ChangePaymentMethod,
		ViewDevices,
		RegisterUnregisterDevices,
		PurchaseAddOns,
		RequestCancelDeviceService,
		ViewUsers,
		AcceptLegalTerms,
		PerformCalibrations,
		UseCalibrationTools,
		UseDiagnosticTools,
		UseSalesPortal,
		UseServicePortal,
		UploadDocuments,
		BetaTester
	}
}
