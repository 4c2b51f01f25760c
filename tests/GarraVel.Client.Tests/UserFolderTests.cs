/*
 * Covers services that write real files under the user's local application data: the client logger
 * and its cleanup, support-package export, settings persistence and the stored client identity.
 * Several tests touch the same files, so they sit in one class, where xUnit runs them one after
 * another.
 */
using System.IO.Compression;
using System.Text.Json;
using GarraVel.Client.Models;
using GarraVel.Client.Services;

namespace GarraVel.Client.Tests;

/// <summary>
/// Einstellungen, API-v3-Identität und Logdateien liegen in den Benutzerordnern; die Tests laufen deshalb in einer Klasse nacheinander.
/// </summary>
public class UserFolderTests
{
    /// <summary>
    /// Folder the logger writes to; the file name holds the local date as client-yyyyMMdd.log.
    /// </summary>
    private static readonly string LogDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarraVel", "Logs");

    [Fact]
    public async Task ClientLogger_CallsInQuickSuccession_KeepEveryLine()
    {
        var logger = new ClientLogger();
        var first = "Erste Zeile " + Guid.NewGuid();
        var second = "Zweite Zeile " + Guid.NewGuid();

        // Both writes run at once, and both lines must end up in the file, so appends to the same
        // file must not overwrite each other.
        await Task.WhenAll(logger.InfoAsync(first), logger.InfoAsync(second));

        // The day's log may hold lines from earlier runs; the GUIDs pick out this run's lines.
        var text = await File.ReadAllTextAsync(Path.Combine(LogDirectory, $"client-{DateTime.Now:yyyyMMdd}.log"));
        Assert.Contains(first, text);
        Assert.Contains(second, text);
    }

    [Fact]
    public async Task ClientLogger_Cleanup_RemovesOldLog_KeepsTodays()
    {
        var logger = new ClientLogger();
        await logger.InfoAsync("Heute");
        // The test sets the file's last write time 40 days back, past the 30-day limit, while
        // today's log was written just before.
        var oldLog = Path.Combine(LogDirectory, "client-20200101.log");
        await File.WriteAllTextAsync(oldLog, "alt");
        File.SetLastWriteTimeUtc(oldLog, DateTime.UtcNow.AddDays(-40));

        logger.Cleanup(TimeSpan.FromDays(30));

        Assert.False(File.Exists(oldLog));
        Assert.True(File.Exists(Path.Combine(LogDirectory, $"client-{DateTime.Now:yyyyMMdd}.log")));
    }

    [Fact]
    public async Task SupportPackage_HoldsReportLogAndMaskedSettings()
    {
        var settings = new ClientSettings
        {
            ServerUrl = "https://lizenz.test",
            LicenseKey = "LIZENZ-1234-GEHEIM-5678",
            ApiToken = "geraet-token-sehr-geheim",
            DownloadDirectory = Path.Combine(Path.GetTempPath(), "GarraVelTests", Guid.NewGuid().ToString("N"))
        };

        // The zip lands in the settings' download directory, as the next assertion checks.
        var zipPath = await new SupportDiagnosticService().ExportAsync(settings, "[12:00:00] Client gestartet.", CancellationToken.None);

        Assert.Equal(settings.DownloadDirectory, Path.GetDirectoryName(zipPath));
        using var archive = ZipFile.OpenRead(zipPath);
        string Read(string name) => new StreamReader(archive.GetEntry(name)!.Open()).ReadToEnd();
        Assert.Contains("https://lizenz.test", Read("diagnose.txt"));
        Assert.Equal("[12:00:00] Client gestartet.", Read("client_log_anzeige.txt"));
        var sanitized = Read("settings_sanitized.json");
        // Neither the secret middle of the license key nor the token's tail may appear; the key
        // keeps its first four characters, "LIZE", visible.
        Assert.DoesNotContain("GEHEIM", sanitized);
        Assert.DoesNotContain("sehr-geheim", sanitized);
        using var json = JsonDocument.Parse(sanitized);
        Assert.StartsWith("LIZE", json.RootElement.GetProperty("LicenseKey").GetString());
    }

    [Fact]
    public async Task Settings_SaveAndLoad_UnreadableFileLoadsDefaults()
    {
        var service = new SettingsService();
        var settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarraVel", "client-settings.json");

        await service.SaveAsync(new ClientSettings { ServerUrl = "https://lizenz.test", LicenseKey = "LIZ-1", PartLicenseId = 3, OrcaSlicerPath = "C:/Slicer/TELSAREX-OrcaSlicer.exe" });
        var loaded = await service.LoadAsync();
        // Non-JSON content must not make loading throw; the service falls back to defaults: empty
        // server URL, both ids 1, and a download folder ending in GarraVel/Downloads.
        await File.WriteAllTextAsync(settingsPath, "keine Einstellungen");
        var defaults = await service.LoadAsync();

        Assert.Equal(("https://lizenz.test", "LIZ-1", 3, "C:/Slicer/TELSAREX-OrcaSlicer.exe"), (loaded.ServerUrl, loaded.LicenseKey, loaded.PartLicenseId, loaded.OrcaSlicerPath));
        Assert.Equal(("", 1, 1), (defaults.ServerUrl, defaults.PartLicenseId, defaults.PrintProfileId));
        Assert.EndsWith(Path.Combine("GarraVel", "Downloads"), defaults.DownloadDirectory);
    }

    [Fact]
    public async Task Identity_IsCreatedOnce_AndLoadedAgain()
    {
        // Two separate store instances, so the equality shows the identity was read back from the
        // file and not held in memory.
        var first = await new UniversalClientIdentityStore().LoadOrCreateAsync();
        var second = await new UniversalClientIdentityStore().LoadOrCreateAsync();

        Assert.Equal(first, second);
        Assert.StartsWith("orca-client-", first.InstallationId);
        Assert.StartsWith("device-", first.DeviceId);

        // Eine abgebrochene Schreibung hinterlässt eine abgeschnittene Datei: Es wird eine neue Identität angelegt.
        var identityPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TELSAREX-FileLicense", "OrcaLicense.Client", "universal-identity.json");
        // The recreated identity keeps the earlier DeviceId and loads the same again next time, so
        // the device id is reproduced rather than drawn anew.
        await File.WriteAllTextAsync(identityPath, "{\"installationId\": \"orca-cl");
        var recreated = await new UniversalClientIdentityStore().LoadOrCreateAsync();
        Assert.Equal(recreated, await new UniversalClientIdentityStore().LoadOrCreateAsync());
        Assert.Equal(first.DeviceId, recreated.DeviceId);
    }
}
