/*
 * Hashes only the model entry of a 3MF zip archive, so adding or changing other entries, such as
 * the watermark record, leaves the result unchanged.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace GarraVel.Client.Services;

/// <summary>
/// Berechnet den lizenzierten Modell-Hash einer 3MF-Datei.
/// </summary>
public sealed class ThreeMfIntegrityService
{
    public string ComputeModelHash(string filePath)
    {
        using var archive = ZipFile.OpenRead(filePath);
        var entry = archive.GetEntry("3D/3dmodel.model")
            ?? throw new InvalidOperationException("Keine 3D/3dmodel.model in der 3MF-Datei gefunden.");

        using var sha256 = SHA256.Create();
        using var stream = entry.Open();
        // The result is 64 lowercase hex characters; a missing model entry throws before any
        // hashing starts.
        return Convert.ToHexString(sha256.ComputeHash(stream)).ToLowerInvariant();
    }
}
