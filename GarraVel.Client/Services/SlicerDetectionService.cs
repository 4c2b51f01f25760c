/*
 * Returns the first existing slicer path, checking the fixed install under Program Files before
 * the configured path, so the installed copy wins; returns null if neither exists.
 */
using System.IO;

namespace GarraVel.Client.Services;

public class SlicerDetectionService
{
    public string? FindSlicer(string configuredPath)
    {
        var candidates = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\MSM\TELSAREX-OrcaSlicer\TELSAREX-OrcaSlicer.exe",
            configuredPath
        };

        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            if (File.Exists(candidate)) return candidate;
        }

        return null;
    }
}
