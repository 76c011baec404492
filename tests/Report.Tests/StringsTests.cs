/*
 * Checks translated strings: lookup by culture with a fallback, format arguments, the cultures a
 * catalogue knows, and time-zone lookup by either an IANA or a Windows ID.
 */
using System.Globalization;
using Gardezo.GettextSharp;
using Gardezo.Report;

namespace Report.Tests;

public class StringsTests
{
    [Fact]
    public void T_TranslatesFromCatalogue_AndFallsBackToDefaultCulture()
    {
        Assert.Equal("Site Test Report", Strings.T(CultureInfo.GetCultureInfo("en-US"), "Report_Title"));
        // fr-FR is expected to get the default culture's text, and a missing key comes back
        // unchanged.
        Assert.Equal("Site Test Report", Strings.T(CultureInfo.GetCultureInfo("fr-FR"), "Report_Title"));
        Assert.Equal("Page 2 of 5", Strings.T(CultureInfo.GetCultureInfo("en"), "Report_PageNumber", 2, 5));
        Assert.Equal("NoSuchKey", Strings.T(CultureInfo.GetCultureInfo("en"), "NoSuchKey"));
    }

    [Fact]
    public void CatalogManager_KnowsItsCultures_AndReadsFormatTemplates()
    {
        var manager = new CatalogManager("Strings", typeof(Strings).Assembly, "Resources", "{{culture}}.{{name}}.po", "en");
        Assert.True(manager.IsSupportedCulture(CultureInfo.GetCultureInfo("en-GB")));
        Assert.False(manager.IsSupportedCulture(CultureInfo.GetCultureInfo("de-DE")));
        // GetString returns the template with {0} still unfilled.
        Assert.Equal("IM{0} Frequency", manager.GetString(CultureInfo.GetCultureInfo("en"), "IMFrequency"));
    }

    [Fact]
    public void DateTimeUtil_FindsIanaAndWindowsZones_InEmbeddedDatabase()
    {
        Assert.Equal("Europe/London", DateTimeUtil.GetTimeZoneFromID("Europe/London").Id);
        Assert.Equal("Europe/London", DateTimeUtil.GetTimeZoneFromID("GMT Standard Time").Id);
        // An unknown ID returns null rather than throwing.
        Assert.Null(DateTimeUtil.GetTimeZoneFromID("Nowhere/Special"));
    }
}
