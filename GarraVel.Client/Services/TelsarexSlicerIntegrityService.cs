/*
 * Checks that the slicer executable and the library beside it match the SHA-256 hashes held in
 * TrustedTelsarexSlicer, throwing with a German message at the first failed check. The
 * executable's file name must match, each expected hash must parse to 32 bytes, and each actual
 * hash is compared in constant time. On success the library hash is kept in ValidatedDllSha256 and
 * the executable hash is returned, both as lowercase hex.
 */
using System.IO;
using System.Security.Cryptography;
using GarraVel.Client.Security;

namespace GarraVel.Client.Services;

public sealed class TelsarexSlicerIntegrityService
{
    /// <summary>
    /// Prüft die lokale TELSAREX-Orca-Programmdatei und die OrcaSlicer.dll anhand der freigegebenen SHA-256-Hashes.
    /// </summary>
    public string Validate(string slicerPath)
    {
        if (string.IsNullOrWhiteSpace(slicerPath) || !File.Exists(slicerPath))
            throw new FileNotFoundException("TELSAREX-OrcaSlicer wurde nicht gefunden.", slicerPath);

        if (!string.Equals(Path.GetFileName(slicerPath), TrustedTelsarexSlicer.ExpectedFileName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Es darf ausschließlich TELSAREX-OrcaSlicer.exe verwendet werden.");

        var expectedHash = TrustedTelsarexSlicer.Sha256.Trim();

        byte[] expectedBytes;

        try
        {
            expectedBytes = Convert.FromHexString(expectedHash);
        }
        catch (FormatException)
        {
            // Malformed hex is treated like an empty hash, so the length check below reports it as
            // not configured instead of letting FormatException through.
            expectedBytes = Array.Empty<byte>();
        }

        // 32 bytes is the length of a SHA-256 digest.
        if (expectedBytes.Length != 32)
            throw new InvalidOperationException("Der freigegebene TELSAREX-OrcaSlicer-Hash ist im Client noch nicht konfiguriert.");

        byte[] actualBytes;

        using (var stream = File.OpenRead(slicerPath))
        {
            actualBytes = SHA256.HashData(stream);
        }

        if (!CryptographicOperations.FixedTimeEquals(actualBytes, expectedBytes))
            throw new InvalidOperationException("TELSAREX-OrcaSlicer wurde verändert oder besitzt nicht die freigegebene Version.");

        var slicerDirectory = Path.GetDirectoryName(slicerPath)
            ?? throw new InvalidOperationException("Das TELSAREX-OrcaSlicer-Verzeichnis konnte nicht ermittelt werden.");

        // The library is looked for only in the executable's own directory.
        var orcaDllPath = Path.Combine(slicerDirectory, TrustedTelsarexSlicer.ExpectedLibraryFileName);

        if (!File.Exists(orcaDllPath))
            throw new FileNotFoundException("Die freigegebene OrcaSlicer.dll wurde nicht gefunden.", orcaDllPath);

        byte[] expectedDllBytes;

        try
        {
            expectedDllBytes = Convert.FromHexString(TrustedTelsarexSlicer.LibrarySha256.Trim());
        }
        catch (FormatException)
        {
            expectedDllBytes = Array.Empty<byte>();
        }

        if (expectedDllBytes.Length != 32)
            throw new InvalidOperationException("Der freigegebene OrcaSlicer.dll-Hash ist im Client noch nicht konfiguriert.");

        byte[] actualDllBytes;

        using (var dllStream = File.OpenRead(orcaDllPath))
        {
            actualDllBytes = SHA256.HashData(dllStream);
        }

        if (!CryptographicOperations.FixedTimeEquals(actualDllBytes, expectedDllBytes))
            throw new InvalidOperationException("OrcaSlicer.dll wurde verändert oder besitzt nicht die freigegebene Version.");

        // Set only after both checks pass; a failed call leaves the value from the last successful
        // one.
        ValidatedDllSha256 = Convert.ToHexString(actualDllBytes).ToLowerInvariant();

        // Lowercase hex, unlike the uppercase hashes PrintFileProtectionService computes.
        return Convert.ToHexString(actualBytes).ToLowerInvariant();
    }

    public string ValidatedDllSha256 { get; private set; } = string.Empty;
}
