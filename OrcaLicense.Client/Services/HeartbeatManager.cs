/*
 * Runs a periodic license heartbeat and, while the device is blocked, a separate periodic unblock
 * check, each driven by its own DispatcherTimer. SetLicenseActive and SetDeviceBlocked each stop
 * the other timer, and a heartbeat that throws DeviceBlockedException switches to the blocked mode
 * itself. Failed heartbeats stretch the heartbeat interval exponentially up to a cap; a success
 * restores it. Ticks and their awaited continuations run on the dispatcher thread, so counters and
 * timers change on one thread. The interlocked flags only keep a slow action from being started
 * again by the next tick.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using GarraVel.Client.Exceptions;
using System;
using GarraVel.Client.Models;

namespace GarraVel.Client.Services;

public sealed class HeartbeatManager : IDisposable
{
    private readonly DispatcherTimer _heartbeatTimer;
    private readonly DispatcherTimer _blockedRetryTimer;
    private readonly Func<CancellationToken, Task<LicenseDeviceData>> _heartbeatAction;
    private readonly Func<CancellationToken, Task> _blockedRetryAction;
    private readonly CancellationToken _shutdownToken;
    private readonly Action<string>? _log;
    private readonly TimeSpan _normalHeartbeatInterval;
    private readonly TimeSpan _maximumBackoff;

    /// <summary>
    /// 1 while a heartbeat action is in flight, 0 otherwise; the tick handler sets and clears it
    /// with Interlocked.Exchange.
    /// </summary>
    private int _heartbeatIsRunning;
    private int _blockedRetryIsRunning;
    /// <summary>
    /// Counts heartbeat failures since the last success or mode change; it drives the backoff
    /// exponent.
    /// </summary>
    private int _consecutiveFailures;
    private bool _disposed;

    /// <summary>
    /// Defaults: heartbeat every minute, unblock check every 30 seconds, backoff capped at ten
    /// minutes. Timers are created here but start only on SetLicenseActive or SetDeviceBlocked.
    /// </summary>
    public HeartbeatManager(
        Func<CancellationToken, Task<LicenseDeviceData>> heartbeatAction,
        Func<CancellationToken, Task> blockedRetryAction,
        CancellationToken shutdownToken,
        Action<string>? log = null,
        TimeSpan? heartbeatInterval = null,
        TimeSpan? blockedRetryInterval = null,
        TimeSpan? maximumBackoff = null)
    {
        _heartbeatAction = heartbeatAction ?? throw new ArgumentNullException(nameof(heartbeatAction));
        _blockedRetryAction = blockedRetryAction ?? throw new ArgumentNullException(nameof(blockedRetryAction));
        _shutdownToken = shutdownToken;
        _log = log;
        _normalHeartbeatInterval = heartbeatInterval ?? TimeSpan.FromMinutes(1);
        _maximumBackoff = maximumBackoff ?? TimeSpan.FromMinutes(10);

        _heartbeatTimer = new DispatcherTimer { Interval = _normalHeartbeatInterval };
        _blockedRetryTimer = new DispatcherTimer { Interval = blockedRetryInterval ?? TimeSpan.FromSeconds(30) };

        _heartbeatTimer.Tick += HeartbeatTimer_Tick;
        _blockedRetryTimer.Tick += BlockedRetryTimer_Tick;
    }

    public event Action<LicenseDeviceData>? HeartbeatSucceeded;
    public event Action<DeviceBlockedException>? DeviceBlocked;
    public event Action<Exception>? HeartbeatFailed;
    public event Action<TimeSpan, int>? ReconnectScheduled;

    public bool IsHeartbeatActive => _heartbeatTimer.IsEnabled;
    public bool IsBlockedRetryActive => _blockedRetryTimer.IsEnabled;
    public int ConsecutiveFailures => _consecutiveFailures;

    /// <summary>
    /// Safe to call repeatedly: it resets backoff each time but starts the timer only if stopped.
    /// The first heartbeat comes one interval later, not immediately.
    /// </summary>
    public void SetLicenseActive()
    {
        ThrowIfDisposed();
        StopBlockedRetry();
        ResetBackoff();

        if (!_heartbeatTimer.IsEnabled)
        {
            _heartbeatTimer.Start();
            _log?.Invoke($"Automatischer Heartbeat gestartet (Intervall: {_heartbeatTimer.Interval.TotalSeconds:0} Sekunden).");
        }
    }

    /// <summary>
    /// Also resets the failure count, so heartbeats resumed later start from the normal interval.
    /// </summary>
    public void SetDeviceBlocked()
    {
        ThrowIfDisposed();
        StopHeartbeat();
        ResetBackoff();

        if (!_blockedRetryTimer.IsEnabled)
        {
            _blockedRetryTimer.Start();
            _log?.Invoke($"Automatische Entsperrprüfung gestartet (Intervall: {_blockedRetryTimer.Interval.TotalSeconds:0} Sekunden).");
        }
    }

    /// <summary>
    /// After Dispose this returns silently instead of throwing, so shutdown code may call it
    /// freely.
    /// </summary>
    public void Stop()
    {
        if (_disposed)
        {
            return;
        }

        StopHeartbeat();
        StopBlockedRetry();
        ResetBackoff();
    }

    /// <summary>
    /// Async void, so an exception escaping would reach the dispatcher; every path is caught. A
    /// tick arriving while the previous action still runs is dropped, not queued.
    /// </summary>
    private async void HeartbeatTimer_Tick(object? sender, EventArgs e)
    {
        if (_shutdownToken.IsCancellationRequested || Interlocked.Exchange(ref _heartbeatIsRunning, 1) != 0)
        {
            return;
        }

        try
        {
            // ConfigureAwait(true) resumes on the dispatcher thread, which the timer and event
            // calls below rely on.
            var data = await _heartbeatAction(_shutdownToken).ConfigureAwait(true);

            if (_consecutiveFailures > 0)
            {
                _log?.Invoke("Heartbeat-Verbindung wiederhergestellt.");
            }

            ResetBackoff();
            // An exception thrown by a HeartbeatSucceeded subscriber lands in the general catch
            // and counts as a heartbeat failure.
            HeartbeatSucceeded?.Invoke(data);
        }
        catch (OperationCanceledException) when (_shutdownToken.IsCancellationRequested)
        {
        }
        catch (Exception) when (_disposed)
        {
        }
        catch (DeviceBlockedException ex)
        {
            SetDeviceBlocked();
            DeviceBlocked?.Invoke(ex);
        }
        catch (Exception ex)
        {
            ScheduleReconnect();
            HeartbeatFailed?.Invoke(ex);
        }
        finally
        {
            Interlocked.Exchange(ref _heartbeatIsRunning, 0);
        }
    }

    /// <summary>
    /// Failures only get logged; unlike heartbeats there is no backoff, and the check keeps its
    /// fixed interval.
    /// </summary>
    private async void BlockedRetryTimer_Tick(object? sender, EventArgs e)
    {
        if (_shutdownToken.IsCancellationRequested || Interlocked.Exchange(ref _blockedRetryIsRunning, 1) != 0)
        {
            return;
        }

        try
        {
            await _blockedRetryAction(_shutdownToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_shutdownToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _log?.Invoke("Automatische Entsperrprüfung fehlgeschlagen: " + ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _blockedRetryIsRunning, 0);
        }
    }

    /// <summary>
    /// The timer keeps running and only its interval changes. With a 60-second interval, failures 1
    /// to 4 give 60, 120, 240 and 480 seconds; failure 5 would give 960 and is capped at 600. The
    /// exponent stops at 8, keeping the power from growing without bound.
    /// </summary>
    private void ScheduleReconnect()
    {
        _consecutiveFailures++;
        var exponent = Math.Min(_consecutiveFailures - 1, 8);
        var delaySeconds = Math.Min(
            _normalHeartbeatInterval.TotalSeconds * Math.Pow(2, exponent),
            _maximumBackoff.TotalSeconds);
        var delay = TimeSpan.FromSeconds(delaySeconds);

        _heartbeatTimer.Interval = delay;

        // Restarts the heartbeat timer if it was stopped while the failing action ran, unless
        // shutdown has been requested.
        if (!_heartbeatTimer.IsEnabled && !_shutdownToken.IsCancellationRequested)
        {
            _heartbeatTimer.Start();
        }

        _log?.Invoke($"Heartbeat fehlgeschlagen. Neuer Versuch in {delay.TotalSeconds:0} Sekunden (Versuch {_consecutiveFailures}).");
        ReconnectScheduled?.Invoke(delay, _consecutiveFailures);
    }

    private void ResetBackoff()
    {
        _consecutiveFailures = 0;
        _heartbeatTimer.Interval = _normalHeartbeatInterval;
    }

    private void StopHeartbeat()
    {
        if (_heartbeatTimer.IsEnabled)
        {
            _heartbeatTimer.Stop();
            _log?.Invoke("Automatischer Heartbeat gestoppt.");
        }
    }

    private void StopBlockedRetry()
    {
        if (_blockedRetryTimer.IsEnabled)
        {
            _blockedRetryTimer.Stop();
            _log?.Invoke("Automatische Entsperrprüfung gestoppt.");
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// Stops both timers and unhooks their handlers before setting the flag, because Stop does
    /// nothing once the object is disposed. A tick already in flight may still finish afterwards;
    /// its exceptions are swallowed by the _disposed filter.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        Stop();
        _heartbeatTimer.Tick -= HeartbeatTimer_Tick;
        _blockedRetryTimer.Tick -= BlockedRetryTimer_Tick;
        _disposed = true;
    }
}
