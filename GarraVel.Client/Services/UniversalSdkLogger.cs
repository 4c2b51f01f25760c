using TELSAREX.UniversalClientSdk;


namespace GarraVel.Client.Services;

/// <summary>
/// Bridge der generischen SDK-Logs in das bereits vorhandene UI-/Diagnoseprotokoll.
/// Das SDK selbst bleibt UI-frei; ein Logger darf deshalb nie direkt WPF anfassen.
/// </summary>
public sealed class UniversalSdkLogger : IUniversalClientLogger
{
    private readonly Action<string> _write;

    /// <summary>
    /// A null delegate fails here, so Log needs no null check.
    /// </summary>
    public UniversalSdkLogger(Action<string> write)
    {
        _write = write ?? throw new ArgumentNullException(nameof(write));
    }

    public void Log(UniversalClientLogLevel level, string message, Exception? exception = null)
    {
        // Unlisted levels, including ones added later, fall back to the plain Information prefix.
        var prefix = level switch
        {
            UniversalClientLogLevel.Trace => "API v3 TRACE",
            UniversalClientLogLevel.Information => "API v3",
            UniversalClientLogLevel.Warning => "API v3 WARNUNG",
            UniversalClientLogLevel.Error => "API v3 FEHLER",
            _ => "API v3"
        };

        // Only exception.Message is written; stack trace and inner exceptions are dropped.
        _write(exception is null ? $"{prefix}: {message}" : $"{prefix}: {message} | {exception.Message}");
    }
}
