/*
 * Deletes files older than a given age under a set of root folders and reports how many were
 * deleted and how many failed. Only files are removed; folders stay in place.
 */
namespace GarraVel.Client.Services;

public sealed class TempFileManager
{
    private readonly string[] _managedRoots;

    /// <summary>
    /// With no arguments, the temporary GarraVel folder and the local-app-data Downloads folder are
    /// used.
    /// </summary>
    public TempFileManager(params string[] managedRoots)
        => _managedRoots = managedRoots.Length > 0
            ? managedRoots
            : [
                Path.Combine(Path.GetTempPath(), "GarraVel"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarraVel", "Downloads")
            ];

    public TempCleanupResult Cleanup(TimeSpan maximumAge)
    {
        var deleted = 0;
        var failed = 0;
        // A zero age sets the cutoff to now, so almost every file qualifies.
        var cutoff = DateTime.UtcNow.Subtract(maximumAge);
        foreach (var root in _managedRoots)
        {
            if (!Directory.Exists(root))
                continue;

            foreach (var file in EnumerateSafely(root))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < cutoff)
                    {
                        // Clearing attributes removes read-only flags that would make File.Delete
                        // fail.
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                        deleted++;
                    }
                }
                catch
                {
                    // Errors from reading the time, changing attributes or deleting are counted
                    // per file, so one locked file does not stop the run.
                    failed++;
                }
            }
        }

        return new TempCleanupResult(deleted, failed);
    }

    private static IEnumerable<string> EnumerateSafely(string root)
    {
        try
        {
            // Listing eagerly surfaces enumeration errors here, and any error skips the whole
            // root.
            return Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }).ToList();
        }
        catch
        {
            return [];
        }
    }
}

public readonly record struct TempCleanupResult(int DeletedFiles, int FailedFiles);
