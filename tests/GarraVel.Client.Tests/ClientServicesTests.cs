using System.Collections.Concurrent;
using System.Text.Json;
using GarraVel.Client.Models;
using GarraVel.Client.Services;

namespace GarraVel.Client.Tests;

public class ClientSelfDiagnosticServiceTests
{
    [Fact]
    public async Task RunAsync_ReportsServerFolderAndSlicer()
    {
        var httpClient = new HttpClient(new TestHandler((_, _) => throw new HttpRequestException("Verbindung abgelehnt")));
        var settings = new ClientSettings
        {
            ServerUrl = "https://lizenz.test",
            DownloadDirectory = Path.Combine(Path.GetTempPath(), "GarraVelTests", Guid.NewGuid().ToString("N")),
            OrcaSlicerPath = Path.Combine(Path.GetTempPath(), "fehlt", "TELSAREX-OrcaSlicer.exe")
        };

        var results = await new ClientSelfDiagnosticService(httpClient).RunAsync(settings, CancellationToken.None);

        Assert.Equal(["BL4101", "BL4102", "BL4103"], results.Select(result => result.Code));
        Assert.False(results[0].Success);
        Assert.Contains("Verbindung abgelehnt", results[0].Detail);
        Assert.True(results[1].Success);
        Assert.False(results[2].Success);
        Assert.Equal(TimeSpan.FromSeconds(100), httpClient.Timeout);
    }
}

public class PrintFileProtectionServiceTests
{
    [Fact]
    public async Task ProtectFile_RemovesCopyAndReportsIt_UntilStopped()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "GarraVelTests", Guid.NewGuid().ToString("N"))).FullName;
        var protectedFile = Path.Combine(folder, "druck.3mf");
        await File.WriteAllTextAsync(protectedFile, "geschützt " + Guid.NewGuid());
        var handler = new TestHandler((_, _) => TestHandler.Json("""{"success":true}"""));
        var service = new PrintFileProtectionService(new SecurityEventService(new HttpClient(handler)));
        var warnings = new ConcurrentQueue<string>();
        service.Warning += warnings.Enqueue;

        service.ProtectFile(protectedFile);
        service.SetSecurityContext("https://lizenz.test", "geraet-token");
        await Task.Delay(TimeSpan.FromSeconds(3));
        var copy = Path.Combine(folder, "kopie.3mf");
        File.Copy(protectedFile, copy);
        for (var wait = 0; (File.Exists(copy) || handler.Requests.Count == 0) && wait < 300; wait++)
        {
            await Task.Delay(100);
        }

        service.Stop();
        var copyAfterStop = Path.Combine(folder, "kopie-nach-stopp.3mf");
        File.Copy(protectedFile, copyAfterStop);
        await Task.Delay(TimeSpan.FromSeconds(4));

        Assert.False(File.Exists(copy), string.Join(Environment.NewLine, warnings));
        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal("https://lizenz.test/api/v1/security/event", request.RequestUri!.ToString());
        Assert.Equal("kopie.3mf", JsonDocument.Parse(body).RootElement.GetProperty("fileName").GetString());
        Assert.True(File.Exists(copyAfterStop));
        Assert.True(File.Exists(protectedFile));
    }
}
