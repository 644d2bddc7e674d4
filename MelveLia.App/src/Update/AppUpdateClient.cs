using System.Globalization;
using System.Security.Cryptography;

namespace MelveLia.App.Update;

/// <summary>What one ranged response means for the partial download.</summary>
public enum ZipChunkOutcome
{
    /// <summary>The bytes continue the partial exactly where it ends.</summary>
    Append,
    /// <summary>The origin ignored or moved the range: the partial is thrown away and started again.</summary>
    Restart,
    /// <summary>The origin refused the archive; this check gives up.</summary>
    Hard,
}

/// <summary>
/// The update service's rules that need no network, no disk state and no UI: what the feed's
/// words mean, how a download moves on, and which paths and hashes are accepted.
/// </summary>
public static class AppUpdateClient
{
    /// <summary>A git commit, short or full: 7 to 40 hex digits.</summary>
    public static bool IsCommitSha(string? value)
        => value is { Length: >= 7 and <= 40 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Keeps the first 7 characters, so "a1b2c3d4e5" becomes "a1b2c3d". A shorter value is returned
    /// as it is, and null or empty gives "".
    /// </summary>
    public static string ShortSha(string? commit)
        => string.IsNullOrEmpty(commit) ? "" : commit.Length > 7 ? commit[..7] : commit;

    /// <summary>
    /// Whether the feed's build replaces the running one: a different commit that is not older.
    /// An unstamped build never updates itself, and a feed with no commit never offers one.
    /// </summary>
    public static bool NeedsUpdate(string localCommit, string remoteCommit, DateTimeOffset? localBuiltAt, DateTimeOffset? remoteBuiltAt)
    {
        // Both sides must look like commits. An unstamped build, or a feed whose commit is missing
        // or malformed, never leads to an update.
        if (!IsCommitSha(localCommit) || !IsCommitSha(remoteCommit)) return false;
        // The prefix test runs both ways, ignoring case. A 7-digit stamp and a 40-digit feed
        // commit for the same build therefore count as equal.
        if (localCommit.StartsWith(remoteCommit, StringComparison.OrdinalIgnoreCase)
            || remoteCommit.StartsWith(localCommit, StringComparison.OrdinalIgnoreCase)) return false;
        // A missing time on either side lets a different commit through. When both times are
        // known, the feed's build must be strictly later, so equal times do not update.
        return localBuiltAt is null || remoteBuiltAt is null || remoteBuiltAt > localBuiltAt;
    }

    /// <summary>The commit in commit.txt's first line, else the one after '+' in the informational version, else empty.</summary>
    public static string ResolveLocalCommit(string? stamp, string? informationalVersion)
    {
        // Only the first non-blank line can name the commit. Lowercasing keeps later comparisons
        // on one form.
        var first = StampLines(stamp).FirstOrDefault()?.Trim() ?? "";
        if (IsCommitSha(first)) return first.ToLowerInvariant();
        // The last '+' is used, so "1.2.0+a1b2c3d" yields "a1b2c3d".
        var plus = informationalVersion?.LastIndexOf('+') ?? -1;
        var fromVersion = plus < 0 ? "" : informationalVersion![(plus + 1)..].Trim();
        return IsCommitSha(fromVersion) ? fromVersion.ToLowerInvariant() : "";
    }

    /// <summary>The <c>built=</c> line of commit.txt, when the stamp names a commit at all.</summary>
    public static DateTimeOffset? ResolveLocalBuiltAt(string? stamp)
        => StampValue(stamp, "built") is { } text
           && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? at
            : null;

    /// <summary>
    /// A <c>key=value</c> line of commit.txt. Only read below a valid commit line, so a stamp
    /// that lost its commit cannot pass off the rest as belonging to this build.
    /// </summary>
    internal static string? StampValue(string? stamp, string key)
    {
        var lines = StampLines(stamp).ToList();
        // With no valid commit on the first line, no key is read at all.
        if (lines.Count == 0 || !IsCommitSha(lines[0].Trim())) return null;
        foreach (var line in lines.Skip(1))
        {
            // eq > 0 skips lines that start with '='. The first line with the key wins, and an
            // empty value there gives null rather than a later line's value.
            var eq = line.IndexOf('=');
            if (eq > 0 && line[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                return line[(eq + 1)..].Trim() is { Length: > 0 } value ? value : null;
        }
        return null;
    }

    /// <summary>
    /// Trailing '\r' is stripped so CRLF stamps split the same as LF stamps. Blank lines are
    /// dropped.
    /// </summary>
    private static IEnumerable<string> StampLines(string? stamp)
        => (stamp ?? "").Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0);

    /// <summary>Lowercase hex of a SHA-256, or null when the text is not one.</summary>
    public static string? NormalizeSha256Hex(string? value)
    {
        var hex = value?.Trim().ToLowerInvariant();
        // 64 hex digits is 32 bytes, a SHA-256.
        return hex is { Length: 64 } && hex.All(Uri.IsHexDigit) ? hex : null;
    }

    /// <summary>
    /// Hashes the stream from its current position to the end. Returns false without reading when
    /// the expected text is not a SHA-256.
    /// </summary>
    public static bool Sha256Matches(Stream stream, string? expected)
    {
        var want = NormalizeSha256Hex(expected);
        if (want is null) return false;
        var actual = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        return CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.ASCII.GetBytes(actual), System.Text.Encoding.ASCII.GetBytes(want));
    }

    /// <summary>
    /// Whether the unpacked importer may go in: a feed with no hash leaves it unchecked, a feed
    /// with one needs the importer present and equal to it.
    /// </summary>
    public static bool KdbxHostMayInstall(string? publishedSha256, bool shipped, string? actualSha256)
    {
        // A blank published hash accepts the tree whether or not an importer ships. A non-blank
        // hash that is malformed is never satisfied.
        if (string.IsNullOrWhiteSpace(publishedSha256)) return true;
        var expected = NormalizeSha256Hex(publishedSha256);
        return expected is not null && shipped && string.Equals(NormalizeSha256Hex(actualSha256), expected, StringComparison.Ordinal);
    }

    /// <summary>The archive's URL on the feed's origin; throws for a name that would leave it.</summary>
    public static string ZipUrl(string origin, string downloadZip)
    {
        // A null name becomes one empty segment and is refused. Each segment must be non-empty,
        // not "." or "..", and only ASCII letters, digits, '.', '-' or '_'. That rules out
        // backslashes, '%', '?', '#' and ':'.
        var segments = (downloadZip ?? "").Split('/');
        if (segments.Any(s => s.Length == 0 || s is "." or ".." || !s.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_')))
            throw new ArgumentException($"'{downloadZip}' is not a file on the update origin.", nameof(downloadZip));
        return origin.TrimEnd('/') + "/" + downloadZip;
    }

    /// <summary>The partial's name carries the commit, so a partial of another build is never resumed.</summary>
    public static string PartFileName(string zip, string commit) => $"{zip}.{ShortSha(commit)}.part";

    /// <summary>Inclusive end of the next ranged request, or null once the whole archive is in.</summary>
    public static long? ChunkEnd(long have, long chunkBytes, long total)
    {
        // With the size unknown (total <= 0) this never returns null; the download loop has to
        // stop another way.
        if (total > 0 && have >= total) return null;
        var end = have + chunkBytes;
        // With 4 MiB chunks and total 10,000,000: have 0 gives 4,194,303, and have 8,388,608 gives
        // min(12,582,912, 10,000,000) - 1 = 9,999,999.
        return (total > 0 ? Math.Min(end, total) : end) - 1;
    }

    /// <summary>
    /// A 206 that starts where the partial ends is appended. A 200 (range ignored, or If-Range
    /// found the archive changed), a 206 elsewhere and a 416 start the partial over. Anything
    /// else is a refusal.
    /// </summary>
    public static ZipChunkOutcome ClassifyChunk(int status, long have, long? rangeFrom) => status switch
    {
        206 when rangeFrom == have => ZipChunkOutcome.Append,
        200 or 206 or 416 => ZipChunkOutcome.Restart,
        _ => ZipChunkOutcome.Hard,
    };

    /// <summary>Wait before retrying a stalled chunk: doubling from 2 s, at most a minute.</summary>
    public static TimeSpan RetryDelay(int stalled)
        => TimeSpan.FromSeconds(Math.Min(60, Math.Pow(2, Math.Clamp(stalled, 1, 6))));

    /// <summary>"3.5 MB / 12.0 MB", or just the first half when the size is unknown.</summary>
    public static string FormatByteProgress(long copied, long total)
    {
        // Divides by 1,048,576, so 3,670,016 bytes shows as "3.5 MB". The invariant culture keeps
        // the decimal point a '.'.
        static string Mb(long bytes) => (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        return total > 0 ? $"{Mb(copied)} / {Mb(total)}" : Mb(copied);
    }

    /// <summary>
    /// Where a zip entry lands under <paramref name="root"/>, or null for a name that is rooted,
    /// names a drive or stream, or climbs out of it.
    /// </summary>
    public static string? ResolveExtractPath(string root, string entryName)
    {
        // Backslashes are turned into '/' so Windows-style names go through the same checks.
        var name = entryName.Replace('\\', '/');
        // ':' covers drive letters and alternate data streams alike.
        if (name.Length == 0 || name.Contains(':') || name.StartsWith('/') || Path.IsPathRooted(name)) return null;
        var full = Path.GetFullPath(Path.Combine(root, name));
        var under = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The target must lie strictly inside the root, compared without case as Windows paths
        // are.
        return full.StartsWith(under, StringComparison.OrdinalIgnoreCase) && full.Length > under.Length ? full : null;
    }
}
