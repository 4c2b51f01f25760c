/*
 * Guards one 3MF file against copying, renaming and moving. ProtectFile hashes it with SHA-256 and
 * marks it read-only, hidden and temporary. It then starts a FileSystemWatcher per ready fixed or
 * removable drive, a 2-second timer that adds watchers for newly ready drives, and a 1-second
 * timer that notices when the original disappears. Created or renamed .3mf files are hashed in the
 * background; on a hash match they are reported to the server and then deleted or copied back to
 * the original path. _protectedFile, _protectedSha256 and _plannedDelete are read from watcher,
 * timer and task threads alike; BeginPlannedDelete silences all of them, and Stop tears down
 * timers and watchers.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;

namespace GarraVel.Client.Services;

public class PrintFileProtectionService
{
    /// <summary>
    /// Raised with German status and error text for each protection step; handlers run on watcher,
    /// timer or thread-pool threads, not necessarily the caller's.
    /// </summary>
    public event Action<string>? Warning;

    private Timer? _driveRefreshTimer;
    /// <summary>
    /// Holds one watcher per drive root; guarded by _watcherLock because ProtectFile, the refresh
    /// timer and Stop change it from different threads.
    /// </summary>
    private readonly List<FileSystemWatcher> _watchers = [];
    private readonly object _watcherLock = new();
    /// <summary>
    /// Paths with a hash check in flight; keys compare case-insensitively, so the same file
    /// reported twice under different casing is checked once.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _filesBeingChecked = new(StringComparer.OrdinalIgnoreCase);
    private Timer? _moveTimer;

    private string? _protectedFile;
    private string? _protectedFolder;
    private string? _protectedSha256;
    /// <summary>
    /// Set while CheckForMove scans the drives, so 1-second ticks that fire during a long scan
    /// return instead of starting a second scan.
    /// </summary>
    private bool _processing;
    /// <summary>
    /// Once set, the event handlers, the check loop and the drive scan return early; only
    /// ProtectFile clears it again.
    /// </summary>
    private bool _plannedDelete;
    private readonly SecurityEventService? _securityEventService;
    private string? _serverUrl;
    private string? _apiToken;

    public PrintFileProtectionService()
    {
    }

    public PrintFileProtectionService(SecurityEventService securityEventService)
    {
        _securityEventService = securityEventService;
    }

    /// <summary>
    /// Until this is called, ReportSecurityEvent passes empty strings for both the server URL and
    /// the token.
    /// </summary>
    public void SetSecurityContext(string serverUrl, string apiToken)
    {
        _serverUrl = serverUrl;
        _apiToken = apiToken;
    }

    /// <summary>
    /// Meldet eine erkannte Kopie, Umbenennung oder Verschiebung der geschützten 3MF an den Server.
    /// </summary>
    private void ReportSecurityEvent(string eventType, string filePath)
    {
        // The task is discarded, so the watcher or timer thread never waits on the network; only
        // the file name, not its folder, is sent, and nothing is sent without a
        // SecurityEventService.
        _ = _securityEventService?.SendAsync(_serverUrl ?? string.Empty, _apiToken ?? string.Empty, eventType, Path.GetFileName(filePath));
    }

    /// <summary>
    /// Call before deleting the protected file on purpose, so the watchers and the move timer don't
    /// treat the deletion as a move and restore the file.
    /// </summary>
    public void BeginPlannedDelete()
    {
        _plannedDelete = true;
    }

    /// <summary>
    /// A missing path leaves all state untouched; calling again for another file replaces the
    /// protected path and hash and restarts the watchers and both timers.
    /// </summary>
    public void ProtectFile(string filePath)
    {
        if (!File.Exists(filePath))
            return;

        _plannedDelete = false;

        // Kept as a full path so PathsEqual matches it against the absolute paths the watchers
        // report, even when the argument was relative.
        _protectedFile = Path.GetFullPath(filePath);
        _protectedFolder = Path.GetDirectoryName(_protectedFile);

        try
        {
            // This hash is what identifies copies later; if hashing or setting attributes throws,
            // only a warning is raised and the watchers below still start.
            _protectedSha256 = ComputeSha256(_protectedFile);

            File.SetAttributes(
                _protectedFile,
                FileAttributes.ReadOnly |
                FileAttributes.Hidden |
                FileAttributes.Temporary);

            Warning?.Invoke("SCHUTZ: Temporäre 3MF-Datei geschützt.");
        }
        catch (Exception ex)
        {
            Warning?.Invoke($"Dateischutz fehlgeschlagen: {ex.Message}");
        }

        StartDriveWatchers();
        StartDriveRefreshTimer();

        _moveTimer?.Dispose();

        // First check one second after protection, then every second.
        _moveTimer = new Timer(CheckForMove, null, 1000, 1000);
    }

    private void StartDriveWatchers()
    {
        // Drops watchers from an earlier ProtectFile call so each root ends up with one watcher.
        StopWatchers();

        var activeWatchers = 0;

        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (!drive.IsReady)
                    continue;

                // Only fixed and removable drives are watched; CheckForMove and
                // RefreshDriveWatchers apply the same filter.
                if (drive.DriveType != DriveType.Fixed &&
                    drive.DriveType != DriveType.Removable)
                {
                    continue;
                }

                var root = drive.RootDirectory.FullName;

                // The Filter limits events to .3mf names, and the 64 KB buffer makes overflow,
                // which is reported through the Error event, less likely on busy drives.
                var watcher = new FileSystemWatcher(root)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter =
                        NotifyFilters.FileName |
                        NotifyFilters.Size |
                        NotifyFilters.LastWrite,
                    Filter = "*.3mf",
                    InternalBufferSize = 65536
                };

                watcher.Created += OnCreated;
                watcher.Renamed += OnRenamed;
                watcher.Error += OnWatcherError;
                watcher.EnableRaisingEvents = true;

                lock (_watcherLock)
                    _watchers.Add(watcher);

                activeWatchers++;

                Warning?.Invoke($"SCHUTZ: Laufwerk wird überwacht: {root}");
            }
            catch (Exception ex)
            {
                Warning?.Invoke($"SCHUTZ: Laufwerk konnte nicht überwacht werden: {drive.Name} - {ex.Message}");
            }
        }

        Warning?.Invoke($"SCHUTZ: Aktive Laufwerksüberwachungen: {activeWatchers}");
    }

    private void OnWatcherError(object sender, ErrorEventArgs e)
    {
        // Swallows exceptions thrown by Warning handlers so they can't escape on the watcher's
        // event thread.
        try
        {
            Warning?.Invoke(
                $"SCHUTZ: Dateisystemüberwachung meldet Fehler: {e.GetException().Message}");
        }
        catch
        {
        }
    }

    private void OnCreated(object sender, FileSystemEventArgs e)
    {
        if (_plannedDelete)
            return;

        if (string.IsNullOrWhiteSpace(_protectedFile) ||
            string.IsNullOrWhiteSpace(_protectedSha256))
        {
            return;
        }

        // Events for the protected file itself are not copies.
        if (PathsEqual(e.FullPath, _protectedFile))
            return;

        QueueIdentityCheck(e.FullPath);
    }

    private void OnRenamed(object sender, RenamedEventArgs e)
    {
        if (_plannedDelete)
            return;

        if (string.IsNullOrWhiteSpace(_protectedFile))
            return;

        // The protected file itself was renamed: after a 300 ms pause it is moved back, but only
        // if the new name still exists and the old name is free; attributes are cleared for the
        // move and set again afterwards.
        if (PathsEqual(e.OldFullPath, _protectedFile))
        {
            Warning?.Invoke("SCHUTZ: Umbenennung der temporären 3MF-Datei erkannt.");
            ReportSecurityEvent("file_renamed", e.FullPath);

            try
            {
                Thread.Sleep(300);

                if (File.Exists(e.FullPath))
                {
                    var restoredPath = _protectedFile;

                    if (!File.Exists(restoredPath))
                    {
                        File.SetAttributes(e.FullPath, FileAttributes.Normal);
                        File.Move(e.FullPath, restoredPath);
                        File.SetAttributes(
                            restoredPath,
                            FileAttributes.ReadOnly |
                            FileAttributes.Hidden |
                            FileAttributes.Temporary);

                        Warning?.Invoke("SCHUTZ: Originalname wiederhergestellt.");
                    }
                }
            }
            catch (Exception ex)
            {
                Warning?.Invoke($"SCHUTZ: Wiederherstellung fehlgeschlagen: {ex.Message}");
            }

            return;
        }

        // Any other rename to a .3mf name may be a copy given a new name, so its content is
        // checked like a created file.
        if (e.FullPath.EndsWith(".3mf", StringComparison.OrdinalIgnoreCase))
            QueueIdentityCheck(e.FullPath);
    }

    /// <summary>
    /// Hashes a candidate in the background up to 15 times, 300 ms apart, because a copy still
    /// being written or locked fails to open or hashes differently; that is about 4.5 s plus
    /// hashing time. Stops early if the file vanishes or a planned delete begins.
    /// </summary>
    private void QueueIdentityCheck(string filePath)
    {
        if (string.IsNullOrWhiteSpace(_protectedSha256))
            return;

        if (PathsEqual(filePath, _protectedFile ?? string.Empty))
            return;

        // TryAdd fails while the path is already being checked, so repeated events for one file
        // start a single task; the finally below frees the path for later events.
        if (!_filesBeingChecked.TryAdd(filePath, 0))
            return;

        _ = Task.Run(async () =>
        {
            try
            {
                for (var attempt = 1; attempt <= 15; attempt++)
                {
                    if (_plannedDelete)
                        return;

                    if (!File.Exists(filePath))
                        return;

                    try
                    {
                        // A locked or unreadable file throws IOException or
                        // UnauthorizedAccessException, which only lead to another attempt.
                        var candidateHash = ComputeSha256(filePath);

                        if (string.Equals(
                            candidateHash,
                            _protectedSha256,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            Warning?.Invoke($"SCHUTZ: Identische 3MF-Kopie erkannt: {filePath}");
                            ReportSecurityEvent("file_copied", filePath);

                            // The task returns right after, so each matching file is handled once
                            // per check.
                            RestoreOrDeleteCandidate(filePath);

                            return;
                        }
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }

                    await Task.Delay(300);
                }
            }
            catch (Exception ex)
            {
                Warning?.Invoke($"SCHUTZ: Prüfung einer möglichen Kopie fehlgeschlagen: {ex.Message}");
            }
            finally
            {
                _filesBeingChecked.TryRemove(filePath, out _);
            }
        });
    }

    /// <summary>
    /// Does nothing while the original exists; once it is gone, walks every ready fixed and
    /// removable drive for a .3mf with the protected hash, and errors on one drive don't stop the
    /// others.
    /// </summary>
    private void CheckForMove(object? state)
    {
        if (_plannedDelete)
            return;

        if (_processing ||
            string.IsNullOrWhiteSpace(_protectedFile) ||
            string.IsNullOrWhiteSpace(_protectedSha256))
        {
            return;
        }

        if (File.Exists(_protectedFile))
            return;

        _processing = true;

        try
        {
            Warning?.Invoke("SCHUTZ: Originaldatei fehlt. Suche nach verschobener Kopie.");

            foreach (var drive in DriveInfo.GetDrives())
            {
                if (_plannedDelete)
                    return;

                try
                {
                    if (!drive.IsReady)
                        continue;

                    if (drive.DriveType != DriveType.Fixed &&
                        drive.DriveType != DriveType.Removable)
                    {
                        continue;
                    }

                    FindAndDeleteProtectedCopy(drive.RootDirectory.FullName);
                }
                catch
                {
                }
            }
        }
        finally
        {
            _processing = false;
        }
    }

    /// <summary>
    /// Depth-first walk with an explicit stack instead of recursion, so deep trees can't exhaust
    /// the call stack. Each directory's .3mf files are hashed before its subdirectories are pushed,
    /// and unreadable files and directories are skipped silently. Every match is handled, not only
    /// the first: once the first one restores the original, later matches find it present and are
    /// deleted.
    /// </summary>
    private void FindAndDeleteProtectedCopy(string root)
    {
        var directories = new Stack<string>();
        directories.Push(root);

        while (directories.Count > 0)
        {
            if (_plannedDelete)
                return;

            var current = directories.Pop();

            try
            {
                foreach (var file in Directory.EnumerateFiles(current, "*.3mf", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        if (PathsEqual(file, _protectedFile ?? string.Empty))
                            continue;

                        var hash = ComputeSha256(file);

                        if (!string.Equals(
                            hash,
                            _protectedSha256,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        Warning?.Invoke($"SCHUTZ: Verschobene/umbenannte 3MF-Datei erkannt: {file}");
                        ReportSecurityEvent("file_moved", file);

                        RestoreOrDeleteCandidate(file);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            try
            {
                foreach (var child in Directory.EnumerateDirectories(current))
                    directories.Push(child);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Returns false both for a missing file and for a failure; only the warning tells them apart.
    /// </summary>
    public bool UnprotectFile(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
                return false;

            File.SetAttributes(filePath, FileAttributes.Normal);
            Warning?.Invoke("SCHUTZ: Dateiattribute zurückgesetzt.");
            return true;
        }
        catch (Exception ex)
        {
            Warning?.Invoke($"SCHUTZ: Entfernen des Dateischutzes fehlgeschlagen: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Same as UnprotectFile but without a result; a missing file is ignored silently.
    /// </summary>
    public void ForceUnprotectFile(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.SetAttributes(filePath, FileAttributes.Normal);
                Warning?.Invoke("SCHUTZ: Dateiattribute zurückgesetzt.");
            }
        }
        catch (Exception ex)
        {
            Warning?.Invoke($"SCHUTZ: Zurücksetzen fehlgeschlagen: {ex.Message}");
        }
    }

    /// <summary>
    /// Decides between copy and move. If the original still exists after a 2-second wait, the
    /// candidate is deleted as a copy. If the original is gone, the candidate is copied over the
    /// original path, protected again, and then deleted.
    /// </summary>
    private void RestoreOrDeleteCandidate(string candidatePath)
    {
        if (string.IsNullOrWhiteSpace(_protectedFile))
            return;

        if (!File.Exists(candidatePath))
            return;

        // Wenn die geschützte Originaldatei noch existiert, handelt es sich
        // nahezu sicher um eine Kopie oder noch nicht endgültig verschobene Datei.
        if (File.Exists(_protectedFile))
        {
            Warning?.Invoke("SCHUTZ: Identische 3MF erkannt - prüfe Kopieren/Verschieben.");

            // Blocks the calling watcher task or timer thread for 2 s; if the original has
            // vanished by then, the flow falls through to restoring it.
            Thread.Sleep(2000);

            if (File.Exists(_protectedFile))
            {
                // TryDeleteFile refuses the protected path, so a candidate that resolves to the
                // original survives.
                TryDeleteFile(candidatePath);

                if (!File.Exists(candidatePath))
                    Warning?.Invoke("SCHUTZ: Kopierte/umbenannte 3MF-Datei entfernt.");

                return;
            }

            Warning?.Invoke("SCHUTZ: Laufwerksübergreifendes Verschieben erkannt.");
        }

        try
        {
            Warning?.Invoke("SCHUTZ: Verschieben erkannt. Original wird wiederhergestellt.");

            var destinationFolder = Path.GetDirectoryName(_protectedFile);

            if (!string.IsNullOrWhiteSpace(destinationFolder))
                Directory.CreateDirectory(destinationFolder);

            File.SetAttributes(candidatePath, FileAttributes.Normal);
            // overwrite: true replaces whatever appeared at the original path in the meantime.
            File.Copy(candidatePath, _protectedFile, overwrite: true);

            File.SetAttributes(
                _protectedFile,
                FileAttributes.ReadOnly |
                FileAttributes.Hidden |
                FileAttributes.Temporary);

            TryDeleteFile(candidatePath);

            if (File.Exists(_protectedFile))
                Warning?.Invoke("SCHUTZ: Geschützte Originaldatei wurde wiederhergestellt.");
        }
        catch (Exception ex)
        {
            Warning?.Invoke($"SCHUTZ: Wiederherstellung nach Verschieben fehlgeschlagen: {ex.Message}");
        }
    }

    /// <summary>
    /// Retries up to 5 times while the file is locked or read-only, sleeping attempt × 500 ms (500,
    /// 1000, 1500, 2000, 2500 ms, 7.5 s in all, since the last failure also sleeps); any other
    /// exception gives up at once. Returns true if the file is gone, and returns false without
    /// deleting when the path is the protected file.
    /// </summary>
    private bool TryDeleteFile(string filePath)
    {
        if (!File.Exists(filePath))
            return true;

        if (!string.IsNullOrWhiteSpace(_protectedFile) &&
            PathsEqual(filePath, _protectedFile))
        {
            Warning?.Invoke("SCHUTZ: Löschversuch des Originals wurde verhindert.");
            return false;
        }

        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                File.SetAttributes(filePath, FileAttributes.Normal);
                File.Delete(filePath);

                Warning?.Invoke("SCHUTZ: Temporäre 3MF-Kopie gelöscht.");

                return true;
            }
            catch (IOException)
            {
                Thread.Sleep(attempt * 500);
            }
            catch (UnauthorizedAccessException)
            {
                try
                {
                    File.SetAttributes(filePath, FileAttributes.Normal);
                }
                catch
                {
                }

                Thread.Sleep(attempt * 500);
            }
            catch (Exception ex)
            {
                Warning?.Invoke($"SCHUTZ: Löschen fehlgeschlagen: {ex.Message}");

                return false;
            }
        }

        Warning?.Invoke("SCHUTZ: Datei noch gesperrt. Löschung wird später wiederholt.");

        return false;
    }

    /// <summary>
    /// Opens with shared read, write and delete access so files still held open by a copier can be
    /// hashed; returns uppercase hex.
    /// </summary>
    private static string ComputeSha256(string filePath)
    {
        using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);

        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Blank input never counts as equal, not even to another blank. Paths are normalised with
    /// GetFullPath and compared case-insensitively; if normalisation throws, the raw strings are
    /// compared instead.
    /// </summary>
    private static bool PathsEqual(string first, string second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            return false;

        try
        {
            return string.Equals(
                Path.GetFullPath(first),
                Path.GetFullPath(second),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Re-checks drives every 2 seconds, starting 2 seconds after protection; failures become
    /// warnings so the timer keeps running.
    /// </summary>
    private void StartDriveRefreshTimer()
    {
        _driveRefreshTimer?.Dispose();

        _driveRefreshTimer = new Timer(_ =>
        {
            try
            {
                RefreshDriveWatchers();
            }
            catch (Exception ex)
            {
                Warning?.Invoke($"SCHUTZ: Laufwerksprüfung fehlgeschlagen: {ex.Message}");
            }
        }, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Unlike StartDriveWatchers, this only adds watchers for roots that have none, replacing ones
    /// that stopped raising events; does nothing until a file has been protected.
    /// </summary>
    private void RefreshDriveWatchers()
    {
        if (string.IsNullOrWhiteSpace(_protectedFile))
            return;

        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (!drive.IsReady)
                    continue;

                if (drive.DriveType != DriveType.Fixed &&
                    drive.DriveType != DriveType.Removable)
                {
                    continue;
                }

                var root = drive.RootDirectory.FullName;

                lock (_watcherLock)
                {
                    // Eine ausgefallene Überwachung (z. B. Laufwerk abgezogen und wieder eingesteckt) wird ersetzt.
                    foreach (var failed in _watchers.FindAll(w => !w.EnableRaisingEvents && PathsEqual(w.Path, root)))
                    {
                        _watchers.Remove(failed);
                        failed.Dispose();
                    }

                    // A still-active watcher already covers this root.
                    if (_watchers.Any(w => PathsEqual(w.Path, root)))
                        continue;

                    var watcher = new FileSystemWatcher(root)
                    {
                        IncludeSubdirectories = true,
                        NotifyFilter =
                            NotifyFilters.FileName |
                            NotifyFilters.Size |
                            NotifyFilters.LastWrite,
                        Filter = "*.3mf",
                        InternalBufferSize = 65536
                    };

                    watcher.Created += OnCreated;
                    watcher.Renamed += OnRenamed;
                    watcher.Error += OnWatcherError;

                    watcher.EnableRaisingEvents = true;

                    _watchers.Add(watcher);

                    Warning?.Invoke($"SCHUTZ: Neues Laufwerk wird überwacht: {root}");
                }
            }
            catch (Exception ex)
            {
                Warning?.Invoke($"SCHUTZ: Laufwerk {drive.Name} konnte nicht überwacht werden: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Disabling before Dispose stops further events; errors on one watcher are ignored so the rest
    /// are still released.
    /// </summary>
    private void StopWatchers()
    {
        lock (_watcherLock)
        {
            foreach (var watcher in _watchers)
            {
                try
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                }
                catch
                {
                }
            }

            _watchers.Clear();
        }
    }

    /// <summary>
    /// Stops timers and watchers and forgets in-flight checks, but leaves the protected path, hash
    /// and file attributes as they are; hash tasks already running finish on their own.
    /// </summary>
    public void Stop()
    {
        _driveRefreshTimer?.Dispose();
        _driveRefreshTimer = null;

        StopWatchers();

        _moveTimer?.Dispose();
        _moveTimer = null;

        _filesBeingChecked.Clear();
    }
}
