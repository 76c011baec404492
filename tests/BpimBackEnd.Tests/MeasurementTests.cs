/*
 * Drives one measurement through the HTTP XML API of the shared back end. It gets a token from
 * connect and sets band and product with single GET commands. It posts a batch of three
 * transmitter commands, sends a trigger, then reads the IM power and the last sample. Each reply
 * is parsed with XDocument, and a Status element in a response is what these assertions treat as
 * an error report.
 */
using System.Text;
using System.Xml.Linq;

namespace BpimBackEnd.Tests;

/// <summary>
/// A measurement over the XML API on a simulated iBA (needs Configuration/State/000-iBA-*.xml).
/// </summary>
public class MeasurementTests : IClassFixture<BackEndFixture>
{
    private static readonly XNamespace NS = "http://www.instruments.example";
    private readonly BackEnd m_backEnd;

    public MeasurementTests(BackEndFixture fixture) => m_backEnd = fixture.BackEnd;

    [Fact]
    public async Task Batch_of_tx_settings_then_trigger_gives_an_im_power_from_the_simulated_transceiver()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        string baseUrl = $"http://127.0.0.1:{m_backEnd.WebPort}/api/";
        // Every later command URL carries this token as the path segment right after api/.
        var token = (string)XDocument.Parse(await http.GetStringAsync(baseUrl + "connect")).Descendants(NS + "Token").Single();
        // Sends one command as a GET and returns its single Response element; Single throws if
        // there is none or more than one.
        async Task<XElement> Get(string command) => XDocument.Parse(await http.GetStringAsync($"{baseUrl}{token}/{command}")).Descendants(NS + "Response").Single();

        Assert.Null((await Get("setmeasband?Integer=3")).Element(NS + "Status"));   // SIM iBA-1800A
        Assert.Null((await Get("setproducts?String=IM3L")).Element(NS + "Status"));
        var batch = new XDocument(new XElement(NS + "PIM", new XElement(NS + "Commands", new XAttribute("Token", token),
            new XElement(NS + "Command", new XAttribute("Action", "settxpower"), new XElement(NS + "Double", 40), new XElement(NS + "Double", 41)),
            new XElement(NS + "Command", new XAttribute("Action", "settxfreqs"), new XElement(NS + "Double", 1810), new XElement(NS + "Double", 1870)),
            new XElement(NS + "Command", new XAttribute("Action", "settxon"), new XElement(NS + "Boolean", true), new XElement(NS + "Boolean", true)))));
        // The batch goes as one application/xml POST to the bare api/ URL, with the token carried
        // as an attribute of Commands rather than in the path.
        var reply = XDocument.Parse(await (await http.PostAsync(baseUrl, new StringContent(batch.ToString(), Encoding.UTF8, "application/xml"))).Content.ReadAsStringAsync());
        // The reply holds one Response per command, in the order the commands were sent.
        Assert.Equal(["settxpower", "settxfreqs", "settxon"], reply.Descendants(NS + "Response").Select(r => (string)r.Attribute("Action")!));
        // No Status anywhere in the batch reply means none of the three commands reported an
        // error.
        Assert.Empty(reply.Descendants(NS + "Status"));

        Assert.Null((await Get("settrigger")).Element(NS + "Status"));
        double im = (double)(await Get("getimpower")).Element(NS + "Double")!;
        // The simulated IM power must lie between -190 and 0 inclusive.
        Assert.InRange(im, -190, 0);
        var sample = (await Get("getsamples")).Descendants(NS + "Sample").Last();
        // TX1 power is the first value of settxpower, and TX2 frequency below is the second value
        // of settxfreqs, so the batch settings reached the sample.
        Assert.Equal(40, (double)sample.Element(NS + "TX1")!.Attribute("Power_dBm")!);
        Assert.Equal(1870, (double)sample.Element(NS + "TX2")!.Attribute("Frequency")!);
        Assert.Equal(1750, (double)sample.Element(NS + "IM")!.Attribute("Frequency")!);   // 2 x 1810 - 1870
    }
}
