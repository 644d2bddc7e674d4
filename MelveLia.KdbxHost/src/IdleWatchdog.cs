namespace MelveLia.Kdbx.Host;

/// <summary>
/// Closes the host when no request has arrived for a while.
/// </summary>
/// <remarks>
/// <para>
/// The host holds a master password and a logged-out vault's key, and the point of logging out is
/// that those are gone. If the process outlives that — Swift crashed, or the terminal a developer ran
/// it from was closed — they would sit in memory forever. This closes them instead. Every request
/// resets the clock, and a running request extends it up to a hard ceiling, so a slow save or a big
/// attachment chunk is not mistaken for an abandoned one.
/// </para>
/// The only state shared with the reading thread is Interlocked/atomic — a time and a flag — and
/// <see cref="System.Threading.Timer"/> callbacks are single-threaded against one another. The one timer is also reset
/// from the reading thread (<see cref="RequestStarted"/> and <see cref="RequestFinished"/>) and re-armed from
/// its own callback (<see cref="Tick"/>); <see cref="System.Threading.Timer.Change(System.TimeSpan,System.TimeSpan)"/>
/// documents that those are thread-safe against each other, so a reset racing a firing neither loses
/// the wake it replaces nor double-fires.
/// </remarks>
internal sealed class IdleWatchdog : System.IDisposable
{
    private readonly System.TimeSpan _idleTimeout;
    private readonly System.TimeSpan _requestCeiling;
    private readonly System.Action _expired;
    private readonly System.Threading.Timer _timer;

    /// <summary>
    /// Zero means no request is running; otherwise this holds the TickCount64 at which the running
    /// request started.
    /// </summary>
    private long _requestStarted;

    /// <summary>
    /// Watches a host whose idle clock starts now, before its first request has arrived.
    /// </summary>
    public IdleWatchdog(System.TimeSpan idleTimeout, System.TimeSpan requestCeiling, System.Action expired)
    {
        _idleTimeout = idleTimeout;
        _requestCeiling = requestCeiling;
        _expired = expired;
        // Created disarmed and armed only after _timer is assigned, because Tick reads _timer and
        // must not run before the field is set.
        _timer = new System.Threading.Timer(_ => Tick(), null, System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
        _timer.Change(idleTimeout, System.Threading.Timeout.InfiniteTimeSpan);
    }

    public void RequestStarted()
    {
        // The start time is stored before re-arming, so a tick from the new wake already sees the
        // request as running.
        System.Threading.Interlocked.Exchange(ref _requestStarted, System.Environment.TickCount64);
        _timer.Change(_idleTimeout, System.Threading.Timeout.InfiniteTimeSpan);
    }

    public void RequestFinished()
    {
        System.Threading.Interlocked.Exchange(ref _requestStarted, 0);
        _timer.Change(_idleTimeout, System.Threading.Timeout.InfiniteTimeSpan);
    }

    private void Tick()
    {
        var started = System.Threading.Interlocked.Read(ref _requestStarted);
        if (started != 0)
        {
            // A request is running: close it only past the hard ceiling.
            var remaining = _requestCeiling - System.TimeSpan.FromMilliseconds(System.Environment.TickCount64 - started);
            if (remaining > System.TimeSpan.Zero)
            {
                _timer.Change(remaining, System.Threading.Timeout.InfiniteTimeSpan);
                return;
            }
        }
        // The timer is not re-armed here, so it fires again only if a later request resets it.
        _expired();
    }

    public void Dispose() => _timer.Dispose();
}
