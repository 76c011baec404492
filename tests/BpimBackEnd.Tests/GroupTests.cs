/*
 * Takes one instrument group through its life over the XML API. It adds the group with a name, a
 * mode and two instrument ids, then reads it back with getinstrumentgroups. It renames the group,
 * swaps one member and finally removes it, checking the list after each stage and the stored mode
 * in the server's configuration.
 */
using System.Xml.Linq;

namespace BpimBackEnd.Tests;

public class GroupTests : IClassFixture<BackEndFixture>
{
    private static readonly XNamespace NS = "http://www.instruments.example";
    private readonly BackEnd m_backEnd;

    public GroupTests(BackEndFixture fixture) => m_backEnd = fixture.BackEnd;

    [Fact]
    public async Task Instrument_group_is_added_renamed_changed_and_removed_over_the_api()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        string baseUrl = $"http://127.0.0.1:{m_backEnd.WebPort}/api/";
        var token = (string)XDocument.Parse(await http.GetStringAsync(baseUrl + "connect")).Descendants(NS + "Token").Single();
        async Task<XDocument> Api(string command) => XDocument.Parse(await http.GetStringAsync($"{baseUrl}{token}/{command}"));
        async Task<List<XElement>> Groups() => (await Api("getinstrumentgroups")).Descendants(NS + "AnalyzerGroup").ToList();

        // Arguments are positional: name, mode, then one Integer per instrument id; %20 is a
        // URL-encoded space.
        Assert.Empty((await Api("addinstrumentgroup?String=Line%20A&String=MultiBand&Integer=3&Integer=4")).Descendants(NS + "Status"));
        var group = Assert.Single(await Groups());
        // The group id is whatever the server assigned, read from GroupIndex rather than assumed.
        int id = (int)group.Attribute("GroupIndex")!;
        // Members come back as one space-separated string; removing 3 from "3 4" and adding 5
        // gives "4 5".
        Assert.Equal("3 4", (string)group.Element(NS + "Analyzers")!);
        Assert.Equal("MultiBand", m_backEnd.Server.SystemConfiguration.InstrumentGroups[id].GroupMode.ToString());

        await Api($"renameinstrumentgroup?String=Line%20B&Integer={id}");
        await Api($"removeinstrumentfromgroup?Integer={id}&Integer=3");
        await Api($"addinstrumenttogroup?Integer={id}&Integer=5");
        group = Assert.Single(await Groups());
        Assert.Equal("Line B", (string)group.Attribute("Name")!);
        Assert.Equal("4 5", (string)group.Element(NS + "Analyzers")!);

        await Api($"removeinstrumentgroup?Integer={id}");
        Assert.Empty(await Groups());
    }
}
