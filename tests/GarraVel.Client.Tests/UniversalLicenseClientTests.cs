/*
 * Tests the universal license client through the recording TestHandler: bootstrap, configuration
 * fetch, the background heartbeat loop and its stop, rejection of an incompatible SDK, retrying
 * only on server errors, and token renewal. Answer routes by path: the bootstrap path gets the
 * bootstrap JSON, config gets ConfigJson, and any other path gets HeartbeatJson. The options cut
 * the retry delay and heartbeat interval to milliseconds so loops finish within a test.
 */
using System.Net;
using System.Text.Json;
using TELSAREX.UniversalClientSdk;

namespace GarraVel.Client.Tests;

public class UniversalLicenseClientTests
{
    /// <summary>
    /// In a $$$ raw string only triple braces interpolate, so the JSON braces stay literal;
    /// expiresAt is written in round-trip "O" format. With compatible false, the message must name
    /// the minimum version 4.0.0. The config link has no leading slash, and the test asserts that
    /// it still resolves under the server root.
    /// </summary>
    private static string BootstrapJson(string token, DateTimeOffset expiresAt, bool compatible = true) => $$$"""
        {"server":{"name":"TELSAREX Lizenzserver","version":"3.1","build":"77"},
         "client":{"application":"orca-slicer","client_type":"desktop","client_version":"3.0.0.10"},
         "bootstrap":{"accepted":true,"installation":{"installation_id":"inst-1","device_id":"device-1"},
           "authentication":{"access_token":"{{{token}}}","expires_at":"{{{expiresAt:O}}}"},
           "policy":{"name":"standard","heartbeat_interval_seconds":0},
           "capabilities":{"accepted":["heartbeat"],"rejected":[]}},
         "links":{"config":"api/v3/client/config","heartbeat":"/api/v3/client/heartbeat"},
         "compatibility":{"accepted":{{{(compatible ? "true" : "false")}}},"minimum_sdk_version":"4.0.0"}}
        """;

    private const string ConfigJson = """
        {"installation":{"installation_id":"inst-1","device_id":"device-1"},"policy":{"name":"standard","heartbeat_interval_seconds":0},"capabilities":["heartbeat"]}
        """;

    private const string HeartbeatJson = """
        {"accepted":true,"installation":{"installation_id":"inst-1","device_id":"device-1"},"client_status":"active","server_time":"2026-12-10T12:00:00+00:00"}
        """;

    private static UniversalLicenseClient Create(TestHandler handler) => new(
        new UniversalClientOptions
        {
            ServerUri = new Uri("https://lizenz.test/"),
            Application = "orca-slicer",
            ClientType = "desktop",
            ClientVersion = "3.0.0.10",
            InstallationId = "inst-1",
            DeviceId = "device-1",
            Capabilities = ["bootstrap", "heartbeat"],
            InitialRetryDelay = TimeSpan.FromMilliseconds(1),
            MinimumHeartbeatInterval = TimeSpan.FromMilliseconds(50)
        },
        new HttpClient(handler));

    private static HttpResponseMessage Answer(HttpRequestMessage request, string bootstrapJson) => request.RequestUri!.AbsolutePath switch
    {
        "/api/v3/client/bootstrap" => TestHandler.Json(bootstrapJson),
        "/api/v3/client/config" => TestHandler.Json(ConfigJson),
        _ => TestHandler.Json(HeartbeatJson)
    };

    [Fact]
    public async Task BootstrapConfigurationAndHeartbeat_RunAndStop()
    {
        // The token is valid for an hour, so no renewal bootstrap gets between the recorded
        // requests.
        var handler = new TestHandler((request, _) => Answer(request, BootstrapJson("token-1", DateTimeOffset.UtcNow.AddHours(1))));
        var client = Create(handler);
        var heartbeats = 0;
        // The event is raised from the heartbeat loop, so the counter is changed with Interlocked
        // and read with Volatile.
        client.HeartbeatCompleted += (_, _) => Interlocked.Increment(ref heartbeats);

        var bootstrap = await client.BootstrapAsync();
        var configuration = await client.GetConfigurationAsync();
        await client.StartHeartbeatAsync(() => new Dictionary<string, object?> { ["license_valid"] = true, ["job_uuid"] = "job-1" });
        // Polls at most 100 × 20 ms, about two seconds, for two completed heartbeats.
        for (var wait = 0; Volatile.Read(ref heartbeats) < 2 && wait < 100; wait++)
        {
            await Task.Delay(20);
        }

        await client.StopHeartbeatAsync();
        // The count taken right after stopping must still hold after a 150 ms pause, three times
        // the 50 ms minimum interval, so no heartbeat was sent after StopHeartbeatAsync.
        var sentAfterStop = handler.Requests.Count;
        await Task.Delay(150);
        await client.DisposeAsync();

        Assert.Equal("TELSAREX Lizenzserver", bootstrap.Server.Name);
        Assert.Equal("standard", configuration.Policy.Name);
        Assert.True(heartbeats >= 2);
        Assert.Equal(sentAfterStop, handler.Requests.Count);
        using var bootstrapBody = JsonDocument.Parse(handler.Requests[0].Body);
        Assert.Equal("inst-1", bootstrapBody.RootElement.GetProperty("installation_id").GetString());
        // Index 1 holds "heartbeat" because the capabilities are sent in the order given in the
        // options.
        Assert.Equal("heartbeat", bootstrapBody.RootElement.GetProperty("capabilities")[1].GetString());
        var (configRequest, _) = handler.Requests[1];
        Assert.Equal("https://lizenz.test/api/v3/client/config", configRequest.RequestUri!.ToString());
        Assert.Equal("Bearer token-1", configRequest.Headers.Authorization!.ToString());
        // Requests[2] is the first heartbeat; its metrics object carries the dictionary returned
        // by the supplier passed to StartHeartbeatAsync.
        using var heartbeatBody = JsonDocument.Parse(handler.Requests[2].Body);
        Assert.Equal("job-1", heartbeatBody.RootElement.GetProperty("metrics").GetProperty("job_uuid").GetString());
        Assert.True(heartbeatBody.RootElement.GetProperty("metrics").GetProperty("license_valid").GetBoolean());
    }

    [Fact]
    public async Task Bootstrap_IncompatibleSdk_IsRejectedWithMinimumVersion()
    {
        var client = Create(new TestHandler((request, _) => Answer(request, BootstrapJson("token-1", DateTimeOffset.UtcNow.AddHours(1), compatible: false))));

        var exception = await Assert.ThrowsAsync<UniversalClientException>(() => client.BootstrapAsync());

        Assert.Contains("4.0.0", exception.Message);
        // After the rejected bootstrap, the configuration call also fails, because no accepted
        // bootstrap preceded it.
        await Assert.ThrowsAsync<UniversalClientException>(() => client.GetConfigurationAsync());
    }

    [Fact]
    public async Task ServerError_IsRetried_ClientErrorIsNot()
    {
        // Starts at 1: the first decrement yields 0, which is still ≥ 0, so the answer is 503; the
        // second yields -1 and gets the normal answer, giving exactly two requests.
        var unavailable = 1;
        var retried = new TestHandler((request, _) => Interlocked.Decrement(ref unavailable) >= 0
            ? TestHandler.Json("""{"code":"maintenance","message":"Wartung"}""", HttpStatusCode.ServiceUnavailable)
            : Answer(request, BootstrapJson("token-1", DateTimeOffset.UtcNow.AddHours(1))));
        // Every answer is a 400; the client must not retry, and the exception must expose code,
        // message and status.
        var refused = new TestHandler((_, _) => TestHandler.Json("""{"code":"invalid_client","message":"Unbekannter Client"}""", HttpStatusCode.BadRequest));

        var bootstrap = await Create(retried).BootstrapAsync();
        var exception = await Assert.ThrowsAsync<UniversalClientException>(() => Create(refused).BootstrapAsync());

        Assert.True(bootstrap.Bootstrap.Accepted);
        Assert.Equal(2, retried.Requests.Count);
        Assert.Single(refused.Requests);
        Assert.Equal(("invalid_client", "Unbekannter Client", HttpStatusCode.BadRequest), (exception.Code, exception.Message, exception.StatusCode));
    }

    [Fact]
    public async Task ExpiringToken_IsRenewedByBootstrapBeforeHeartbeat()
    {
        var bootstraps = 0;
        // The first bootstrap hands out a token that expires in 10 seconds; before the first
        // heartbeat the client must bootstrap again and send the new token.
        var handler = new TestHandler((request, _) => Answer(request, Interlocked.Increment(ref bootstraps) == 1
            ? BootstrapJson("token-alt", DateTimeOffset.UtcNow.AddSeconds(10))
            : BootstrapJson("token-neu", DateTimeOffset.UtcNow.AddHours(1))));
        var client = Create(handler);

        await client.BootstrapAsync();
        await client.StartHeartbeatAsync(() => new Dictionary<string, object?>());
        // Disposal right after the start; Take(3) ignores any requests that still slip in
        // afterwards.
        await client.DisposeAsync();

        Assert.Equal(["bootstrap", "bootstrap", "heartbeat"], handler.Requests.Take(3).Select(r => r.Request.RequestUri!.Segments[^1]));
        Assert.Equal("Bearer token-neu", handler.Requests[2].Request.Headers.Authorization!.ToString());
    }
}
