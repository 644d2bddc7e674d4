using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using MelveLia.Crypto;

namespace MelveLia.App.Reminders;

/// <summary>How one connection of the assignment stream ended.</summary>
public enum NativeStreamEnd
{
    /// <summary>The server closed it, or the caller stopped it.</summary>
    Closed,

    /// <summary>It failed: the network, a status to retry after, or an unreadable frame.</summary>
    Faulted,

    /// <summary>403: the grant does not carry <c>reminders:read</c>; reconnecting cannot fix it.</summary>
    Forbidden,

    /// <summary>The server has no stream (404, 405, 501): the poll carries on alone.</summary>
    Unsupported,
}

/// <summary>
/// The assignment stream: GET /api/native/v1/reminder-assignments/stream?tz=…, server-sent events
/// whose <c>data</c> is a whole set in the feed's shape, with the event's id. A comment line keeps it alive.
/// </summary>
public sealed class NativeAssignmentStream
{
    /// <summary>The longest line a frame may carry.</summary>
    const int MaxLine = 4 * 1024 * 1024;

    readonly HttpClient _http;
    readonly string _url;

    public NativeAssignmentStream(HttpClient http, string origin, string? tz)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _url = NativeAssignmentApi.Url(OAuthFlow.RequireSyncOrigin(origin), NativeAssignmentApi.Path + "/stream", tz);
    }

    /// <summary>Why the last run ended, when there is more to say than its <see cref="NativeStreamEnd"/>.</summary>
    public string? EndDetail { get; private set; }

    public void SetBearer(string accessToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    /// <summary>
    /// Holds the stream open until it ends: each set is handed to <paramref name="onSet"/> with its
    /// event id, and the connection coming up and every keep-alive to <paramref name="onAlive"/>.
    /// </summary>
    public async Task<NativeStreamEnd> RunAsync(Action<NativeAssignmentSet, string> onSet, Action onAlive, CancellationToken ct)
    {
        EndDetail = null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, _url);
            req.Headers.Accept.ParseAdd("text/event-stream");
            // ResponseHeadersRead returns once the headers arrive; buffering the body would wait
            // on a stream that does not end.
            using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

            switch (res.StatusCode)
            {
                case HttpStatusCode.Forbidden:
                    return NativeStreamEnd.Forbidden;
                case HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented:
                    EndDetail = ((int)res.StatusCode).ToString(CultureInfo.InvariantCulture);
                    return NativeStreamEnd.Unsupported;
                // 401 is Faulted, not Forbidden, so it is retried: a fresh token can fix it, while
                // a 403 cannot.
                case HttpStatusCode.Unauthorized:
                    EndDetail = "401, the access token was rejected";
                    return NativeStreamEnd.Faulted;
            }
            if (!res.IsSuccessStatusCode)
            {
                EndDetail = "HTTP " + ((int)res.StatusCode).ToString(CultureInfo.InvariantCulture);
                return NativeStreamEnd.Faulted;
            }

            // This signals that the connection is up before any frame arrives, so a quiet stream
            // still counts as alive.
            onAlive();
            using var body = new StreamReader(await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), Encoding.UTF8);
            var lines = new BoundedLineReader(body, MaxLine);
            // The id is never reset, so an event without its own id line is handed the last id
            // seen, or "" before any.
            string id = "";
            var data = new StringBuilder();

            while (await lines.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
            {
                if (line.Length == 0)
                {
                    // A blank line with no data before it, such as after a comment or an id-only
                    // event, dispatches nothing.
                    if (data.Length == 0) continue;
                    // One unreadable frame ends the whole connection as Faulted rather than being
                    // skipped.
                    if (NativeAssignmentApi.Read(data.ToString()) is not { } set)
                    {
                        EndDetail = "an unreadable frame";
                        return NativeStreamEnd.Faulted;
                    }
                    data.Clear();
                    onSet(set, id);
                }
                else if (line[0] == ':') onAlive();
                else if (Field(line, "id") is { } named) id = named;
                else if (Field(line, "data") is { } chunk) data.Append(data.Length > 0 ? "\n" : "").Append(chunk);
            }
            return NativeStreamEnd.Closed;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return NativeStreamEnd.Closed;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            EndDetail = $"{ex.GetType().Name}: {ex.Message}";
            return NativeStreamEnd.Faulted;
        }
    }

    /// <summary>The value of an event-stream field line, or null when the line is another field.</summary>
    static string? Field(string line, string name)
    {
        // "data:x" and "data: x" both give "x", and "data" alone gives "". "datax" is null, and
        // only one leading space is stripped.
        if (!line.StartsWith(name, StringComparison.Ordinal)) return null;
        if (line.Length == name.Length) return "";
        if (line[name.Length] != ':') return null;
        var value = line[(name.Length + 1)..];
        return value.StartsWith(' ') ? value[1..] : value;
    }
}

/// <summary>How long to wait before connecting the stream again.</summary>
public static class AssignmentStreamBackoff
{
    /// <summary>A connection that lasted this long was healthy: the next one is made at once.</summary>
    static readonly TimeSpan Healthy = TimeSpan.FromMinutes(1);

    static readonly TimeSpan First = TimeSpan.FromSeconds(1);
    static readonly TimeSpan Longest = TimeSpan.FromMinutes(5);

    /// <summary>The failures in a row after a connection that lasted <paramref name="lasted"/>.</summary>
    public static int Next(int failures, TimeSpan lasted) => lasted >= Healthy ? 0 : failures + 1;

    /// <summary>Doubling from a second up to five minutes, give or take a fifth; nothing after a healthy run.</summary>
    public static TimeSpan Delay(int failures, Random? random)
    {
        if (failures <= 0) return TimeSpan.Zero;
        // The doubling runs 1s, 2s, 4s and so on up to 256s at 9 failures; 10 or more stay at
        // 300s. The exponent is capped at 20.
        var wait = Math.Min(First.TotalSeconds * Math.Pow(2, Math.Min(failures - 1, 20)), Longest.TotalSeconds);
        // The jitter multiplies by 0.8 to 1.2, so a 300s wait becomes 240 to 360s.
        return TimeSpan.FromSeconds(wait * (0.8 + 0.4 * (random ?? Random.Shared).NextDouble()));
    }
}

/// <summary>Where the assignment stream stands.</summary>
public enum AssignmentStreamPhase { Connecting, Live, Lost, Idle, Halted }

/// <summary>The assignment stream's state since <see cref="Since"/>, for the log.</summary>
public sealed record AssignmentStreamStatus(AssignmentStreamPhase Phase, DateTimeOffset Since, int Failures = 0, TimeSpan Retry = default, string? Detail = null)
{
    public static AssignmentStreamStatus Start(DateTimeOffset now) => new(AssignmentStreamPhase.Connecting, now);

    /// <summary>Nothing to connect with: the origin cannot sync, or no token.</summary>
    public AssignmentStreamStatus Idled(DateTimeOffset now) => Phase == AssignmentStreamPhase.Idle ? this : new(AssignmentStreamPhase.Idle, now);

    /// <summary>Stopped for good this session.</summary>
    public AssignmentStreamStatus Halted(DateTimeOffset now, string reason) => new(AssignmentStreamPhase.Halted, now, Detail: reason);

    /// <summary>A connection ended; lost since the first of a run of ends.</summary>
    public AssignmentStreamStatus Ended(DateTimeOffset now, int failures, TimeSpan delay, string? detail)
        => new(AssignmentStreamPhase.Lost, Phase == AssignmentStreamPhase.Lost ? Since : now, failures, delay, detail);

    /// <summary>The stream delivered: live from now.</summary>
    public AssignmentStreamStatus Rising(DateTimeOffset now) => new(AssignmentStreamPhase.Live, now);

    /// <summary>A span as the log writes it: <c>42s</c>, <c>5m07s</c>, <c>3h02m</c>.</summary>
    public static string Brief(TimeSpan span)
    {
        // A negative span, as when the clock steps back, shows as 0s.
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        // Values truncate: 42.9s shows as 42s, 3:02:40 as 3h02m, and a day and two hours as
        // 26h00m.
        return span.TotalHours >= 1 ? $"{(int)span.TotalHours}h{span.Minutes:00}m"
            : span.TotalMinutes >= 1 ? $"{(int)span.TotalMinutes}m{span.Seconds:00}s"
            : $"{(int)span.TotalSeconds}s";
    }

    public string Describe(DateTimeOffset now) => Phase switch
    {
        AssignmentStreamPhase.Live => $"stream=live {Brief(now - Since)}",
        AssignmentStreamPhase.Lost => $"stream=lost {Brief(now - Since)} failures={Failures} retry={Brief(Retry)}" + (Detail is null ? "" : $" ({Detail})"),
        AssignmentStreamPhase.Halted => $"stream=halted ({Detail})",
        AssignmentStreamPhase.Idle => "stream=idle",
        _ => "stream=connecting",
    };
}
