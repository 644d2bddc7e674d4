using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelveLia.Crypto.Http;

/// <summary>How the server took one file blob.</summary>
public enum FileUploadResult { Stored, TooLarge, StorageFull, LoginInBin, IdTaken }

/// <summary>The server's answer to one blob; <see cref="MaxBytes"/> rides with a too-large refusal.</summary>
public sealed record FileUpload(FileUploadResult Result, long? MaxBytes = null);

/// <summary>Keeps a stored blob as login <see cref="EntryId"/>'s.</summary>
public sealed record FileCommit(
    [property: JsonPropertyName("entry_id")] string EntryId,
    [property: JsonPropertyName("id")] string Id);

/// <summary>Lets go of a blob login <see cref="EntryId"/> no longer names.</summary>
public sealed record FileDelete(
    [property: JsonPropertyName("entry_id")] string EntryId,
    [property: JsonPropertyName("id")] string Id);

/// <summary>One commit or delete as the batch settled it: committed, deleted, not_found or wrong_entry.</summary>
public sealed record FileBatchResult([property: JsonPropertyName("result")] string Result);

/// <summary>The batch's answers, in the order the commits and deletes were sent.</summary>
public sealed class FileBatchReply
{
    /// <summary>
    /// Defaults keep a reply that omits either array as an empty list. Results pair with the sent
    /// items by position.
    /// </summary>
    [JsonPropertyName("commit")] public List<FileBatchResult> Commit { get; set; } = [];
    [JsonPropertyName("delete")] public List<FileBatchResult> Delete { get; set; } = [];
}

/// <summary>What one pass over the outbox did: sent, refused, and left for the next pass.</summary>
public sealed record UploadPass(int Sent, int Refused, int Left);

/// <summary>
/// The attachment routes of the account: a blob put whole, a multipart upload opened, its part
/// addresses, its completion and state, and the batch that commits or lets go of blobs.
/// One instance is one origin; the caller owns the HttpClient and the bearer on it.
/// </summary>
public sealed class PasswordFileClient
{
    /// <summary>
    /// Web defaults plus snake_case names, used for the upload state and limits bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly HttpClient _http;
    private readonly string _origin;

    public PasswordFileClient(HttpClient http, string origin)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // The origin is checked once here, before any route URL is built from it.
        _origin = OAuthFlow.RequireSyncOrigin(origin);
    }

    /// <summary>Puts a blob whole.</summary>
    public async Task<FileUpload> UploadAsync(string id, string entryId, byte[] blob, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(blob);
        // Sent as raw bytes. The blob is uploaded as given, with no encoding here.
        var content = new ByteArrayContent(blob) { Headers = { ContentType = new("application/octet-stream") } };
        var (status, body) = await SendAsync(HttpMethod.Put, FileUrl(id, entryId), content, ct).ConfigureAwait(false);
        // SendAsync has already thrown any failure that names no refusal, so reaching here without
        // one means it was stored.
        return Refusal(status, body) ?? new(FileUploadResult.Stored);
    }

    /// <summary>Opens a multipart upload. A server without one answers <see cref="UploadOpen.Unavailable"/>.</summary>
    public async Task<UploadOpen> OpenUploadAsync(string id, string entryId, long length, CancellationToken ct = default)
    {
        var open = new { id, entry_id = entryId, size = length, purpose = "password_file" };
        // 404, 405 and 501 are kept rather than thrown. Each is read as a server with no multipart
        // route.
        var (status, body) = await SendAsync(HttpMethod.Post, _origin + PasswordApiPaths.Uploads,
            PasswordApiClient.Json(open), ct, static s => s is 404 or 405 or 501).ConfigureAwait(false);
        if (status is 404 or 405 or 501)
            return UploadOpen.Unavailable;
        // A named refusal comes back with no state. Anything else is the opened upload's state.
        return Refusal(status, body) is { } refused
            ? new(null, refused)
            : new(JsonSerializer.Deserialize<UploadState>(body, Wire), null);
    }

    /// <summary>Where an upload stands, or null when the server no longer has it.</summary>
    public async Task<UploadState?> UploadStateAsync(string uploadId, CancellationToken ct = default)
    {
        // Only 404 is kept, and it means the server dropped the upload; every other failure
        // throws.
        var (status, body) = await PasswordApiClient.SendAsync(_http, HttpMethod.Get, UploadUrl(uploadId), null, ct,
            static (s, _) => s == 404).ConfigureAwait(false);
        return status == 404 ? null : JsonSerializer.Deserialize<UploadState>(body, Wire);
    }

    /// <summary>Fresh addresses for <paramref name="parts"/>; each is signed for a short while.</summary>
    public async Task<IReadOnlyList<UploadPartUrl>> PartUrlsAsync(string uploadId, IReadOnlyList<int> parts,
        CancellationToken ct = default)
    {
        var (_, body) = await PasswordApiClient.SendAsync(_http, HttpMethod.Post, UploadUrl(uploadId) + "/parts",
            PasswordApiClient.Json(new { parts }), ct).ConfigureAwait(false);
        // Any failure has already thrown. A literal null body yields no addresses.
        return JsonSerializer.Deserialize<List<UploadPartUrl>>(body) ?? [];
    }

    /// <summary>Completes an upload: the settled answer, or null while the server is still putting
    /// the parts together.</summary>
    public async Task<FileUpload?> CompleteUploadAsync(string uploadId, IReadOnlyList<UploadPartDone> parts,
        CancellationToken ct = default)
    {
        var (status, body) = await SendAsync(HttpMethod.Post, UploadUrl(uploadId) + "/complete",
            PasswordApiClient.Json(new { parts }), ct).ConfigureAwait(false);
        // Checked before the state body is read, since a refusal body has no upload state.
        if (Refusal(status, body) is { } refused) return refused;
        // 202 means the parts are still being assembled. Any state other than done or failed also
        // yields null, and the caller asks again.
        var upload = status == 202 ? null : JsonSerializer.Deserialize<UploadState>(body, Wire);
        return upload?.State is "done" or "failed" ? PasswordFileParts.Settled(upload) : null;
    }

    /// <summary>Commits and lets go of blobs in one call.</summary>
    public async Task<FileBatchReply> BatchAsync(IReadOnlyList<FileCommit> commits, IReadOnlyList<FileDelete> deletes,
        CancellationToken ct = default)
    {
        var (_, body) = await PasswordApiClient.SendAsync(_http, HttpMethod.Post, _origin + PasswordApiPaths.FilesBatch,
            PasswordApiClient.Json(new { commit = commits, delete = deletes }), ct).ConfigureAwait(false);
        // A literal null body yields an empty reply rather than null.
        return JsonSerializer.Deserialize<FileBatchReply>(body) ?? new();
    }

    /// <summary>A blob as the account holds it; null when the account no longer has it.</summary>
    public async Task<byte[]?> DownloadAsync(string id, CancellationToken ct = default)
    {
        // An empty id would address the files collection itself.
        ArgumentException.ThrowIfNullOrEmpty(id);
        using var req = new HttpRequestMessage(HttpMethod.Get, _origin + PasswordApiPaths.Files + "/" + Uri.EscapeDataString(id));
        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // Both 404 and 410 mean the account no longer holds the blob.
        if (res.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone) return null;
        if (!res.IsSuccessStatusCode)
            throw PasswordApiException.From(res, await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        return await res.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>The account's file limits: the largest file, the storage and how much of it is used.</summary>
    public async Task<RemoteFileLimits> LimitsAsync(CancellationToken ct = default)
    {
        var (_, body) = await PasswordApiClient.SendAsync(_http, HttpMethod.Get, _origin + PasswordApiPaths.Files + "/limits",
            null, ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<RemoteFileLimits>(body, Wire) ?? new();
    }

    /// <summary>The outcome a refusal names, from its status and its <c>{error, max_bytes}</c> body;
    /// null when it names none.</summary>
    public static FileUpload? Refusal(int status, string? body)
    {
        // Any 2xx is never a refusal, whatever its body.
        if (status is >= 200 and < 300) return null;
        Refused? refused = null;
        // A body that isn't JSON is ignored, and only the status decides.
        try { refused = string.IsNullOrEmpty(body) ? null : JsonSerializer.Deserialize<Refused>(body); }
        catch (JsonException) { }
        // An error code in the body wins over the status. Example: 400 with {"error":"id_taken"}
        // gives IdTaken. 413 with an empty body gives TooLarge with no limit.
        FileUploadResult? result = (refused?.Error, status) switch
        {
            ("too_large", _) => FileUploadResult.TooLarge,
            ("storage_full", _) => FileUploadResult.StorageFull,
            ("login_in_bin", _) => FileUploadResult.LoginInBin,
            ("id_taken", _) => FileUploadResult.IdTaken,
            (_, 413) => FileUploadResult.TooLarge,
            (_, 507) => FileUploadResult.StorageFull,
            _ => null,
        };
        // MaxBytes rides along whenever the body gave it, and is null otherwise.
        return result is { } named ? new(named, refused?.MaxBytes) : null;
    }

    /// <summary>
    /// Both ids are escaped, so a slash or ? in either can't reshape the route.
    /// </summary>
    private string FileUrl(string id, string entryId) =>
        _origin + PasswordApiPaths.Files + "/" + Uri.EscapeDataString(id) + "?entry_id=" + Uri.EscapeDataString(entryId);

    private string UploadUrl(string uploadId) => _origin + PasswordApiPaths.Uploads + "/" + Uri.EscapeDataString(uploadId);

    // A refusal naming an outcome is read by the caller; any other failure is thrown.
    private Task<(int Status, string Body)> SendAsync(HttpMethod method, string url, HttpContent content,
        CancellationToken ct, Func<int, bool>? alsoKeep = null) =>
        PasswordApiClient.SendAsync(_http, method, url, content, ct,
            (s, b) => alsoKeep?.Invoke(s) == true || Refusal(s, b) is not null);

    /// <summary>
    /// The refusal body's shape: {error, max_bytes}.
    /// </summary>
    private sealed class Refused
    {
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("max_bytes")] public long? MaxBytes { get; set; }
    }
}
