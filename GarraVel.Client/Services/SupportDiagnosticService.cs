/*
 * Builds support material for the GarraVel client and keeps its log files within limits.
 * CleanupOldLogs and ExportAsync both rely on FindLogFiles, which searches three roots for .log
 * files each time it is enumerated. ExportAsync assembles a report, the visible log, masked
 * settings and recent logs in a temporary folder, zips that folder into the download directory,
 * and then deletes the folder. Mask is shared by the report and the settings JSON, so key and
 * token are hidden the same way in both.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using GarraVel.Client.Models;

namespace GarraVel.Client.Services;

public sealed class SupportDiagnosticService
{
    private const int RetentionDays = 30;
    private const long MaximumLogBytes = 20L * 1024L * 1024L;

    /// <summary>
    /// Prunes logs in two passes and returns a German status line, or an empty string when nothing
    /// was removed or any exception occurs.
    /// </summary>
    public string CleanupOldLogs()
    {
        try
        {
            // The first pass removes every log last written more than 30 days ago; TryDelete
            // counts only deletions that succeed.
            var files = FindLogFiles().OrderByDescending(file => file.LastWriteTimeUtc).ToList();
            var removed = 0;
            var cutoff = DateTime.UtcNow.AddDays(-RetentionDays);
            foreach (var file in files.Where(file => file.LastWriteTimeUtc < cutoff))
            {
                TryDelete(file.FullName, ref removed);
            }

            // Rescanning skips files removed above. Walking newest first, the running total also
            // counts files that get deleted, so once it passes 20 MiB every older file goes too:
            // with 8, 8 and 8 MiB, the totals are 8, 16 and 24, and only the oldest is removed.
            files = FindLogFiles().OrderByDescending(file => file.LastWriteTimeUtc).ToList();
            var total = 0L;
            foreach (var file in files)
            {
                total += file.Length;
                if (total > MaximumLogBytes)
                {
                    TryDelete(file.FullName, ref removed);
                }
            }

            return removed > 0 ? $"DIAGNOSE BL4300: {removed} alte Logdatei(en) entfernt." : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the full path of the created zip. Cancellation is checked during the writes and
    /// before each log copy, but not during zipping.
    /// </summary>
    public async Task<string> ExportAsync(ClientSettings settings, string visibleLog, CancellationToken cancellationToken)
    {
        var downloadDirectory = string.IsNullOrWhiteSpace(settings.DownloadDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
            : settings.DownloadDirectory;
        Directory.CreateDirectory(downloadDirectory);
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // The GUID keeps concurrent exports from sharing a work folder. The finally block deletes
        // it whether or not export succeeds.
        var workDirectory = Path.Combine(Path.GetTempPath(), "GarraVel_Support_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDirectory);
        try
        {
            var reportPath = Path.Combine(workDirectory, "diagnose.txt");
            var logPath = Path.Combine(workDirectory, "client_log_anzeige.txt");
            var settingsPath = Path.Combine(workDirectory, "settings_sanitized.json");
            await File.WriteAllTextAsync(reportPath, BuildReport(settings), Encoding.UTF8, cancellationToken);
            await File.WriteAllTextAsync(logPath, visibleLog ?? string.Empty, Encoding.UTF8, cancellationToken);
            var sanitized = new { settings.ServerUrl, LicenseKey = Mask(settings.LicenseKey), ApiToken = Mask(settings.ApiToken), settings.PartLicenseId, settings.PrintProfileId, settings.ClientReference, settings.DownloadDirectory, settings.OrcaSlicerPath };
            await File.WriteAllTextAsync(settingsPath, JsonSerializer.Serialize(sanitized, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8, cancellationToken);
            var logDirectory = Path.Combine(workDirectory, "logs"); Directory.CreateDirectory(logDirectory);
            foreach (var file in FindLogFiles().OrderByDescending(item => item.LastWriteTimeUtc).Take(10))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Logs with the same file name from different roots collide here; the first one,
                // which is the newest, is kept.
                var target = Path.Combine(logDirectory, file.Name); if (!File.Exists(target)) File.Copy(file.FullName, target, false);
            }
            var archive = Path.Combine(downloadDirectory, "GarraVel_Support_" + timestamp + ".zip");
            // ZipFile.CreateFromDirectory throws if the target exists, so an export within the
            // same second replaces the earlier archive.
            if (File.Exists(archive)) File.Delete(archive);
            // Without the base directory, the files and the logs folder sit at the zip root.
            ZipFile.CreateFromDirectory(workDirectory, archive, CompressionLevel.Optimal, includeBaseDirectory: false);
            return archive;
        }
        finally { try { if (Directory.Exists(workDirectory)) Directory.Delete(workDirectory, true); } catch { } }
    }

    private static string BuildReport(ClientSettings settings)
    {
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unbekannt";
        // The free-space line is left out when the download path has no root, for example when it
        // is empty, and says "nicht ermittelbar" if DriveInfo fails.
        var sb = new StringBuilder(); sb.AppendLine("GarraVel Supportdiagnose"); sb.AppendLine("=========================="); sb.AppendLine($"Erstellt: {DateTime.Now:dd.MM.yyyy HH:mm:ss}"); sb.AppendLine($"Clientversion: {version}"); sb.AppendLine($".NET: {Environment.Version}"); sb.AppendLine($"Betriebssystem: {Environment.OSVersion}"); sb.AppendLine($"64-Bit-Prozess: {Environment.Is64BitProcess}"); sb.AppendLine($"64-Bit-System: {Environment.Is64BitOperatingSystem}"); sb.AppendLine($"Computer: {Environment.MachineName}"); sb.AppendLine($"Benutzer: {Environment.UserName}"); sb.AppendLine($"Prozessoren: {Environment.ProcessorCount}"); sb.AppendLine($"Arbeitsverzeichnis: {Environment.CurrentDirectory}"); sb.AppendLine($"Server: {settings.ServerUrl}"); sb.AppendLine($"Lizenz: {Mask(settings.LicenseKey)}"); sb.AppendLine($"API-Token: {Mask(settings.ApiToken)}"); sb.AppendLine($"Bauteillizenz-ID: {settings.PartLicenseId}"); sb.AppendLine($"Druckprofil-ID: {settings.PrintProfileId}"); sb.AppendLine($"Orca Slicer: {settings.OrcaSlicerPath}"); sb.AppendLine($"Orca vorhanden: {File.Exists(settings.OrcaSlicerPath)}"); sb.AppendLine($"Downloadordner: {settings.DownloadDirectory}"); sb.AppendLine($"Downloadordner vorhanden: {Directory.Exists(settings.DownloadDirectory)}"); try { var root = Path.GetPathRoot(settings.DownloadDirectory); if (!string.IsNullOrWhiteSpace(root)) { var drive = new DriveInfo(root); sb.AppendLine($"Freier Speicher: {drive.AvailableFreeSpace:N0} Byte"); } } catch { sb.AppendLine("Freier Speicher: nicht ermittelbar"); }
        return sb.ToString();
    }

    private static IEnumerable<FileInfo> FindLogFiles()
    {
        // When the application directory lies inside one of the other roots, the same file is
        // found twice; the case-insensitive set drops the repeat.
        string[] roots = [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarraVel"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarraVel"), AppContext.BaseDirectory];
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            if (!Directory.Exists(root)) continue;
            // Materializing the list inside the try means access errors skip that root instead of
            // surfacing in the caller's loop. AttributesToSkip = 0 includes hidden and system
            // files.
            IEnumerable<string> found; try { found = Directory.EnumerateFiles(root, "*.log", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }).ToList(); } catch { continue; }
            foreach (var path in found)
            {
                if (!seen.Add(path)) continue;
                FileInfo? info; try { info = new FileInfo(path); } catch { continue; }
                if (info.Exists) yield return info;
            }
        }
    }
    private static void TryDelete(string path, ref int deleted) { try { File.Delete(path); deleted++; } catch { } }
    /// <summary>
    /// Blank values show "(leer)", and up to 8 characters are fully starred. Longer values keep 4
    /// characters at each end with at least 4 stars between, so "ABCDEFGHI" becomes "ABCD****FGHI".
    /// </summary>
    private static string Mask(string value) => string.IsNullOrWhiteSpace(value) ? "(leer)" : value.Length <= 8 ? new string('*', value.Length) : value[..4] + new string('*', Math.Max(4, value.Length - 8)) + value[^4..];
}
