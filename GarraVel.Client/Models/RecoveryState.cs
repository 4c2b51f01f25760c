/*
 * Holds the stage, the time and optional temporary and download file paths of one job, with the
 * UTC creation time as the default timestamp.
 */
namespace GarraVel.Client.Models;

/// <summary>
/// Persistierter Schleusenstatus für crashsichere Slicer-Wiederaufnahme.
/// </summary>
public sealed class RecoveryState
{
    public string JobUuid { get; set; } = "";
    public string Stage { get; set; } = "unknown";
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public string? TemporaryFilePath { get; set; }
    public string? DownloadFilePath { get; set; }
}
