using System;
using System.Threading;
using System.Threading.Tasks;

namespace MelveLia.Crypto;

/// <summary>Wraps one call to <see cref="PasswordApiClient"/> so that a rate limit waits itself out and an expired token is
/// renewed once on the way through, rather than reaching the caller as the error it saw first.</summary>
public static class PasswordApiRetry
{
    /// <summary>How long to hold off when a 429 carried no usable <c>Retry-After</c>, and the least we ever wait.</summary>
    public static readonly TimeSpan DefaultRetryAfter = TimeSpan.FromSeconds(1);

    /// <summary>How long we will hold off, whatever <c>Retry-After</c> asked, so that a misreported delay cannot freeze the page.</summary>
    public static readonly TimeSpan MaxRetryAfter = TimeSpan.FromSeconds(30);

    /// <summary>How many rate-limit waits one call may take before the error reaches the caller.</summary>
    public const int MaxRateLimitWaits = 6;

    /// <summary>Calls the server, waiting out a rate limit and renewing the session once if it expires. Either
    /// giving up keeps the real error.</summary>
    /// <remarks>
    /// The two are counted separately because a throttle is the server being busy and an expiry is the session going stale.
    /// </remarks>
    public static Task<T> SendAsync<T>(
        Func<CancellationToken, Task<T>> send, Func<CancellationToken, Task> reauthenticate, CancellationToken ct = default)
    {
        // Production pacing uses Task.Delay; the overload below takes the wait as a parameter so
        // it can be replaced.
        return SendAsync(send, reauthenticate, Task.Delay, ct);
    }

    public static async Task<T> SendAsync<T>(
        Func<CancellationToken, Task<T>> send,
        Func<CancellationToken, Task> reauthenticate,
        Func<TimeSpan, CancellationToken, Task> wait,
        CancellationToken ct = default)
    {
        // reauthenticate may be null, in which case a 401 reaches the caller unchanged.
        ArgumentNullException.ThrowIfNull(send);
        ArgumentNullException.ThrowIfNull(wait);

        // The two budgets are independent and a renewal does not reset the wait count, so one call
        // sends at most 6 + 1 + 1 = 8 times.
        int waits = 0;
        bool refreshed = false;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Any other status, or a 429 or 401 whose budget is spent, fails both filters and
                // propagates as the original exception.
                return await send(ct).ConfigureAwait(false);
            }
            catch (PasswordApiException ex) when (ex.StatusCode == 429 && waits < MaxRateLimitWaits)
            {
                waits++;
                // The wait observes ct, so cancelling during a pause throws instead of sending
                // again.
                await wait(Pause(ex.RetryAfter), ct).ConfigureAwait(false);
            }
            catch (PasswordApiException ex) when (ex.StatusCode == 401 && !refreshed && reauthenticate != null)
            {
                // Set before renewing so that a 401 after the renewal goes to the caller rather
                // than looping.
                refreshed = true;
                await reauthenticate(ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Runs a call that returns nothing, paced and renewed the same way.</summary>
    public static async Task SendAsync(Func<CancellationToken, Task> send, Func<CancellationToken, Task> reauthenticate, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(send);
        // The bool only adapts the call to the generic loop and is discarded.
        await SendAsync(async c => { await send(c).ConfigureAwait(false); return true; }, reauthenticate, ct).ConfigureAwait(false);
    }

    /// <summary>How long to hold off: what the server asked, clamped between the default and the maximum.</summary>
    public static TimeSpan Pause(TimeSpan? asked)
    {
        // A null, negative or sub-second value becomes 1 s; 0.2 s gives 1 s, 5 s stays 5 s, and 45
        // s is capped at 30 s below.
        TimeSpan delay = asked.HasValue && asked.Value >= DefaultRetryAfter ? asked.Value : DefaultRetryAfter;
        return delay > MaxRetryAfter ? MaxRetryAfter : delay;
    }
}
