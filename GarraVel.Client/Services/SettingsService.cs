/*
 * Loads and saves client settings as JSON in the user's local application data folder; loading
 * falls back to default settings instead of failing.
 */
using GarraVel.Client.Models;
using System.IO;
using System.Text.Json;

namespace GarraVel.Client.Services;

public sealed class SettingsService
{
    private readonly string _settingsPath;

    public SettingsService()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GarraVel");

        Directory.CreateDirectory(folder);
        _settingsPath = Path.Combine(folder, "client-settings.json");
    }

    public async Task<ClientSettings> LoadAsync()
    {
        if (!File.Exists(_settingsPath))
            return new ClientSettings();

        try
        {
            var json = await File.ReadAllTextAsync(_settingsPath);
            // A missing file, JSON null, or any read or parse error all give fresh defaults, so a
            // damaged file is silently replaced at the next save.
            return JsonSerializer.Deserialize<ClientSettings>(json)
                   ?? new ClientSettings();
        }
        catch
        {
            return new ClientSettings();
        }
    }

    public async Task SaveAsync(ClientSettings settings)
    {
        var folder = Path.GetDirectoryName(_settingsPath);

        if (string.IsNullOrWhiteSpace(folder))
            throw new InvalidOperationException("Ungültiger Einstellungsordner.");

        Directory.CreateDirectory(folder);

        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        // Written in place, not through a temporary file as RecoveryManager.SaveAsync does.
        await File.WriteAllTextAsync(_settingsPath, json);
    }
}
