/*
 * Checks how Identity restores a saved sign-in from JSON and how it treats stale or incomplete
 * ones. Saved builds the stored form with a chosen lastUpdate. After FromJson the identity runs a
 * background update that can change its state on another thread, so the tests poll or wait before
 * checking.
 */
using System.ComponentModel;
using Gardezo.NimbusCommon.Models;
using Gardezo.UtilityCommon;
using Newtonsoft.Json.Linq;

namespace Utility.Tests;

public class IdentityTests
{
    // Not a JWT: the background update fails before it reaches the portal, as when offline.
    private static string Saved(DateTime lastUpdate) => new JObject(new JProperty("identity", new JObject(
        new JProperty("accessToken", "saved-token"),
        new JProperty("refreshToken", "saved-refresh"),
        new JProperty("userId", 12),
        new JProperty("userName", "ana"),
        new JProperty("fullName", "Ana Field"),
        new JProperty("organisationId", 3),
        new JProperty("organisationName", "Field Co"),
        new JProperty("availableFeatures", new JArray("ChannelPower", "Transmission", "NoSuchFeature")),
        new JProperty("userFeatures", new JArray("ChannelPower")),
        new JProperty("userPermissions", new JArray("ManageUsers")),
        new JProperty("devicePreviewFeatures", new JObject(new JProperty("SN1", new JArray("Transmission")))),
        new JProperty("devicePurchasedFeatures", new JObject(new JProperty("SN1", new JArray("ChannelPower")))),
        new JProperty("appVersions", new JObject(new JProperty("PimServer", "2.4.0"))),
        new JProperty("lastUpdate", lastUpdate)))).ToString();

    /// <summary>
    /// Polls every 20 ms for up to ten seconds, then checks once more, so a condition that turns
    /// true at the deadline still counts.
    /// </summary>
    private static bool WaitFor(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < until) Thread.Sleep(20);
        return condition();
    }

    [Fact]
    public void Saved_identity_round_trips_through_json()
    {
        var identity = Identity.FromJson(Saved(DateTime.UtcNow.AddDays(-1)));
        var again = Identity.FromJson(identity.ToJson());

        Assert.Equal(Identity.IdentityState.SignedIn, again.State);
        Assert.Equal("saved-token", again.AccessToken);
        Assert.Equal(12, again.UserId);
        Assert.Equal("Field Co", again.OrganisationName);
        // NoSuchFeature is not a Feature member and is expected to be dropped. Sorting makes the
        // check independent of stored order.
        Assert.Equal(new[] { Feature.ChannelPower, Feature.Transmission }, again.AvailableFeatures.OrderBy(f => f));
        Assert.Equal(new[] { UserPermission.ManageUsers }, again.UserPermissions);
        Assert.Equal(new[] { Feature.ChannelPower }, again.DevicePurchasedFeatures["SN1"]);
        // The single saved entry is expected to come back with its minimum version intact.
        Assert.Equal("2.4.0", Assert.Single(again.AppVersions).MinimumVersion);
    }

    [Fact]
    public void Session_not_refreshed_for_over_31_days_is_signed_out()
    {
        // 32 days is past the 31-day limit in the test name, so the identity must end signed out
        // with token and features cleared.
        var stale = Identity.FromJson(Saved(DateTime.UtcNow.AddDays(-32)));
        Assert.True(WaitFor(() => stale.State == Identity.IdentityState.SignedOut));
        Assert.Null(stale.AccessToken);
        Assert.Empty(stale.UserFeatures);
        Assert.Empty(stale.DevicePurchasedFeatures);

        var recent = Identity.FromJson(Saved(DateTime.UtcNow.AddDays(-30)));
        var notified = new ManualResetEventSlim();
        // Waits up to ten seconds for a change notification with an empty property name. If none
        // comes, the identity must already be signed in.
        recent.PropertyChanged += (_, e) => { if (e.PropertyName == string.Empty) notified.Set(); };
        Assert.True(notified.Wait(TimeSpan.FromSeconds(10)) || recent.State == Identity.IdentityState.SignedIn);
        Assert.Equal(Identity.IdentityState.SignedIn, recent.State);
        Assert.Equal("saved-token", recent.AccessToken);
    }

    [Fact]
    public void Saved_identity_without_user_or_organisation_is_cleared()
    {
        var json = JObject.Parse(Saved(DateTime.UtcNow));
        // Removing the organisation id makes the saved identity incomplete, so it must be cleared
        // the same way as a stale one.
        json["identity"]!["organisationId"] = null;
        var identity = Identity.FromJson(json.ToString());
        Assert.True(WaitFor(() => identity.State == Identity.IdentityState.SignedOut && identity.AccessToken == null));
    }
}
