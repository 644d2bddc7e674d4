using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelveLia.Crypto;

/// <summary>
/// The device snooze endpoint: PUT /api/native/v1/reminder-snooze with <c>occurrence_id</c> and <c>ring_at</c>.
/// </summary>
public sealed class NativeSnoozeApi
{
    /// <summary>
    /// The reason string that marks a non-active reply as PastForTheServer; it is compared exactly
    /// and case-sensitively.
    /// </summary>
    const string ReasonPast = "past";

    readonly HttpClient _http;
    readonly string _origin;

    public NativeSnoozeApi(HttpClient http, string origin)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _origin = OAuthFlow.RequireSyncOrigin(origin);
    }

    public void SetBearer(string accessToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        // This sets the header on the shared client, so every later request through it carries
        // this token.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    public static string SnoozeUrl(string origin)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(origin);
        // Whitespace and trailing slashes are stripped first so the path never gets a doubled
        // slash.
        return origin.Trim().TrimEnd('/') + "/api/native/v1/reminder-snooze";
    }

    /// <summary>
    /// The exact JSON body sent for a snooze. The ring time is written in UTC as
    /// <c>yyyy-MM-ddTHH:mm:ssZ</c> using the invariant culture.
    /// </summary>
    public static string Body(OwedSnooze snooze)
    {
        ArgumentNullException.ThrowIfNull(snooze);

        // The offset is folded into UTC and fractions of a second are dropped: 06:00:30.9+02:00 is
        // sent as 04:00:30Z.
        var body = new Write
        {
            OccurrenceId = snooze.OccurrenceId,
            RingAt = snooze.RingAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
        };
        return JsonSerializer.Serialize(body);
    }

    public async Task<SnoozeWriteOutcome> SendAsync(OwedSnooze snooze, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(snooze);

        using var req = new HttpRequestMessage(HttpMethod.Put, SnoozeUrl(_origin))
        {
            Content = new StringContent(Body(snooze), Encoding.UTF8, "application/json"),
        };
        req.Headers.Accept.ParseAdd("application/json");

        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);

        // The status is read before the body: these refusals carry no body worth parsing.
        if (res.StatusCode is System.Net.HttpStatusCode.BadRequest
            or System.Net.HttpStatusCode.Forbidden
            or System.Net.HttpStatusCode.NotFound
            or System.Net.HttpStatusCode.MethodNotAllowed)
            return SnoozeWriteOutcome.Refused;

        // Any other non-success status, such as 401, 429 or 500, is treated as passing and is
        // retried.
        if (!res.IsSuccessStatusCode)
            return SnoozeWriteOutcome.Retry;

        return Read(await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }

    static SnoozeWriteOutcome Read(string body)
    {
        Reply? reply;
        try
        {
            reply = JsonSerializer.Deserialize<Reply>(body);
        }
        catch (JsonException)
        {
            // A success reply that will not parse does not confirm the snooze, so it is retried.
            return SnoozeWriteOutcome.Retry;
        }

        // Without an active flag the snooze is not confirmed either way.
        if (reply?.Active is not bool active)
            return SnoozeWriteOutcome.Retry;

        if (active)
            return SnoozeWriteOutcome.Ringing;

        // A missing or different reason, including other casing of "past", counts as
        // NothingWillRing.
        return reply.Reason == ReasonPast
            ? SnoozeWriteOutcome.PastForTheServer
            : SnoozeWriteOutcome.NothingWillRing;
    }

    sealed class Write
    {
        [JsonPropertyName("occurrence_id")] public string OccurrenceId { get; set; } = "";
        [JsonPropertyName("ring_at")] public string RingAt { get; set; } = "";
    }

    sealed class Reply
    {
        /// <summary>
        /// Nullable so that an absent field reads as null, which Read sends to Retry, rather than
        /// as false.
        /// </summary>
        [JsonPropertyName("active")] public bool? Active { get; set; }
        [JsonPropertyName("reason")] public string? Reason { get; set; }
    }
}

/// <summary>
/// How a snooze write came back.
/// </summary>
public enum SnoozeWriteOutcome
{
    /// <summary>
    /// Success, and the reply says the reminder is active: it will ring again.
    /// </summary>
    Ringing,

    /// <summary>
    /// Success, but the reply says the reminder is not active and gives no "past" reason.
    /// </summary>
    NothingWillRing,

    /// <summary>
    /// Success, the reminder is not active, and the reply gives the reason "past".
    /// </summary>
    PastForTheServer,

    /// <summary>
    /// 400, 403, 404 or 405: the server would not act.
    /// </summary>
    Refused,

    /// <summary>
    /// Any other failure status, or a reply that could not be read: try again later.
    /// </summary>
    Retry,
}
