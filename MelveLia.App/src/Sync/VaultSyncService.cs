using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelveLia.App.Vault;
using MelveLia.Crypto;

namespace MelveLia.App.Sync;

/// <summary>
/// The app's MelveLia account: connecting through the browser's approval, the session and its
/// renewal, what the account entitles, and the vault's sync with it (VaultSyncService.Sync.cs).
/// The session lives in <see cref="VaultPaths.OAuthSessionFile"/>, sealed with DPAPI on Windows.
/// </summary>
public static partial class VaultSyncService
{
    private const string ClientId = "melvelia-windows";
    private const string Scopes = "passwords reminders:read reminders:complete";
    // The sign-in routes of the account; the password routes are in PasswordApiPaths.
    private const string AuthorizePath = "/oauth/authorize";
    private const string TokenPath = "/oauth/token";
    private const string RevokePath = "/oauth/revoke";
    private const string AccountPath = "/api/native/v1/account";
    private const string NotConnected = "Connect a MelveLia account first.";
    /// <summary>
    /// DPAPI entropy. Sessions sealed with other bytes fail to unseal, and LoadSession then reports
    /// not connected.
    /// </summary>
    private static readonly byte[] Entropy = "MelveLia.Sync.Session"u8.ToArray();

    /// <summary>
    /// Renewals, the disconnect and the account write all pass through this one instance.
    /// </summary>
    private static readonly SingleFlightRefresh<Session> Renewal = new(LoadSession, NotConnected);

    /// <summary>Called when what the account says about Passwords changes.</summary>
    public static Action? PasswordsEntitlementChanged { get; set; }

    /// <summary>Whether the account includes Passwords, read fresh from the saved session; false when not
    /// connected. Only the account's own answer sets it.</summary>
    public static bool PasswordsEntitled => LoadSession()?.Passwords == true;

    public static bool IsConnected => LoadSession() is not null;

    public static string? AccountEmail => LoadSession()?.Email;

    /// <summary>Whether the session's grant lets this PC mark reminders done.</summary>
    public static bool CanCompleteReminders =>
        LoadSession()?.Scope.Split(' ').Contains("reminders:complete") == true;

    /// <summary>The origin of the connected account, else the one Settings names.</summary>
    public static string Origin() => LoadSession()?.Origin ?? SiteOriginSettings.Default.ResolvedOrigin();

    public static bool CanSyncOrigin() => SiteOrigin.AllowsPasswordSync(Origin());

    /// <summary>Opens the account's approval page in the browser and waits until it comes back by
    /// <see cref="ConnectedLink"/>, then takes the session.</summary>
    public static async Task ConnectAsync(CancellationToken ct)
    {
        // This origin is used for the token exchange and is stored in the session, so later calls
        // go back to the same account.
        string origin = OAuthFlow.RequireSyncOrigin(SiteOriginSettings.Default.ResolvedOrigin());
        // 32 random bytes become a 43-character verifier. Its SHA-256, also 32 bytes, becomes a
        // 43-character challenge. The 16-byte state becomes 22 characters. Base64url needs no
        // escaping, so both go into the URL as they are.
        string verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        string state = Base64Url(RandomNumberGenerator.GetBytes(16));
        string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // Cleared before the browser opens, because the reply can arrive any time after that.
        ConnectedLink.Clear();
        string url = origin + AuthorizePath + "?response_type=code&client_id=" + ClientId
            + "&redirect_uri=" + Uri.EscapeDataString(ConnectedLink.Prefix) + "&scope=" + Uri.EscapeDataString(Scopes)
            + "&code_challenge=" + challenge + "&code_challenge_method=S256&state=" + state;
        if (!LinkOpener.Open(SiteOrigin.MarkWindowsHost(url)))
            throw new InvalidOperationException("MelveLia could not open your browser to connect.");
        string code = await ConnectedLink.WaitAsync(state, ct).ConfigureAwait(false);
        // The token request repeats the redirect_uri sent to the authorize page, as the
        // authorization-code grant requires.
        var session = await TokenAsync(origin, new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = code, ["code_verifier"] = verifier,
            ["redirect_uri"] = ConnectedLink.Prefix, ["client_id"] = ClientId,
        }, null, ct).ConfigureAwait(false);
        // The session is saved first. File.Delete does not throw for a missing file, so a first
        // connect gets past the next two lines.
        SaveSession(session);
        File.Delete(VaultPaths.SignedOutFile);
        // Sync state from an earlier session is dropped, so the vault syncs afresh with this
        // account.
        File.Delete(VaultPaths.SyncStateFile);
        // If this fails, the session is already saved and the PC stays connected without email or
        // entitlement.
        await ReadAccountAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Forgets the session, revoking it first when the account can be reached; the vault on this PC stays.</summary>
    public static async Task<DisconnectOutcome> DisconnectAsync()
    {
        var session = LoadSession();
        if (session is null) return DisconnectOutcome.NotConnected;
        // Only a success status counts as revoked. A network failure or timeout still goes on to
        // forget the session here. Any other exception leaves the session in place.
        var outcome = DisconnectOutcome.ForgottenHere;
        try
        {
            using var http = new HttpClient(PinnedHttp.Handler()) { Timeout = TimeSpan.FromSeconds(15) };
            using var form = new FormUrlEncodedContent(new Dictionary<string, string>
                { ["token"] = session.RefreshToken, ["client_id"] = ClientId });
            using var answer = await http.PostAsync(session.Origin + RevokePath, form).ConfigureAwait(false);
            if (answer.IsSuccessStatusCode) outcome = DisconnectOutcome.Revoked;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
        // Deleted under Renewal, the same gate a renewed session is saved under.
        await Renewal.ExclusiveAsync(() =>
        {
            File.Delete(VaultPaths.OAuthSessionFile);
            File.Delete(VaultPaths.SyncStateFile);
            // ConnectAsync deletes this marker again.
            File.WriteAllText(VaultPaths.SignedOutFile, "signed out");
            return 0;
        }).ConfigureAwait(false);
        // PasswordsEntitled now reads false, so the change is announced only if the forgotten
        // session had it.
        if (session.Passwords) PasswordsEntitlementChanged?.Invoke();
        return outcome;
    }

    /// <summary>A current access token, renewed when it is about to end; null when there is none to be had.</summary>
    public static async Task<string?> TryAccessTokenAsync()
    {
        // Exceptions other than these propagate.
        try { return (await FreshSessionAsync(false, default).ConfigureAwait(false)).AccessToken; }
        catch (Exception ex) when (ex is PasswordSyncException or PasswordApiException or HttpRequestException
            or TaskCanceledException or JsonException) { return null; }
    }

    /// <summary>Reads the account's email, user id and entitlement again.</summary>
    public static async Task RefreshAccountEmailAsync()
    {
        if (LoadSession() is null) return;
        await ReadAccountAsync(default).ConfigureAwait(false);
    }

    /// <summary>The account's user id, read from the account when the session does not hold it yet.</summary>
    public static async Task<long> EnsureAccountUserIdAsync()
    {
        var session = LoadSession() ?? throw new PasswordSyncException(NotConnected);
        // 0 is the record's default and means the user id has not been read yet.
        if (session.UserId > 0) return session.UserId;
        return (await ReadAccountAsync(default).ConfigureAwait(false)).UserId;
    }

    /// <summary>The account a passphrase or recovery change is published to.</summary>
    public static PassphraseChange.Account Account()
    {
        var session = LoadSession() ?? throw new PasswordSyncException(NotConnected);
        // The client lives on inside the returned account. Reauthenticate swaps its bearer token
        // after a 401.
        var http = new HttpClient(PinnedHttp.Handler()) { Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        return new PassphraseChange.Account(new PasswordApiClient(http, session.Origin), Reauthenticate(http));
    }

    /// <summary>Appends a line to the dkp2 upgrade log; a log that cannot be written is skipped.</summary>
    public static void LogDkp2(string line)
    {
        // One UTC round-trip timestamp, then the line.
        try { File.AppendAllText(VaultPaths.Dkp2LogFile, $"{DateTimeOffset.UtcNow:O} {line}{Environment.NewLine}"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // --- the session -------------------------------------------------------------------

    internal sealed record Session(
        [property: JsonPropertyName("origin")] string Origin,
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("refresh_token")] string RefreshToken,
        [property: JsonPropertyName("expires_at_ms")] long ExpiresAtMs,
        [property: JsonPropertyName("scope")] string Scope,
        [property: JsonPropertyName("email")] string? Email = null,
        [property: JsonPropertyName("user_id")] long UserId = 0,
        [property: JsonPropertyName("passwords")] bool Passwords = false) : IRefreshableSession;

    private sealed record TokenReply(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken,
        [property: JsonPropertyName("expires_in")] long ExpiresIn,
        [property: JsonPropertyName("scope")] string? Scope);

    private sealed record AccountReply(
        [property: JsonPropertyName("email")] string? Email,
        [property: JsonPropertyName("user_id")] long UserId,
        [property: JsonPropertyName("passwords")] bool Passwords);

    /// <summary>
    /// The file is read and unsealed on every call. A file that cannot be unsealed or parsed counts
    /// as not connected. IO errors propagate.
    /// </summary>
    private static Session? LoadSession()
    {
        string path = VaultPaths.OAuthSessionFile;
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<Session>(Unseal(File.ReadAllBytes(path))); }
        catch (Exception ex) when (ex is JsonException or CryptographicException) { return null; }
    }

    private static void SaveSession(Session session)
    {
        Directory.CreateDirectory(VaultPaths.DirectoryPath);
        string tmp = VaultPaths.OAuthSessionFile + ".tmp";
        // Written beside the session file and moved over it, so a reader never sees a half-written
        // session.
        File.WriteAllBytes(tmp, Seal(JsonSerializer.SerializeToUtf8Bytes(session)));
        File.Move(tmp, VaultPaths.OAuthSessionFile, overwrite: true);
    }

    /// <summary>
    /// Off Windows the session is stored as plain JSON.
    /// </summary>
    private static byte[] Seal(byte[] plain) => OperatingSystem.IsWindows()
        ? ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser) : plain;

    private static byte[] Unseal(byte[] sealedBytes) => OperatingSystem.IsWindows()
        ? ProtectedData.Unprotect(sealedBytes, Entropy, DataProtectionScope.CurrentUser) : sealedBytes;

    // The session, renewed first when forced or within a minute of its end.
    private static async Task<Session> FreshSessionAsync(bool force, CancellationToken ct)
    {
        var session = LoadSession() ?? throw new PasswordSyncException(NotConnected);
        // A session ending at 1,000,000 ms is kept until 940,000 ms and renewed after that.
        if (!force && session.ExpiresAtMs - 60_000 > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) return session;
        return await Renewal.RefreshAsync(session, async (stored, c) =>
        {
            var renewed = await TokenAsync(stored.Origin, new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token", ["refresh_token"] = stored.RefreshToken, ["client_id"] = ClientId,
            }, stored, c).ConfigureAwait(false);
            // Saved inside the refresh so the stored session matches the token handed back.
            SaveSession(renewed);
            return renewed;
        }, ct).ConfigureAwait(false);
    }

    private static async Task<Session> TokenAsync(string origin, Dictionary<string, string> form, Session? before,
        CancellationToken ct)
    {
        using var http = new HttpClient(PinnedHttp.Handler()) { Timeout = TimeSpan.FromSeconds(30) };
        var (_, body) = await PasswordApiClient.SendAsync(http, HttpMethod.Post, origin + TokenPath,
            new FormUrlEncodedContent(form), ct).ConfigureAwait(false);
        // A body of JSON null deserializes to null and is refused here.
        var reply = JsonSerializer.Deserialize<TokenReply>(body) ?? throw new JsonException("empty token answer");
        // For example, expires_in 3600 gives now plus 3,600,000 ms.
        long expires = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + reply.ExpiresIn * 1000;
        // On a first sign-in a missing refresh token is stored as "". A renewal keeps the previous
        // refresh token and scope when the reply omits them. Email, user id and entitlement carry
        // over through with.
        return before is null
            ? new Session(origin, reply.AccessToken, reply.RefreshToken ?? "", expires, reply.Scope ?? Scopes)
            : before with
            {
                AccessToken = reply.AccessToken, RefreshToken = reply.RefreshToken ?? before.RefreshToken,
                ExpiresAtMs = expires, Scope = reply.Scope ?? before.Scope,
            };
    }

    // Reads who the account is and what it includes; a change of entitlement is announced.
    private static async Task<Session> ReadAccountAsync(CancellationToken ct)
    {
        var session = await FreshSessionAsync(false, ct).ConfigureAwait(false);
        using var http = new HttpClient(PinnedHttp.Handler()) { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        var body = await PasswordApiRetry.SendAsync(
            async c => (await PasswordApiClient.SendAsync(http, HttpMethod.Get, session.Origin + AccountPath, null, c)
                .ConfigureAwait(false)).Body,
            Reauthenticate(http), ct).ConfigureAwait(false);
        var account = JsonSerializer.Deserialize<AccountReply>(body) ?? throw new JsonException("empty account answer");
        // Reloaded under the gate, because a renewal may have saved new tokens since the first
        // load. Merging onto the reloaded session keeps them. After a disconnect nothing is saved,
        // and Before equals After.
        var read = await Renewal.ExclusiveAsync(() =>
        {
            var now = LoadSession();
            var next = (now ?? session) with { Email = account.Email, UserId = account.UserId, Passwords = account.Passwords };
            if (now is not null) SaveSession(next);
            return (Before: now?.Passwords ?? next.Passwords, After: next);
        }).ConfigureAwait(false);
        // Raised outside the gate.
        if (read.Before != read.After.Passwords) PasswordsEntitlementChanged?.Invoke();
        return read.After;
    }

    // Renews the session after a 401 and puts the new token on the client.
    private static Func<CancellationToken, Task> Reauthenticate(HttpClient http) => async ct =>
    {
        // Forced, so the session is renewed even when its expiry is still ahead.
        var renewed = await FreshSessionAsync(true, ct).ConfigureAwait(false);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", renewed.AccessToken);
    };

    /// <summary>
    /// Standard Base64 with '+' and '/' replaced and the '=' padding dropped.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>What a disconnect did: nothing to forget, the account revoked the session, or it could not be
/// reached and the session was forgotten on this PC only.</summary>
public enum DisconnectOutcome { NotConnected, Revoked, ForgottenHere }
