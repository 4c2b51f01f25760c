/*
 * Embeds and checks a small XML record inside a 3MF zip archive under one fixed entry path. Both
 * AddWatermark and UpdateLicenseData rebuild the whole archive into a sibling .tmp file, copy the
 * entries, append a freshly written record and then move the result over the original. They differ
 * only in whether an existing record entry is skipped while copying. ValidateWatermark reopens the
 * archive and checks the record by plain substring matching against values escaped the same way as
 * when writing, so the writer and the validator must keep an identical tag layout and escaping.
 */
using System.IO.Compression;
using System.Text;
using System.Security;

namespace GarraVel.Client.Services;

/// <summary>
/// Schreibt Wasserzeichen-Daten direkt in die 3MF-Datei.
/// 
/// Struktur:
/// {original.3mf}
/// └─ GarraVel/
///    └─ watermark.xml
/// 
/// Zum Validieren und Tracken.
/// </summary>
public sealed class ThreeMfWatermarkService
{
    /// <summary>
    /// Writer and validator both depend on this exact entry name inside the archive.
    /// </summary>
    private const string WatermarkEntryPath = "GarraVel/watermark.xml";

    private readonly Action<string>? _log;

    public ThreeMfWatermarkService(Action<string>? log = null)
    {
        _log = log;
    }

    /// <summary>
    /// Fügt Wasserzeichen in 3MF ein (erste Registrierung).
    /// </summary>
    public void AddWatermark(
        string filePath,
        string jobUuid,
        long deviceId,
        DateTime created,
        string creatorName,
        string customerName,
        string? fileHash = null,
        string? signature = null)
    {
        // With replaceExisting false nothing is skipped while copying, so the file must not
        // already hold a record, or the old and new entries end up sharing one name.
        WriteWatermarkFile(filePath, jobUuid, deviceId, created, creatorName, customerName, fileHash, signature, replaceExisting: false);
        _log?.Invoke("WASSERZEICHEN: Job-ID und Geräte-ID in 3MF eingefügt.");
    }

    /// <summary>
    /// Aktualisiert Lizenzdaten der 3MF-Datei (Hash und Signatur).
    /// </summary>
    public void UpdateLicenseData(
        string filePath,
        string jobUuid,
        long deviceId,
        DateTime created,
        string creatorName,
        string customerName,
        string fileHash,
        string signature)
    {
        // WICHTIG: Watermark mit neuen Hash und Signatur neu schreiben
        WriteWatermarkFile(filePath, jobUuid, deviceId, created, creatorName, customerName, fileHash, signature, replaceExisting: true);
        _log?.Invoke("WASSERZEICHEN: Hash und Signatur aktualisiert.");
    }

    /// <summary>
    /// Prüft Watermark beim Drucken.
    /// </summary>
    public void ValidateWatermark(string filePath, string expectedJobUuid, string expectedCreatorName, string expectedCustomerName, string? expectedHash)
    {
        if (!File.Exists(filePath))
            throw new InvalidOperationException("3MF-Datei wurde nicht gefunden.");

        using var archive = ZipFile.OpenRead(filePath);

        var watermarkEntry = archive.GetEntry(WatermarkEntryPath);
        if (watermarkEntry == null)
            throw new InvalidOperationException("Keine GarraVel-Watermark gefunden.");

        string watermarkXml;
        using (var reader = new StreamReader(watermarkEntry.Open(), Encoding.UTF8))
        {
            watermarkXml = reader.ReadToEnd();
        }

        // Looks for the escaped expected value inside its tags with ordinal comparison; for
        // example, a name A&B is searched as A&amp;B, the same form the writer produced.
        if (!watermarkXml.Contains($"<JobId>{Escape(expectedJobUuid)}</JobId>", StringComparison.Ordinal))
            throw new InvalidOperationException("Die Job-ID der 3MF-Datei stimmt nicht.");

        if (!watermarkXml.Contains($"<CreatorName>{Escape(expectedCreatorName)}</CreatorName>", StringComparison.Ordinal)
            || !watermarkXml.Contains($"<CustomerName>{Escape(expectedCustomerName)}</CustomerName>", StringComparison.Ordinal))
            throw new InvalidOperationException("Ersteller- oder Kundenname der 3MF-Datei stimmt nicht.");

        // A null or blank expected hash fails outright; the hash tag is compared ignoring case, so
        // an uppercase expected hash still matches the lowercase value that the integrity service
        // produces.
        if (string.IsNullOrWhiteSpace(expectedHash)
            || !watermarkXml.Contains($"<FileHash>{Escape(expectedHash)}</FileHash>", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Der Modell-Hash der 3MF-Lizenzdaten stimmt nicht.");

        // The text between the first opening and the first closing Signature tag must be present
        // and non-blank.
        var signatureStart = watermarkXml.IndexOf("<Signature>", StringComparison.Ordinal);
        var signatureEnd = watermarkXml.IndexOf("</Signature>", StringComparison.Ordinal);
        if (signatureStart < 0 || signatureEnd < 0)
            throw new InvalidOperationException("Keine Lizenzsignatur in der Watermark gefunden.");

        var signature = watermarkXml[(signatureStart + "<Signature>".Length)..signatureEnd];
        if (string.IsNullOrWhiteSpace(signature))
            throw new InvalidOperationException("Lizenzsignatur ist leer.");

        _log?.Invoke("SCHUTZ: Watermark und Lizenzsignatur geprüft.");
    }

    private static void WriteWatermarkFile(
        string filePath,
        string jobUuid,
        long deviceId,
        DateTime created,
        string creatorName,
        string customerName,
        string? fileHash,
        string? signature,
        bool replaceExisting)
    {
        // The new archive is built next to the original, so the original file stays untouched
        // until the final move.
        var tempPath = filePath + ".tmp";

        using (var source = ZipFile.OpenRead(filePath))
        using (var target = ZipFile.Open(tempPath, ZipArchiveMode.Create))
        {
            foreach (var entry in source.Entries)
            {
                // On update the old record is dropped here, so the single record appended below
                // takes its place.
                if (replaceExisting && entry.FullName == WatermarkEntryPath)
                    continue;

                // Only entry names and contents are carried over; each entry is recreated through
                // CreateEntry rather than cloned with its original settings.
                var copy = target.CreateEntry(entry.FullName);
                using var input = entry.Open();
                using var output = copy.Open();
                input.CopyTo(output);
            }

            using var writer = new StreamWriter(target.CreateEntry(WatermarkEntryPath).Open(), Encoding.UTF8);
            // Created is written to the second with no time-zone marker, so the DateTime kind is
            // not recorded; Status is RESERVED both when adding and when updating.
            writer.Write($"<GarraVel>\n  <Version>2</Version>\n  <JobId>{Escape(jobUuid)}</JobId>\n  <DeviceId>{deviceId}</DeviceId>\n  <Created>{created:yyyy-MM-ddTHH:mm:ss}</Created>\n  <CreatorName>{Escape(creatorName)}</CreatorName>\n  <CustomerName>{Escape(customerName)}</CustomerName>\n  <FileHash>{Escape(fileHash)}</FileHash>\n  <Signature>{Escape(signature)}</Signature>\n  <Status>RESERVED</Status>\n</GarraVel>");
        }

        // The move runs only after the using blocks have closed both archives, since the open
        // handles would otherwise hold the files.
        File.Move(tempPath, filePath, overwrite: true);
    }

    /// <summary>
    /// Null becomes empty, and XML special characters are escaped, so &lt; in a name is stored as
    /// &amp;lt;; the validator calls the same helper, which keeps its search strings aligned with
    /// the written text.
    /// </summary>
    private static string Escape(string? value)
        => SecurityElement.Escape(value ?? string.Empty) ?? string.Empty;
}
