/*
 * Maps service-admin roles and permissions to labels, descriptions and availability checks, and
 * stores a user's roles as a comma-joined string of enum names in User.ServiceAdminRoles.
 * GetServiceAdminRoles parses that string back with ParseServiceAdminRoleString, and
 * GetServiceAdminPermissions(User) unions the permissions of each parsed role into one set.
 */
using System.Linq;

namespace Gardezo.NimbusCommon.Models
{
    public static class ServiceAdminRoleAndPermissionExtensions
    {
        public static string GetLabel(this ServiceAdminRole role)
        {
            switch (role)
            {
                case ServiceAdminRole.None:
                    return "None";
                case ServiceAdminRole.Administrator:
                    return "Administrator";
                default:
                    throw new System.ArgumentOutOfRangeException("Invalid ServiceAdminRole");
            }
        }

        public static bool GetIsAvailable(this ServiceAdminRole role)
        {
            // Viewer is the only defined role that yields false here.
            return (role == ServiceAdminRole.None || role == ServiceAdminRole.Administrator);
        }

        public static bool GetIsAvailable(this ServiceAdminPermission permission, Organization organization)
        {
            // The ordinal comparison relies on declaration order; with Query as the last value,
            // both View and Query need the organization to hold Super or Calibrator.
            return permission > ServiceAdminPermission.Query || organization.GetRoles().Contains(OrganizationRole.Super) || organization.GetRoles().Contains(OrganizationRole.Calibrator);
        }

        public static OrganizationRole ParseOrganizationAccessTypeString(string accessTypeString)
        {
            OrganizationRole accessType = OrganizationRole.Standard;
            // TryParse overwrites the initial Standard and returns false for null or empty input,
            // so those throw rather than defaulting.
            if (!System.Enum.TryParse(accessTypeString, out accessType))
            {
                throw new System.ArgumentOutOfRangeException("Invalid organization access type string");
            }
            return accessType;
        }

        public static ServiceAdminRole ParseServiceAdminRoleString(string roleString)
        {
            ServiceAdminRole serviceAdminRole = ServiceAdminRole.None;
            // Null, empty or whitespace input yields None instead of throwing, which lets empty
            // segments from a split still parse.
            if (!string.IsNullOrWhiteSpace(roleString) && !System.Enum.TryParse(roleString, out serviceAdminRole))
            {
                throw new System.ArgumentOutOfRangeException("Invalid service admin role string");
            }
            return serviceAdminRole;
        }

        public static System.Collections.Generic.ISet<ServiceAdminRole> GetServiceAdminRoles(this User user)
        {
            if (!string.IsNullOrWhiteSpace(user.ServiceAdminRoles))
            {
                // Duplicates collapse in the set, and an empty segment maps to None:
                // "Viewer,,Viewer" gives {Viewer, None}.
                return new System.Collections.Generic.HashSet<ServiceAdminRole>(user.ServiceAdminRoles.Split(',').Select(rs => ParseServiceAdminRoleString(rs)));
            }
            else
            {
                return new System.Collections.Generic.HashSet<ServiceAdminRole>();
            }
        }

        public static void SetServiceAdminRoles(this User user, System.Collections.Generic.ISet<ServiceAdminRole> roles)
        {
            // Writes enum names, not numbers, so GetServiceAdminRoles can read them back; an empty
            // set gives "", which reads back as an empty set.
            user.ServiceAdminRoles = string.Join(",", roles.Select(r => r.ToString()));
        }

        public static ServiceAdminPermission[] GetServiceAdminPermissions(this ServiceAdminRole role, System.Collections.Generic.ISet<OrganizationRole> organizationRole)
        {
            switch (role)
            {
                case ServiceAdminRole.Viewer:
                    return new ServiceAdminPermission[] { ServiceAdminPermission.View };
                case ServiceAdminRole.Administrator:
                    // Every defined permission, so new enum values reach Administrator
                    // automatically.
                    return System.Enum.GetValues(typeof(ServiceAdminPermission)).Cast<ServiceAdminPermission>().ToList().ToArray();
                default:
                    return new ServiceAdminPermission[] { };
            }
        }

        public static System.Collections.Generic.ISet<ServiceAdminPermission> GetServiceAdminPermissions(this User user)
        {
            // Example: stored "Viewer,Administrator" gives {View} and {View, Query}, merged to
            // {View, Query}.
            return new System.Collections.Generic.HashSet<ServiceAdminPermission>(user.GetServiceAdminRoles().SelectMany(r => r.GetServiceAdminPermissions(user.Organization.GetRoles())));
        }

        public static string GetShortDescription(this ServiceAdminPermission permission)
        {
            switch (permission)
            {
                case ServiceAdminPermission.View:
                    return "View basic service admin details";
                case ServiceAdminPermission.Query:
                    return "Query database for calibration data";
                default:
                    throw new System.ArgumentOutOfRangeException("Invalid ServiceAdminPermission");
            }
        }
    }

    /// <summary>
    /// Declaration order defines the ordinals that GetIsAvailable compares against Query.
    /// </summary>
    public enum ServiceAdminPermission
    {
        View, //can view the page, but doesn't get access to any other permission
        Query
    }

    public enum ServiceAdminRole
    {
        None,
        Viewer, //can only view the details, but no real permission
        /// <summary>
        /// None and Viewer keep ordinals 0 and 1; stored role strings use names, so this number
        /// does not appear in them.
        /// </summary>
        Administrator = 10
    }
}
