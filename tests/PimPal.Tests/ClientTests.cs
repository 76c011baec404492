/*
 * Tests the PimPal HTTP client against a LoopbackHttpServer that returns one canned status and
 * body. Each test checks the method, path, headers and body the client sent. It also checks how
 * replies are parsed into results, and how error replies become exceptions.
 */
using System.Text.Json;
using Gardezo.PimPalClient;

namespace PimPal.Tests;

public class ClientTests
{
    [Fact]
    public async Task VerifyCalibration_PatchesOperationWithAuthHeaders_AndParsesVerification()
    {
        using var server = new LoopbackHttpServer(200,
            "[{\"Id\":7,\"NewCalDate\":\"2026-01-02T00:00:00Z\",\"NewCalDueDate\":\"2027-01-02T00:00:00Z\"," +
            "\"Cost\":12.5,\"ResultCode\":6,\"Signature\":\"sig\",\"CalibrationEventId\":9}]");
        var client = new Client(server.BaseUrl) { SecretKey = "key1", AccessToken = "tok" };
        // Changing the key after construction must change the header sent, so the key is read when
        // the request is made.
        client.SecretKey = "key2";

        var v = await client.VerifyCalibration("SN1", new DateTime(2025, 1, 2, 0, 0, 0, DateTimeKind.Utc),
            new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc), null, "App", "1.2");

        Assert.Equal("PATCH", server.Method);
        Assert.Equal("/api/viewmodels/pimpal", server.PathAndQuery);
        Assert.Equal("key2", server.Headers!["Secret-Key"]);
        Assert.Equal("Bearer tok", server.Headers["Authorization"]);
        // The body is a JSON array of operations; only the first is checked.
        var op = JsonDocument.Parse(server.BodyText).RootElement[0];
        Assert.Equal("Verify", op.GetProperty("op").GetString());
        Assert.Equal("/VerifyCalibration", op.GetProperty("path").GetString());
        Assert.Equal("SN1", op.GetProperty("SerialNumber").GetString());
        Assert.Equal(JsonValueKind.Null, op.GetProperty("CalEventId").ValueKind);

        Assert.Equal(7, v.Id);
        // DateTime equality ignores Kind, so the next line checks separately that the due date was
        // parsed as UTC.
        Assert.Equal(new DateTime(2027, 1, 2), v.NewCalDueDate);
        Assert.Equal(DateTimeKind.Utc, v.NewCalDueDate.Kind);
        Assert.Equal(12.5m, v.Cost);
        // A result code of 6 in the reply parses as these two flags together.
        Assert.Equal(VerificationResultCode.NoiseFloorError | VerificationResultCode.ResidualError, v.ResultCode);
        Assert.Equal("sig", v.Signature);
        Assert.Equal(9, v.CalibrationEventId);
    }

    [Fact]
    public async Task VerifyCalibration_ExplicitFailure_ThrowsServerMessage()
    {
        using var server = new LoopbackHttpServer(200, "[{\"Success\":false,\"Message\":\"Device unknown\"}]");
        var client = new Client(server.BaseUrl);

        // An explicit Success of false becomes a plain Exception carrying the server's Message.
        var e = await Assert.ThrowsAsync<Exception>(() =>
            client.VerifyCalibration("SN1", DateTime.UtcNow, DateTime.UtcNow, 3, "App", "1"));
        Assert.Equal("Device unknown", e.Message);
        // No SecretKey was set, so no Secret-Key header is sent, and the header lookup gives null.
        Assert.Null(server.Headers!["Secret-Key"]);
    }

    [Fact]
    public async Task PostFieldVerification_SendsWholeCollection_AndErrorObjectBecomesVerificationException()
    {
        // A top-level error object becomes a VerificationException with the reason and message
        // split out.
        using var server = new LoopbackHttpServer(200, "{\"error\":{\"reason\":\"Payment\",\"message\":\"Card declined\"}}");
        var client = new Client(server.BaseUrl);
        var collection = new ResultCollection(new Result[] { new NoiseFloorResult { SerialNumber = "SN1", Points = new() } });

        var e = await Assert.ThrowsAsync<VerificationException>(() => client.PostFieldVerification(collection, 42));

        Assert.Equal("Payment", e.Reason);
        Assert.Equal("Card declined", e.Message);
        Assert.Equal("POST", server.Method);
        Assert.Equal("/api/pimpal/field-verification/42", server.PathAndQuery);
        // The body is the collection serialized whole, so it loads back as a ResultCollection.
        var sent = ResultCollection.Load(new MemoryStream(server.Body));
        Assert.Equal("SN1", Assert.Single(sent.NoiseFloorResults).SerialNumber);
    }

    [Fact]
    public async Task PostFieldVerification_ReturnsDataObject()
    {
        using var server = new LoopbackHttpServer(200, "{\"data\":{\"Id\":3,\"Cost\":0,\"ResultCode\":0,\"Signature\":\"s\"}}");
        var client = new Client(server.BaseUrl);

        var v = await client.PostFieldVerification(new ResultCollection(Array.Empty<Result>()), 3);

        Assert.Equal(3, v.Id);
        Assert.Equal(VerificationResultCode.Success, v.ResultCode);
        // A reply without CalibrationEventId leaves it null.
        Assert.Null(v.CalibrationEventId);
    }

    [Fact]
    public async Task ErrorStatus_ThrowsWithStatusAndBody()
    {
        using var server = new LoopbackHttpServer(404, "no such device");
        var client = new Client(server.BaseUrl);

        var e = await Assert.ThrowsAsync<Exception>(() => client.GetSupportedBands("ACE1"));

        // For a 404 the message is the status name, a colon, then the raw reply body.
        Assert.Equal("NotFound: no such device", e.Message);
        Assert.Equal("/api/pimpal/supported-bands/ACE1", server.PathAndQuery);
    }

    [Fact]
    public async Task GetRlStandards_ParsesSerialNumbersByStandardType()
    {
        using var server = new LoopbackHttpServer(200, "{\"SerialNumbers\":{\"Open\":[\"A1\"],\"Load\":[\"L1\",\"L2\"]}}");

        var standards = await new Client(server.BaseUrl).GetRlStandards();

        // Keys under SerialNumbers map to RlStandardType values, each holding its list of serials.
        Assert.Equal(new[] { "A1" }, standards[RlStandardType.Open]);
        Assert.Equal(new[] { "L1", "L2" }, standards[RlStandardType.Load]);
        Assert.Equal("GET", server.Method);
        Assert.Equal("/api/pimpal/rl-standards", server.PathAndQuery);
    }

    [Fact]
    public async Task SignCalibration_SendsUtcDates_AndEmptySignatureThrows()
    {
        var calDate = new DateTime(2025, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        using (var server = new LoopbackHttpServer(200, "{\"Signature\":\"ABC\"}"))
        {
            Assert.Equal("ABC", await new Client(server.BaseUrl).SignCalibration("SN9", calDate, calDate.AddYears(1)));
            // StartsWith is used because the query continues past the calibration date, which is
            // sent as UTC to the second.
            Assert.StartsWith("/api/pimpal/sign-calibration/SN9?CalDate=2025-03-04T05:06:07", server.PathAndQuery);
        }
        using (var server = new LoopbackHttpServer(200, "{\"Signature\":\"\"}"))
        {
            // An empty signature in a successful reply is treated as a failure.
            await Assert.ThrowsAsync<Exception>(() => new Client(server.BaseUrl).SignCalibration("SN9", calDate, calDate));
        }
        // Nothing listens on port 1, and a network failure would not be an ArgumentException, so
        // the empty serial number is refused before any request.
        await Assert.ThrowsAsync<ArgumentException>(() => new Client("http://127.0.0.1:1/").SignCalibration("", calDate, calDate));
    }

    [Fact]
    public async Task GetNewCalibrationEventId_TestPoint_SendsQuery_AndAddingNeedsModel()
    {
        using var server = new LoopbackHttpServer(200, "{\"CalibrationEventId\":17}");
        var client = new Client(server.BaseUrl);

        // Refused before any request, which leaves the single-request server free for the call
        // below.
        await Assert.ThrowsAsync<ArgumentException>(() => client.GetNewCalibrationEventId("SN1", "", DateTime.UtcNow, "1.0", "bob",
            CalibrationSection.None, false, true));
        var id = await client.GetNewCalibrationEventId("SN1", "iBA-A", DateTime.UtcNow, "1.0", "bob",
            CalibrationSection.RtfPhaseDetector, true, true);

        Assert.Equal(17, id);
        Assert.StartsWith("/api/testpoint/calibration-event/SN1?", server.PathAndQuery);
        Assert.Contains("CalSoftware=TestPoint", server.PathAndQuery);
        Assert.Contains("SectionsCalibrated=RtfPhaseDetector", server.PathAndQuery);
        Assert.Contains("AddDeviceToDatabase=True", server.PathAndQuery);
    }

    [Fact]
    public async Task PostCalibrationFile_RenamesFile_AndPicksEndpointByKey()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            // The upper-case ".XML" name becomes "S1_7.xml" in the filename header: serial number,
            // event id, lower-case extension.
            var file = Path.Combine(dir.FullName, "cal.XML");
            File.WriteAllText(file, "<cal/>");
            using var server = new LoopbackHttpServer(200, "");
            // With a SecretKey set, the upload goes to the testpoint calibration-file path.
            var client = new Client(server.BaseUrl) { SecretKey = "k" };

            await client.PostCalibrationFile("S1", 7, file);

            Assert.Equal("/api/testpoint/calibration-file/S1/7", server.PathAndQuery);
            Assert.Equal("S1_7.xml", server.Headers!["filename"]);
            Assert.Equal("application/xml", server.Headers["Content-Type"]);
            Assert.Equal("<cal/>", server.BodyText);
        }
        finally
        {
            dir.Delete(true);
        }
    }
}
