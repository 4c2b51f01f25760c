/*
 * Persists the state of the active print as indented camel-case JSON in one file, by default under
 * the user's local application data, and deletes the files that state names. Saves go through a
 * temporary file and a move, so a crash mid-write leaves the previous state intact. A
 * SemaphoreSlim keeps saves and loads from interleaving, and a file that fails to parse is renamed
 * aside and treated as no state.
 */
using GarraVel.Client.Models;
using System.IO;
using System.Text.Json;

namespace GarraVel.Client.Services;

/// <summary>
/// Counts deleted files and files whose deletion threw; blank or missing paths are in neither
/// count.
/// </summary>
public readonly record struct RecoveryCleanupResult(int DeletedFiles, int FailedFiles);


public sealed class RecoveryManager
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _statePath;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public RecoveryManager(string? stateDirectory = null)
    {
        var directory = stateDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GarraVel",
            "Recovery");
        Directory.CreateDirectory(directory);
        _statePath = Path.Combine(directory, "active-print.json");
    }

    /// <summary>
    /// Stamps UpdatedAtUtc on the caller's object before serialising, so the passed state is
    /// changed too.
    /// </summary>
    public async Task SaveAsync(RecoveryState state, CancellationToken cancellationToken = default)
    {
        state.UpdatedAtUtc = DateTime.UtcNow;
        var json = JsonSerializer.Serialize(state, JsonOptions);
        var temp = _statePath + ".tmp";

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await File.WriteAllTextAsync(temp, json, cancellationToken).ConfigureAwait(false);
            // The move replaces the old file in one step, so a reader sees either the old or the
            // new JSON.
            File.Move(temp, _statePath, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<RecoveryState?> LoadAsync(CancellationToken cancellationToken = default)
    {
        // Checked outside the gate; a file removed in between surfaces as an exception from
        // ReadAllTextAsync, which is not caught here.
        if (!File.Exists(_statePath))
            return null;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var json = await File.ReadAllTextAsync(_statePath, cancellationToken).ConfigureAwait(false);
            return JsonSerializer.Deserialize<RecoveryState>(json, JsonOptions);
        }
        catch (JsonException)
        {
            QuarantineCorruptState();
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Takes no gate and ignores all errors, so a locked file stays in place silently.
    /// </summary>
    public void Clear()
    {
        try
        {
            if (File.Exists(_statePath))
                File.Delete(_statePath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Entfernt die im Wiederherstellungszustand vermerkte temporäre Datei und die Download-Datei.
    /// </summary>
    public RecoveryCleanupResult CleanupRecoveredFiles(RecoveryState state)
    {
        var deleted = 0;
        var failed = 0;

        foreach (var path in new[] { state.TemporaryFilePath, state.DownloadFilePath })
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                continue;

            try
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                deleted++;
            }
            catch
            {
                failed++;
            }
        }

        return new RecoveryCleanupResult(deleted, failed);
    }

    private void QuarantineCorruptState()
    {
        try
        {
            // Second-precision timestamp, so two quarantines within the same second overwrite each
            // other.
            var corrupt = _statePath + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            File.Move(_statePath, corrupt, overwrite: true);
        }
        catch
        {
        }
    }
}
