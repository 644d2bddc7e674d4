using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelveLia.Crypto;

/// <summary>What the endpoint says about this account: how many devices are linked, and whether
/// there is one to link to.</summary>
public sealed record DeviceLinkStatus(int Linked, bool Offer);

/// <summary>The answer to a read or a redeem: which window it was in and what it said.</summary>
public sealed record DeviceLinkAnswer(DeviceLinkOutcome Outcome, DeviceLinkStatus? Status = null, string? Reason = null);

/// <summary>The answer to a mint: which window it was in, and the code itself, which the caller
/// shows once. On anything but <see cref="DeviceLinkOutcome.Done"/> there is no code.</summary>
public sealed record DeviceLinkMint(DeviceLinkOutcome Outcome, string? Code = null, string? Reason = null);

/// <summary>The answer to a carry: which window it was in, and how many of the account's sealed
/// rows moved. Zero moved is an ordinary success.</summary>
public sealed record DeviceLinkCarry(DeviceLinkOutcome Outcome, int Moved = 0, string? Reason = null);

/// <summary>
/// Reads and redeems the account's device-link status. One instance is one origin. The caller
/// owns the HttpClient.
/// </summary>
public sealed class NativeDeviceLinkApi
{
    /// <summary>The service's dedicated wording for the one 403 a device has to act on.</summary>
    private const string ReasonOtherAccount = "link_other_account";
    /// <summary>
    /// Reasons longer than this are dropped, not truncated.
    /// </summary>
    private const int MaxReasonLength = 64;

    private readonly HttpClient _http;
    private readonly string _origin;

    /// <summary>
    /// Uses the host's connected HttpClient, which keeps the host's proxy and trust settings.
    /// The origin is checked as a sync origin before any request is made.
    /// </summary>
    public NativeDeviceLinkApi(HttpClient http, string origin)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _origin = OAuthFlow.RequireSyncOrigin(origin);
    }

    /// <summary>Attaches the account's access token, the same header every other native call
    /// sends. The refresh token never goes here.</summary>
    public void SetBearer(string accessToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        // This sets the default headers of the caller's client, so every later request through
        // that HttpClient carries this token. Calling again replaces the previous one.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    /// <summary>The endpoint path.</summary>
    public static string StatusUrl(string origin)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(origin);
        // Surrounding whitespace and any trailing slashes are removed first, so an origin ending
        // in "/" or "//" still gives a single slash before "api". The sub-routes append to this
        // same base.
        return origin.Trim().TrimEnd('/') + "/api/native/v1/device-link";
    }

    /// <summary>The body of a redeem: the code as it was given.</summary>
    public static string RedeemBody(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        // The code is sent as given, with no trimming or case change.
        return JsonSerializer.Serialize(new Redeem { Code = code });
    }

    /// <summary>GET: is this account's device linked, and is there one to link to.</summary>
    public async Task<DeviceLinkAnswer> StatusAsync(CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, StatusUrl(_origin));
        req.Headers.Accept.ParseAdd("application/json");

        // The response is disposed on return, so the body has to be read inside ReadStatusAsync.
        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        return await ReadStatusAsync(res, ct).ConfigureAwait(false);
    }

    /// <summary>POST the code along with this account's bearer. The service decides everything;
    /// nothing here validates or compares.</summary>
    public async Task<DeviceLinkAnswer> RedeemAsync(string code, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, StatusUrl(_origin) + "/redeem")
        {
            Content = new StringContent(RedeemBody(code), Encoding.UTF8, "application/json"),
        };
        req.Headers.Accept.ParseAdd("application/json");

        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        return await ReadStatusAsync(res, ct).ConfigureAwait(false);
    }

    /// <summary>POST: put a fresh code on this signed-in account, for a phone to enter. A 2xx
    /// whose body holds no valid code, or cannot be read at all, reads back as
    /// <see cref="DeviceLinkOutcome.Retry"/>.</summary>
    public async Task<DeviceLinkMint> MintCodeAsync(CancellationToken ct = default)
    {
        // An empty body.
        using var req = new HttpRequestMessage(HttpMethod.Post, StatusUrl(_origin) + "/code");
        req.Headers.Accept.ParseAdd("application/json");

        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // The failure path reads the body only to pick up a reason; the status code decides the
        // outcome.
        if (!res.IsSuccessStatusCode)
        {
            var refused = await ReadFailureAsync(res, ct).ConfigureAwait(false);
            return new DeviceLinkMint(refused.Outcome, null, refused.Reason);
        }

        var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            var reply = JsonSerializer.Deserialize<MintReply>(body);
            // A body of literal null deserializes to null, and it reads as Retry like a code that
            // fails the check.
            return DeviceLink.IsCode(reply?.Code)
                ? new DeviceLinkMint(DeviceLinkOutcome.Done, reply!.Code)
                : new DeviceLinkMint(DeviceLinkOutcome.Retry);
        }
        catch (JsonException)
        {
            return new DeviceLinkMint(DeviceLinkOutcome.Retry);
        }
    }

    /// <summary>The body the carry route accepts.</summary>
    public static string CarryBody(string refreshToken)
    {
        ArgumentNullException.ThrowIfNull(refreshToken);
        // The contract's key is snake.
        return JsonSerializer.Serialize(new Carry { RefreshToken = refreshToken });
    }

    /// <summary>Hand the account's sealed rows to its current grant. The only argument is the
    /// token being displaced. Success means the service finished; how many rows it moved may be
    /// zero.</summary>
    public async Task<DeviceLinkCarry> CarryAsync(string oldRefreshToken, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(oldRefreshToken);

        using var req = new HttpRequestMessage(HttpMethod.Post, StatusUrl(_origin) + "/carry")
        {
            Content = new StringContent(CarryBody(oldRefreshToken), Encoding.UTF8, "application/json"),
        };
        req.Headers.Accept.ParseAdd("application/json");

        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            var refused = await ReadFailureAsync(res, ct).ConfigureAwait(false);
            return new DeviceLinkCarry(refused.Outcome, Reason: refused.Reason);
        }

        var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            // A 2xx whose body does not say how many rows moved is not a confirmation.
            var moved = JsonSerializer.Deserialize<CarryReply>(body)?.Moved;
            // A missing or null "moved" key and a negative count both read as Retry, not as zero
            // moved.
            return moved is { } counted && counted >= 0
                ? new DeviceLinkCarry(DeviceLinkOutcome.Done, counted)
                : new DeviceLinkCarry(DeviceLinkOutcome.Retry);
        }
        catch (JsonException)
        {
            return new DeviceLinkCarry(DeviceLinkOutcome.Retry);
        }
    }

    /// <summary>Takes away this device's connection. 204 is the one confirmation; any other
    /// 2xx reads as <see cref="DeviceLinkOutcome.Retry"/>. A refusal is read the way its code
    /// says.</summary>
    public async Task<DeviceLinkAnswer> UnlinkAsync(CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, StatusUrl(_origin) + "/unlink");
        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // This is tested before IsSuccessStatusCode because 204 also counts as success there. No
        // body is read on this path.
        if (res.StatusCode == HttpStatusCode.NoContent)
        {
            return new DeviceLinkAnswer(DeviceLinkOutcome.Done);
        }

        return res.IsSuccessStatusCode
            ? new DeviceLinkAnswer(DeviceLinkOutcome.Retry)
            : await ReadFailureAsync(res, ct).ConfigureAwait(false);
    }

    private static async Task<DeviceLinkAnswer> ReadStatusAsync(HttpResponseMessage res, CancellationToken ct)
    {
        if (!res.IsSuccessStatusCode)
        {
            return await ReadFailureAsync(res, ct).ConfigureAwait(false);
        }

        var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            // The route's shape {linked, offer}. A 2xx whose body does not say how
            // many devices are linked is not a confirmation.
            var reply = JsonSerializer.Deserialize<StatusReply>(body);
            // A missing or null "linked" key and a negative count read as Retry. A missing "offer"
            // becomes false, so an incomplete reply can never lead to an ask.
            return reply?.Linked is { } linked && linked >= 0
                ? new DeviceLinkAnswer(DeviceLinkOutcome.Done, new DeviceLinkStatus(linked, reply.Offer ?? false))
                : new DeviceLinkAnswer(DeviceLinkOutcome.Retry);
        }
        catch (JsonException)
        {
            // A 200 that is not our contract (a proxy, an old host) must not read as an answer.
            return new DeviceLinkAnswer(DeviceLinkOutcome.Retry);
        }
    }

    private static async Task<DeviceLinkAnswer> ReadFailureAsync(HttpResponseMessage res, CancellationToken ct)
    {
        var reason = await ReasonAsync(res, ct).ConfigureAwait(false);
        // An exact, case-sensitive match on the filtered reason is the only way to reach
        // OtherAccount. Every status not listed reads as Retry: 401, 429, any 5xx, or a 3xx that
        // reaches here. So does a refusal whose body is not JSON.
        var outcome = res.StatusCode switch
        {
            HttpStatusCode.Forbidden => reason == ReasonOtherAccount
                ? DeviceLinkOutcome.OtherAccount
                : DeviceLinkOutcome.Refused,

            HttpStatusCode.BadRequest or HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed
                => DeviceLinkOutcome.Refused,

            HttpStatusCode.Gone => DeviceLinkOutcome.CodeInvalid,

            _ => DeviceLinkOutcome.Retry,
        };
        return new DeviceLinkAnswer(outcome, Reason: reason);
    }

    /// <summary>The service's short machine wording. Kept only when it is bounded lower_snake,
    /// so the caller can log it without a hostile value riding along.</summary>
    private static async Task<string?> ReasonAsync(HttpResponseMessage res, CancellationToken ct)
    {
        // The whole error body is read before the length check.
        var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            var s = JsonSerializer.Deserialize<ErrorReply>(body)?.Error;
            // The reason is kept only if it is 1 to 64 characters, all a-z or underscore.
            // "link_other_account" is 18 characters and passes. Any uppercase letter, digit or
            // space drops the whole value to null.
            return s is { Length: > 0 and <= MaxReasonLength } && s.All(c => c is >= 'a' and <= 'z' or '_')
                ? s
                : null;
        }
        catch (JsonException)
        {
            // A non-JSON error page leaves the reason null, and the status code alone still picks
            // the outcome.
            return null;
        }
    }

    private sealed class Redeem
    {
        [JsonPropertyName("code")]
        public string Code { get; set; } = "";
    }

    private sealed class Carry
    {
        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; } = "";
    }

    private sealed class CarryReply
    {
        [JsonPropertyName("moved")]
        public int? Moved { get; set; }
    }

    /// <summary>
    /// The fields are nullable so a missing key can be told apart from 0 or false. Under the
    /// default serializer options the keys match case-sensitively, so "Linked" would read as
    /// missing.
    /// </summary>
    private sealed class StatusReply
    {
        [JsonPropertyName("linked")]
        public int? Linked { get; set; }

        [JsonPropertyName("offer")]
        public bool? Offer { get; set; }
    }

    private sealed class MintReply
    {
        [JsonPropertyName("code")]
        public string? Code { get; set; }
    }

    private sealed class ErrorReply
    {
        [JsonPropertyName("error")]
        public string? Error { get; set; }
    }
}
