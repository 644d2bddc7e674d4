namespace MelveLia.Crypto;

/// <summary>Serialises refresh exchanges behind a single gate and makes them idempotent.</summary>
public sealed class SingleFlightRefresh<TSession> where TSession : class, IRefreshableSession
{
    /// <summary>
    /// One permit: refreshes and replacements never run concurrently.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Func<TSession?> _readStored;
    private readonly Func<string> _disconnectedMessage;

    /// <summary>The stored session is re-read under the gate, and an exchange already completed over the same refresh token answers with what the store now holds, without exchanging again – so a rotated token is never replayed.</summary>
    public SingleFlightRefresh(Func<TSession?> readStored, string disconnectedMessage)
        : this(readStored, Fixed(disconnectedMessage)) { }

    /// <param name="disconnectedMessage">The exception text used when no session is stored.</param>
    public SingleFlightRefresh(Func<TSession?> readStored, Func<string> disconnectedMessage)
    {
        ArgumentNullException.ThrowIfNull(readStored);
        ArgumentNullException.ThrowIfNull(disconnectedMessage);
        _readStored = readStored;
        _disconnectedMessage = disconnectedMessage;
    }

    private static Func<string> Fixed(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        return () => message;
    }

    /// <returns>The session to retry with: a freshly exchanged one, or the one already stored when a refresh that just completed is superseded by this token.</returns>
    /// <exception cref="PasswordSyncException">No session is stored at all.</exception>
    public async Task<TSession> RefreshAsync(
        TSession intended,
        Func<TSession, CancellationToken, Task<TSession>> exchange,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(intended);
        ArgumentNullException.ThrowIfNull(exchange);
        // The wait is outside the try, so a cancelled wait never releases a permit it did not
        // take.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Re-read under the gate, since the previous holder may have replaced the session.
            var session = _readStored()
                ?? throw new PasswordSyncException(_disconnectedMessage());
            // A different token means another refresh or login has already replaced this session.
            // Returning it avoids sending a spent token.
            if (!string.Equals(session.RefreshToken, intended.RefreshToken, StringComparison.Ordinal))
                return session;
            // The exchange runs while the gate is held, so a slow exchange delays every other
            // refresh and ExclusiveAsync.
            return await exchange(session, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Runs a session *replacement* – login, sign-out – under the gate, so it cannot interleave with a refresh in flight.</summary>
    /// <returns>The replacement's own result.</returns>
    public async Task<T> ExclusiveAsync<T>(Func<T> replace)
    {
        ArgumentNullException.ThrowIfNull(replace);
        // Takes no cancellation token: this wait lasts until the gate frees.
        await _gate.WaitAsync().ConfigureAwait(false);
        try { return replace(); }
        finally { _gate.Release(); }
    }
}
