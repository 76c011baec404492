/*
 * Exercises the report model through tag find-and-replace, PDF output and item loading. Each test
 * clears the report from AppResources, records the 1x1 PNG with tags, then drives a
 * FindReplaceTagsViewModel or an item model and checks the tags, the written file or the item's
 * cleared fields.
 */
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.ViewModels;

namespace UnifyShared.Tests;

public class ReportTests
{
    // A 1x1 PNG.
    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    /// <summary>
    /// xUnit builds a new instance for each test, so App.Start runs before every test.
    /// </summary>
    public ReportTests() => App.Start();

    [Fact]
    public void RecordedItemsTagsAreFoundAndReplacedAndTheSiteReportIsPrinted()
    {
        var report = AppResources.ReportModel;
        report.Clear();
        report.RecordImage(Png, ".png", "north face", new[] { "sector-a", "antenna" }, null);
        report.RecordImage(Png, ".png", "south face", new[] { "Sector-A" }, null);

        // The padded, lower-case find text must match both "sector-a" and "Sector-A", which is why
        // MatchCount is 2.
        var findReplace = new FindReplaceTagsViewModel(report) { FindText = " sector-a ", ReplaceText = "sector-1", IgnoreCase = true };
        Assert.Equal(2, findReplace.MatchCount);
        Assert.True(findReplace.ReplaceCommand.CanExecute(null));
        findReplace.ReplaceCommand.Execute(null);

        // Both matched tags become "sector-1", so the distinct tags in use drop to two.
        Assert.Equal(new[] { "antenna", "sector-1" }, report.GetTagsInUse().OrderBy(t => t));

        // A new GUID for each run keeps output files under App.Root from clashing.
        var pdf = Path.Combine(App.Root, $"site-{Guid.NewGuid():N}.pdf");
        report.GenerateTestReport(pdf);
        var header = File.ReadAllBytes(pdf).Take(5).ToArray();
        Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(header));
    }

    [Fact]
    public void AnItemLoadedInPlaceOfAnImageShowsNoneOfTheImagesValues()
    {
        var report = AppResources.ReportModel;
        report.Clear();
        report.RecordImage(Png, ".png", "mast", new[] { "mast" }, null);
        var itemModel = Assert.Single(report.ItemModels);
        // A test whose plot was never drawn: no plot asset, and no state in this bundle.
        var test = new Gardezo.Report.Version2.Test(Guid.NewGuid(), new Dictionary<string, string>(), DateTime.UtcNow, null, "no plot", new string[0], Guid.NewGuid(), new List<Guid>());
        itemModel.Bundle.Report.Items.Add(test);

        // Loading the plotless test in place of the image must leave the image file names null and
        // the type descriptor empty.
        itemModel.LoadItem(test.ID);

        Assert.Null(itemModel.ImageFileName);
        Assert.Null(itemModel.ThumbnailFileName);
        Assert.Equal("", itemModel.TypeDescriptor);
    }

    [Fact]
    public void FindReplaceRefusesAReplacementThatOnlyChangesCaseWhenCaseIsIgnored()
    {
        var report = AppResources.ReportModel;
        report.Clear();
        report.RecordImage(Png, ".png", "mast", new[] { "Mast" }, null);

        var findReplace = new FindReplaceTagsViewModel(report) { FindText = "Mast", ReplaceText = "MAST", IgnoreCase = true };

        // With case ignored, "Mast" to "MAST" changes nothing, so the command is disabled; once
        // case matters it becomes a real change.
        Assert.False(findReplace.ReplaceCommand.CanExecute(null));
        findReplace.IgnoreCase = false;
        Assert.True(findReplace.ReplaceCommand.CanExecute(null));
    }
}
