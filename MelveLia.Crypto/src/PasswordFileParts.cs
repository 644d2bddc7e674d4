using System.Net;
using MelveLia.Crypto.Http;

namespace MelveLia.Crypto;

/// <summary>One upload and the answer the exchange gave to opening it. Only
/// <see cref="Upload"/> null with <see cref="Refused"/> null means the server has
/// nothing on offer.</summary>
public sealed record UploadOpen(UploadState? Upload, FileUpload? Refused)
{
  /// <summary>The server never offered a resumable upload; the one thing to do is put
  /// the file whole.</summary>
  public static UploadOpen Unavailable { get; } = new(null, null);

  /// <summary>
  /// Any refusal, even with no upload, is a real answer and not unavailability.
  /// </summary>
  public bool IsUnavailable => Upload is null && Refused is null;
}

/// <summary>Carries one attachment blob to the server in pieces. Below
/// <see cref="PutAtMost"/> the blob goes as one PUT. Above it the blob is cut into the
/// parts the server says to cut it into, each put straight to the address the server
/// hands back, then completed and polled until the server has settled it.</summary>
public sealed class PasswordFileParts(PasswordFileClient files, HttpClient r2,
  Func<TimeSpan, CancellationToken, Task>? wait = null)
{
  /// <summary>The largest blob that is sent as one PUT.</summary>
  public const long PutAtMost = 1 << 20;

  /// <summary>The number of polls before a file that cannot leave "finishing" is given
  /// up on.</summary>
  public const int MaxPolls = 60;

  /// <summary>
  /// 60 polls at 2 s each is about two minutes of waiting, plus request time, before giving up.
  /// </summary>
  public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(2);

  private readonly PasswordFileClient _files = files ?? throw new ArgumentNullException(nameof(files));
  private readonly HttpClient _r2 = r2 ?? throw new ArgumentNullException(nameof(r2));
  /// <summary>
  /// The wait is injectable; without one, polling sleeps with Task.Delay.
  /// </summary>
  private readonly Func<TimeSpan, CancellationToken, Task> _wait = wait ?? Task.Delay;

  public async Task<FileUpload> UploadAsync(string id, string entryId, byte[] blob,
    string? uploadId, Action<string?> remember, CancellationToken ct = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(id);
    ArgumentException.ThrowIfNullOrWhiteSpace(entryId);
    ArgumentNullException.ThrowIfNull(blob);
    ArgumentNullException.ThrowIfNull(remember);

    // A blob of exactly 1,048,576 octets still goes as one PUT.
    if (blob.Length <= PutAtMost)
      return await _files.UploadAsync(id, entryId, blob, ct).ConfigureAwait(false);

    // A remembered upload is resumed only if it is still this file's.
    UploadState? upload = null;
    if (!string.IsNullOrEmpty(uploadId))
    {
      upload = await _files.UploadStateAsync(uploadId, ct).ConfigureAwait(false);
      if (upload is null || !IsFor(upload, id, blob.Length))
      {
        // A stale or mismatched id is forgotten so a later run does not try it again.
        remember(null);
        upload = null;
      }
    }

    if (upload is null)
    {
      UploadOpen open = await _files.OpenUploadAsync(id, entryId, blob.Length, ct).ConfigureAwait(false);
      if (open.IsUnavailable)
        return await _files.UploadAsync(id, entryId, blob, ct).ConfigureAwait(false);
      if (open.Refused is { } refused) return refused;

      upload = open.Upload!;
      // The server may leave the state or size out; they default to a fresh upload of this blob's
      // length.
      upload.State ??= "uploading";
      upload.Size = upload.Size > 0 ? upload.Size : blob.Length;
      // Remembered before any part is sent, so an interrupted run can resume from the parts
      // already done.
      remember(upload.Id);
    }

    // A resumed upload already in "finishing" skips sending and goes straight to polling.
    if (upload.State == "uploading")
    {
      CheckShape(upload, blob.Length);
      // Only parts inside 1..PartCount with an ETag count as done; a part listed twice keeps its
      // first ETag.
      Dictionary<int, string> done = upload.PartsDone!
        .Where(p => p.Part >= 1 && p.Part <= upload.PartCount && !string.IsNullOrEmpty(p.Etag))
        .GroupBy(p => p.Part).ToDictionary(g => g.Key, g => g.First().Etag!);

      // Missing parts go one at a time, in order.
      for (int part = 1; part <= upload.PartCount; part++)
        if (!done.ContainsKey(part))
          done[part] = await SendPartAsync(upload, part, blob, ct).ConfigureAwait(false);

      // Completion answers either a settled file or null while the server is still
      // putting it together.
      FileUpload? settled = await _files.CompleteUploadAsync(upload.Id,
        [.. done.OrderBy(p => p.Key).Select(p => new UploadPartDone(p.Key, p.Value, 0))], ct).ConfigureAwait(false);
      if (settled is not null)
      {
        remember(null);
        return settled;
      }
      // A null completion means the server is still assembling; polling takes over.
      upload.State = "finishing";
    }

    // Each poll waits first and then reads the state. The 61st pass throws, so at most 60 waits
    // happen.
    for (int poll = 0; upload.State == "finishing"; poll++)
    {
      if (poll == MaxPolls)
        throw new PasswordSyncException("the server is still putting a file together");
      await _wait(PollEvery, ct).ConfigureAwait(false);
      upload = await _files.UploadStateAsync(upload.Id, ct).ConfigureAwait(false)
        ?? throw new PasswordSyncException("the server lost a file it was putting together");
    }

    // "failed" is settled too, and Settled reads its status; any other state throws.
    if (upload.State is not ("done" or "failed"))
      throw new PasswordSyncException("the server says an upload is " + (upload.State ?? "nothing"));

    remember(null);
    return Settled(upload);
  }

  /// <summary>The settled status names the outcome, and the body travels with it.</summary>
  public static FileUpload Settled(UploadState upload)
  {
    ArgumentNullException.ThrowIfNull(upload);
    // A missing status reads as 0, which is never a success, so it goes to Refusal.
    int status = upload.Status ?? 0;
    if (status is 200 or 201) return new(FileUploadResult.Stored);
    string? body = upload.Response?.GetRawText();
    return PasswordFileClient.Refusal(status, body) ?? throw new PasswordSyncException($"the server settled a file as HTTP {status}");
  }

  /// <summary>A remembered upload is this file's only under the same name and length,
  /// and a purpose the server did not echo back does not identify a different one.</summary>
  private static bool IsFor(UploadState upload, string id, long length) =>
    string.Equals(upload.Filename, id, StringComparison.Ordinal) && upload.Size == length &&
    (upload.Purpose is null or "password_file");

  private static void CheckShape(UploadState upload, long length)
  {
    // Ceiling division: 2,500,000 octets in parts of 1,048,576 gives (2,500,000 + 1,048,575) /
    // 1,048,576 = 3 parts.
    if (upload.PartSize <= 0 || upload.PartCount <= 0 ||
        (length + upload.PartSize - 1) / upload.PartSize != upload.PartCount)
      throw new PasswordSyncException($"the server cut a file of {length} octets into {upload.PartCount} parts of {upload.PartSize}");
  }

  private async Task<string> SendPartAsync(UploadState upload, int part, byte[] blob, CancellationToken ct)
  {
    // The long cast keeps the product from overflowing int. Example: part 3 of 1,048,576 starts at
    // 2,097,152, and the last part takes only what remains.
    long offset = (long)(part - 1) * upload.PartSize;
    int count = (int)Math.Min(upload.PartSize, blob.Length - offset);
    // A refused signature gets one refetch of the address, nothing else.
    ByteArrayContent parcel() => new(blob, (int)offset, count) { Headers = { ContentType = new("application/octet-stream") } };
    // A 403 on the first attempt refetches the address once; any other failure, or a second 403,
    // throws.
    for (int attempt = 1; ; attempt++)
    {
      // The address is fetched again on each attempt, so the retry uses a fresh one.
      string? url = (await _files.PartUrlsAsync(upload.Id, [part], ct).ConfigureAwait(false))
          .FirstOrDefault(u => u.Part == part)?.Url;
      // Only an absolute HTTPS address is accepted; a null or relative one throws.
      if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? address) || address.Scheme != Uri.UriSchemeHttps)
        throw new PasswordSyncException($"the server gave no HTTPS address for part {part}");

      HttpResponseMessage response;
      // Disposing the request disposes its content, so each attempt builds a new parcel.
      using (HttpRequestMessage req = new(HttpMethod.Put, address) { Content = parcel() })
      {
        // A part's address is not the server's own, so it never carries this client's
        // Authorization.
        req.Headers.Authorization = null;
        response = await _r2.SendAsync(req, ct).ConfigureAwait(false);
      }
      using (response)
      {
        if (response.IsSuccessStatusCode)
        {
          // The raw header is read when the typed ETag is absent or could not be parsed.
          string? etag = response.Headers.ETag?.Tag
            ?? (response.Headers.TryGetValues("ETag", out var v) ? v.FirstOrDefault() : null);
          return string.IsNullOrWhiteSpace(etag)
            ? throw new PasswordSyncException($"R2 took part {part} without an ETag")
            : etag;
        }
        if (response.StatusCode == HttpStatusCode.Forbidden && attempt == 1) continue;
        throw new PasswordSyncException($"R2 answered HTTP {(int)response.StatusCode} for part {part}");
      }
    }
  }
}
