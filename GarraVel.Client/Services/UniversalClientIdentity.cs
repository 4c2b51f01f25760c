/*
 * Keeps a per-user client identity, made of an installation id and a device id, in a JSON file
 * under local application data. LoadOrCreateAsync returns the stored pair when the file parses and
 * both values are non-blank. Otherwise it creates a new pair and overwrites the file. I/O errors,
 * access errors and JSON failures are wrapped in one InvalidOperationException carrying the
 * original as its inner exception.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarraVel.Client.Services;


public sealed record UniversalClientIdentity(string InstallationId, string DeviceId);

public sealed class UniversalClientIdentityStore
{
    /// <summary>
    /// Web defaults use camelCase names with case-insensitive reading, so the file holds
    /// installationId and deviceId keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _identityPath;

    public UniversalClientIdentityStore()
    {
        var identityDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TELSAREX-FileLicense", "OrcaLicense.Client");

        _identityPath = Path.Combine(identityDirectory, "universal-identity.json");
    }

    public async Task<UniversalClientIdentity> LoadOrCreateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (File.Exists(_identityPath))
            {
                await using var existing = File.OpenRead(_identityPath);
                UniversalClientIdentity? identity;
                try
                {
                    identity = await JsonSerializer.DeserializeAsync<UniversalClientIdentity>(existing, JsonOptions, cancellationToken);
                }
                catch (JsonException)
                {
                    // Beschädigte oder abgeschnittene Datei (z. B. nach abgebrochenem Schreiben): neue Identität anlegen.
                    identity = null;
                }
                // A file that parses but has a blank field is treated like a corrupt file and
                // replaced below.
                if (identity is not null && !string.IsNullOrWhiteSpace(identity.InstallationId) && !string.IsNullOrWhiteSpace(identity.DeviceId))
                    return identity;
            }

            // The installation id is a fresh GUID without dashes on each creation, while the
            // device id comes from CreateDeviceId.
            var created = new UniversalClientIdentity($"orca-client-{Guid.NewGuid():N}", CreateDeviceId());
            Directory.CreateDirectory(Path.GetDirectoryName(_identityPath) ?? throw new InvalidOperationException("Verzeichnis für die Universal-Client-Identität fehlt."));
            // File.Create truncates any existing file, including a corrupt one found above.
            await using var output = File.Create(_identityPath);
            await JsonSerializer.SerializeAsync(output, created, JsonOptions, cancellationToken);
            return created;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new InvalidOperationException("Die persistente Universal-Client-Identität konnte nicht geladen oder gespeichert werden.", ex);
        }
    }

    private static string CreateDeviceId()
    {
        // Fixed suffixes are appended to the hardware hash before hashing, so the result differs
        // from a plain SHA-256 of the fingerprint.
        var seed = HardwareFingerprint.CreateHash() + "|TELSAREX-FileLicense|OrcaLicense.Client";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        // Only the first 12 of the 32 digest bytes are kept, giving "device-" followed by 24
        // lowercase hex characters.
        return "device-" + Convert.ToHexString(bytes.AsSpan(0, 12)).ToLowerInvariant();
    }
}
