/*
 * Pins down the rules on the shared model classes. Tests cover which features can be bought, at
 * what price and whether a licence is needed. They also cover which device models and organization
 * preview groups unlock features, and how calibration due and warning dates follow from a device's
 * model and calibration date. Other tests turn comma-separated role strings on users and
 * organizations into permission sets. All tests build plain objects in memory and call their
 * methods.
 */
using Gardezo.NimbusCommon.Models;

namespace NimbusCommon.Tests;

public class FeatureTests
{
    [Fact]
    public void PurchasableFeatures_HavePrice_AndOnlyMultiIbaNeedsLicence()
    {
        Assert.True(Feature.PimFinder.CheckPurchasable());
        Assert.Equal(1000, Feature.PimFinder.GetUnitPrice());
        Assert.Equal(50000, Feature.MultiIbaTesting.GetUnitPrice());
        Assert.True(Feature.MultiIbaTesting.RequiresLicense());
        Assert.False(Feature.ChannelPower.RequiresLicense());
        Assert.False(Feature.Theremin.CheckPurchasable());
        // A feature that cannot be purchased has no unit price; asking for one throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => Feature.Theremin.GetUnitPrice());
    }

    [Fact]
    public void FeatureAvailability_FollowsModelSeriesAndPreviewGroups()
    {
        // Availability follows from the model string: iVA-2 gets ChannelPower and iBA-B does not,
        // while iBA-B gets MultiIbaTesting.
        var iva = new Device { Model = "iVA-2" };
        var iba = new Device { Model = "iBA-B" };
        Assert.True(Feature.ChannelPower.CheckDeviceAvailability(iva));
        Assert.False(Feature.ChannelPower.CheckDeviceAvailability(iba));
        Assert.True(Feature.MultiIbaTesting.CheckDeviceAvailability(iba));

        var org = new Organization();
        org.SetPreviewGroups(new HashSet<PreviewGroup> { PreviewGroup.PimFinder, PreviewGroup.Theremin });
        // SetPreviewGroups stores the set as a comma-separated string without spaces.
        Assert.Equal("PimFinder,Theremin", org.PreviewGroups);
        // PimFinder is included through the preview group, while ChannelPower is not included for
        // this organization even though the iVA can use it.
        Assert.True(Feature.PimFinder.GetIsIncluded(iva, org));
        Assert.False(Feature.ChannelPower.GetIsIncluded(iva, org));
        // The same groups split into user-level preview features, here Theremin, and device-level
        // ones, here PimFinder.
        Assert.Equal(new[] { Feature.Theremin }, org.GetUserPreviewFeatures());
        Assert.Equal(new[] { Feature.PimFinder }, org.GetDevicePreviewFeatures());
    }
}

public class CalibrationRuleTests
{
    [Fact]
    public void DueAndWarningDates_FollowCalibrationDate_ExceptForFamiliesWithoutInterval()
    {
        var cal = new DateTime(2025, 1, 15);
        var iba = new Device { Model = "iBA-A", CalibrationDate = cal };

        // For iBA-A the due date is one year and the warning date nine months after the
        // calibration date.
        Assert.Equal(cal.AddYears(1), iba.GetCalibrationDueDate());
        Assert.Equal(cal.AddMonths(9), iba.GetCalibrationWarningDate());
        Assert.True(iba.RequiresCalibrationDueWarning());
        // Without a CalibrationDate there is no due date.
        Assert.Null(new Device { Model = "iBA-A" }.GetCalibrationDueDate());

        var rtf = new Device { Model = "RTF-1", CalibrationDate = cal };
        // RTF counts as a valid model for a due date, yet a calibration date gives it neither a
        // due date nor a warning.
        Assert.Null(rtf.GetCalibrationDueDate());
        Assert.Null(rtf.GetCalibrationWarningDate());
        Assert.False(rtf.RequiresCalibrationDueWarning());
        Assert.True(rtf.IsValidModelForCalibrationDueDate());
        Assert.False(new Device { Model = "iVA-2" }.IsValidModelForCalibrationDueDate());
    }

    [Fact]
    public void ModelSeries_DecidesRegistrationAndDescription()
    {
        // A model string beginning with a dash maps to the series "---".
        Assert.Equal("---", new Device { Model = "-X" }.GetModelSeries());
        Assert.True(new Device { Model = "SI" }.CanBeRegistered());
        // "SI" may be registered, but the lower-case "iva-1" may not.
        Assert.False(new Device { Model = "iva-1" }.CanBeRegistered());
        Assert.Equal("/device-image-iBA-C.png", new Device { Model = "iBA-C" }.GetModelPhoto());
        // iBA-E has no image of its own and falls back to the not-available picture.
        Assert.Equal("/device-image-not-available.png", new Device { Model = "iBA-E" }.GetModelPhoto());
    }
}

public class RoleAndPermissionTests
{
    private static User MakeUser(string roles, string orgRoles) =>
        new() { Roles = roles, Organization = new Organization { Roles = orgRoles } };

    [Fact]
    public void UserPermissions_MergeRoles_AndRestrictedOnesNeedSuperOrCalibratorOrganization()
    {
        // Role names are split on commas and may have spaces after them; "Field, Lead" merges both
        // roles' permissions.
        var lead = MakeUser("Field, Lead", "Standard").GetPermissions();
        Assert.Contains(UserPermission.PerformCalibrations, lead);
        Assert.DoesNotContain(UserPermission.UseCalibrationTools, lead);

        // UseCalibrationTools and UseDiagnosticTools need a Calibrator or Super organization on
        // top of the user role.
        Assert.Contains(UserPermission.UseCalibrationTools, MakeUser("Lead", "Calibrator").GetPermissions());
        Assert.Contains(UserPermission.UseDiagnosticTools, MakeUser("Lead", "Super").GetPermissions());

        var admin = MakeUser("Administrator", "Calibrator").GetPermissions();
        Assert.Contains(UserPermission.ManageUsers, admin);
        Assert.Contains(UserPermission.UseCalibrationTools, admin);
        Assert.DoesNotContain(UserPermission.UseSalesPortal, admin);
        // Administrator in a Super organization receives every UserPermission value.
        Assert.Equal(Enum.GetValues<UserPermission>().Length, MakeUser("Administrator", "Super").GetPermissions().Count);

        // A single unknown role name empties the whole permission set instead of being skipped.
        Assert.Empty(MakeUser("Field,Bogus", "Super").GetPermissions());
        // For an organization an unknown name instead leaves Standard alone.
        Assert.Equal(new[] { OrganizationRole.Standard }, new Organization { Roles = "Super,Nope" }.GetRoles());
    }

    [Fact]
    public void NotificationPermission_OwnerOrServiceRequester()
    {
        var field = MakeUser("Field", "Standard");
        field.Id = 1;
        var purchasing = MakeUser("Purchasing", "Standard");
        purchasing.Id = 2;
        var due = new Notification { UserId = 1, Type = NotificationType.CalibrationDue };

        // The owner, whose Id matches UserId, may see the notification. Purchasing, who is not the
        // owner, may see CalibrationDue but not WeeklySchedule.
        Assert.True(field.CheckNotificationPermission(due));
        Assert.True(purchasing.CheckNotificationPermission(due));
        Assert.False(purchasing.CheckNotificationPermission(new Notification { UserId = 1, Type = NotificationType.WeeklySchedule }));
    }

    [Fact]
    public void ServiceAdminRoles_RoundTripThroughUser_AndGrantPermissions()
    {
        var user = MakeUser("", "Super");
        user.SetServiceAdminRoles(new HashSet<ServiceAdminRole> { ServiceAdminRole.Administrator });

        // The role set is stored as a comma-separated string and reads back as the same single
        // role.
        Assert.Equal("Administrator", user.ServiceAdminRoles);
        Assert.Equal(new[] { ServiceAdminRole.Administrator }, user.GetServiceAdminRoles());
        // Administrator grants exactly View and Query.
        Assert.Equal(new[] { ServiceAdminPermission.View, ServiceAdminPermission.Query }, user.GetServiceAdminPermissions().OrderBy(p => p));
        user.ServiceAdminRoles = "Viewer,Boss";
        // An unknown service-admin role name makes GetServiceAdminRoles throw, unlike user roles,
        // which yield an empty set.
        Assert.Throws<ArgumentOutOfRangeException>(() => user.GetServiceAdminRoles());
    }
}
