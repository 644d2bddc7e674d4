namespace MelveLia.Crypto;

/// <summary>
/// How many requests the native host takes from one kind of caller: a burst, then a steady few a
/// second. The allowance is per caller rather than per connection, so reconnecting does not
/// refill it.
/// </summary>
public sealed class NativeHostRateLimiter(Func<long> nowMs)
{
    private const double Burst = 30;
    private const double PerSecond = 5;

    private readonly Dictionary<NativeHostCaller, (double Left, long At)> _allowance = [];

    public NativeHostConnectionLimit OpenConnection(NativeHostCaller caller) => new(caller, this);

    internal bool TryTake(NativeHostCaller caller)
    {
        // The read and the write happen under one lock, so two connections of one caller cannot
        // both spend its last request.
        lock (_allowance)
        {
            long now = nowMs();
            // Refill is elapsed ms × 5 / 1000, capped at Burst. For example, 2000 ms after the
            // caller was left with 0, it has 10. A caller not yet seen starts with the full 30.
            double left = _allowance.TryGetValue(caller, out var was)
                ? Math.Min(Burst, was.Left + (now - was.At) * PerSecond / 1000)
                : Burst;
            bool taken = left >= 1;
            // The time is stored even when refused, because the refill up to now is already
            // counted in the stored Left and must not be added again.
            _allowance[caller] = (taken ? left - 1 : left, now);
            return taken;
        }
    }
}

/// <summary>One connection's share of <see cref="NativeHostRateLimiter"/>, and who it is.</summary>
public sealed class NativeHostConnectionLimit
{
    private readonly NativeHostRateLimiter _limiter;

    internal NativeHostConnectionLimit(NativeHostCaller caller, NativeHostRateLimiter limiter)
    {
        Caller = caller;
        _limiter = limiter;
    }

    public NativeHostCaller Caller { get; }

    /// <summary>Takes one request's allowance; false when the caller has used it up.</summary>
    public bool TryTake() => _limiter.TryTake(Caller);
}
