using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelveLia.Crypto;

/// <summary>The account server's password routes, all in one place, beside the device-link and
/// reminder-snooze families under <c>/api/native/v1</c>.</summary>
internal static class PasswordApiPaths
{
    public const string Keyring = "/api/native/v1/passwords/keyring";
    public const string Entries = "/api/native/v1/passwords/entries";
    /// <summary>
    /// Create, put and delete share this route. The key at the top of the body (create, put or
    /// delete) says which.
    /// </summary>
    public const string EntriesBatch = Entries + "/batch";
    public const string Files = "/api/native/v1/passwords/files";
    public const string FilesBatch = Files + "/batch";
    public const string Uploads = "/api/native/v1/passwords/uploads";
}

/// <summary>
/// The password sync routes of the account: the keyring and the entries. One instance is one
/// origin; the caller owns the HttpClient and the bearer on it. A refusal is thrown as
/// <see cref="PasswordApiException"/>, which <see cref="PasswordApiRetry"/> paces and renews.
/// </summary>
public sealed class PasswordApiClient
{
    private readonly HttpClient _http;
    private readonly string _origin;

    public PasswordApiClient(HttpClient http, string origin)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // The origin is checked and normalised once here, so no request is ever built for an
        // origin sync refuses.
        _origin = OAuthFlow.RequireSyncOrigin(origin);
    }

    /// <summary>The account's keyring, or null when the account holds none yet.</summary>
    public async Task<RemoteKeyring?> GetKeyringAsync(CancellationToken ct = default)
    {
        var (status, body) = await SendAsync(_http, HttpMethod.Get, _origin + PasswordApiPaths.Keyring, null, ct,
            static (s, _) => s == 404).ConfigureAwait(false);
        return status is 404 or 204 ? null : JsonSerializer.Deserialize<RemoteKeyring>(body);
    }

    /// <summary>Writes <paramref name="keyring"/> over the account's, only if the account's is still at
    /// <paramref name="expectedRev"/> (409 <c>rev_conflict</c> otherwise). <paramref name="recovery"/> says
    /// whether the recovery wrap is kept as the account holds it, set, or removed.</summary>
    public async Task PutKeyringAsync(SyncKeyring keyring, long expectedRev, CancellationToken ct = default,
        RecoveryWrite recovery = RecoveryWrite.Keep)
    {
        ArgumentNullException.ThrowIfNull(keyring);
        var put = new KeyringPut
        {
            SaltB64 = keyring.SaltB64,
            Kdf = RemoteKdf.Of(keyring.KdfSpec),
            WrappedDek = keyring.WrappedDek,
            DekId = keyring.DekId,
            WrappedRecovery = recovery switch
            {
                RecoveryWrite.Set => keyring.WrappedRecovery
                    ?? throw new ArgumentException("no recovery wrap to set", nameof(keyring)),
                RecoveryWrite.Removed => "",
                _ => null,
            },
            ExpectedRev = expectedRev,
        };
        await SendAsync(_http, HttpMethod.Put, _origin + PasswordApiPaths.Keyring, Json(put), ct).ConfigureAwait(false);
    }

    /// <summary>Deletes <paramref name="ids"/> in one batch, each against its expected revision when
    /// <paramref name="expectedRevs"/> holds one. Null when the server has no batch route.</summary>
    public async Task<IReadOnlyList<BatchDeleteResult>?> DeleteEntriesAsync(IReadOnlyList<string> ids,
        IReadOnlyDictionary<string, int>? expectedRevs, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ids);
        var batch = new { delete = ids.Select(id => new
        {
            id,
            expected_rev = expectedRevs != null && expectedRevs.TryGetValue(id, out int rev) ? rev : (int?)null,
        }) };
        var (status, body) = await SendAsync(_http, HttpMethod.Post, _origin + PasswordApiPaths.EntriesBatch, Json(batch),
            ct, static (s, _) => s is 404 or 405).ConfigureAwait(false);
        // A reply without a delete list gives an empty list.
        return status is 404 or 405 ? null : JsonSerializer.Deserialize<BatchReply>(body)?.Delete ?? [];
    }

    /// <summary>Deletes one entry, against <paramref name="expectedRev"/> when given.</summary>
    public async Task DeleteEntryAsync(string id, long? expectedRev, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        // The id is escaped so a slash or "?" in it stays inside one path segment.
        string url = _origin + PasswordApiPaths.Entries + "/" + Uri.EscapeDataString(id)
            + (expectedRev is { } rev ? "?expected_rev=" + rev : "");
        await SendAsync(_http, HttpMethod.Delete, url, null, ct).ConfigureAwait(false);
    }

    /// <summary>One page of the account's entries: the whole set when <paramref name="cursor"/> is null (a
    /// bootstrap), else what changed since that cursor; <paramref name="after"/> resumes a paged answer.</summary>
    public async Task<RemoteEntryList> ListEntriesAsync(string? cursor, string? after, CancellationToken ct = default)
    {
        // A null or empty cursor or after is left out. For example, cursor "c1" with no after
        // gives "?cursor=c1", and neither gives no query string.
        string query = string.Join("&", new[] { ("cursor", cursor), ("after", after) }
            .Where(q => !string.IsNullOrEmpty(q.Item2)).Select(q => q.Item1 + "=" + Uri.EscapeDataString(q.Item2!)));
        var (_, body) = await SendAsync(_http, HttpMethod.Get, _origin + PasswordApiPaths.Entries + (query.Length > 0 ? "?" + query : ""), null, ct)
            .ConfigureAwait(false);
        // A body of JSON null gives an empty list instead of null.
        return JsonSerializer.Deserialize<RemoteEntryList>(body) ?? new RemoteEntryList();
    }

    /// <summary>Creates <paramref name="items"/> in one batch, each at its own rev.</summary>
    public async Task<IReadOnlyList<BatchCreateResult>> CreateEntriesAsync(IReadOnlyList<SyncCipherItem> items,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(items);
        // The anonymous members' names are the wire names, so renaming them changes the request.
        var batch = new { create = items.Select(i => new { id = i.Id, rev = i.Rev, payload = i.Payload, kind = i.EntryKind }) };
        var (_, body) = await SendAsync(_http, HttpMethod.Post, _origin + PasswordApiPaths.EntriesBatch, Json(batch), ct)
            .ConfigureAwait(false);
        return JsonSerializer.Deserialize<BatchReply>(body)?.Create ?? [];
    }

    /// <summary>Writes each put's item at its rev, only where the account still holds its expected rev
    /// (<c>rev_conflict</c> in the reply otherwise).</summary>
    public async Task<IReadOnlyList<BatchPutResult>> PutEntriesAsync(IReadOnlyList<SyncPut> puts,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(puts);
        var batch = new { put = puts.Select(p => new
        {
            id = p.Item.Id, rev = p.Item.Rev, payload = p.Item.Payload, kind = p.Item.EntryKind, expected_rev = p.ExpectedRev,
        }) };
        var (_, body) = await SendAsync(_http, HttpMethod.Post, _origin + PasswordApiPaths.EntriesBatch, Json(batch), ct)
            .ConfigureAwait(false);
        return JsonSerializer.Deserialize<BatchReply>(body)?.Put ?? [];
    }

    internal static StringContent Json<T>(T value) =>
        new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");

    /// <summary>One exchange with the account. A failure status is thrown as
    /// <see cref="PasswordApiException"/> unless <paramref name="keep"/> says the caller reads it.</summary>
    internal static async Task<(int Status, string Body)> SendAsync(HttpClient http, HttpMethod method, string url,
        HttpContent? content, CancellationToken ct, Func<int, string, bool>? keep = null)
    {
        using var req = new HttpRequestMessage(method, url) { Content = content };
        req.Headers.Accept.ParseAdd("application/json");
        using var res = await http.SendAsync(req, ct).ConfigureAwait(false);
        // The body is read before the status check so a failure can carry its error word.
        string body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        int status = (int)res.StatusCode;
        // keep is consulted only for failure statuses; successes always return.
        if (res.IsSuccessStatusCode || keep?.Invoke(status, body) == true)
            return (status, body);
        throw PasswordApiException.From(res, body);
    }

    private sealed class KeyringPut
    {
        [JsonPropertyName("salt_b64")] public string SaltB64 { get; set; } = "";
        [JsonPropertyName("kdf")] public RemoteKdf Kdf { get; set; } = new();
        [JsonPropertyName("wrapped_dek")] public string WrappedDek { get; set; } = "";
        [JsonPropertyName("dek_id")] public string? DekId { get; set; }

        // Left out to keep the account's recovery wrap; empty to remove it.
        [JsonPropertyName("wrapped_recovery"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? WrappedRecovery { get; set; }

        [JsonPropertyName("expected_rev")] public long ExpectedRev { get; set; }
    }
}

/// <summary>A refusal from the account server: its status, its short error word (such as
/// <c>rev_conflict</c>) and how long it asked to be left alone.</summary>
public sealed class PasswordApiException : Exception
{
    public PasswordApiException(int statusCode, string? error = null, TimeSpan? retryAfter = null)
        : base($"The MelveLia account answered HTTP {statusCode}" + (error is null ? "." : $" ({error})."))
    {
        StatusCode = statusCode;
        Error = error;
        RetryAfter = retryAfter;
    }

    public int StatusCode { get; }
    public string? Error { get; }
    public TimeSpan? RetryAfter { get; }

    internal static PasswordApiException From(HttpResponseMessage res, string body)
    {
        string? error = null;
        // A body that is not JSON leaves Error null, and the status is still reported.
        try { error = JsonSerializer.Deserialize<ErrorReply>(body)?.Error; }
        catch (JsonException) { }
        var after = res.Headers.RetryAfter;
        // Retry-After comes either as a delay or as a date. A date becomes the time from now until
        // it.
        TimeSpan? wait = after?.Delta ?? (after?.Date is { } at ? at - DateTimeOffset.UtcNow : null);
        return new((int)res.StatusCode, error, wait);
    }

    private sealed class ErrorReply
    {
        [JsonPropertyName("error")] public string? Error { get; set; }
    }
}

/// <summary>A stored session that can be renewed: the token <see cref="SingleFlightRefresh{TSession}"/>
/// compares to tell an exchange already done from one still to do.</summary>
public interface IRefreshableSession
{
    /// <summary>
    /// Two sessions with the same token are treated as one exchange.
    /// </summary>
    string RefreshToken { get; }
}

/// <summary>The sign-in side of the account: where its tokens may be sent.</summary>
public static class OAuthFlow
{
    /// <summary>The normalised origin, when password sync may talk to it; anything else is refused
    /// before a request is made.</summary>
    public static string RequireSyncOrigin(string origin) =>
        SiteOrigin.AllowsPasswordSync(origin)
            ? SiteOrigin.Normalize(origin)!
            : throw new ArgumentException("Not a MelveLia sync origin: " + origin, nameof(origin));
}
