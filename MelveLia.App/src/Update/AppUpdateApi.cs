using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelveLia.App.Update;

/// <summary>
/// latest.json of the Windows feed: the build it offers and the archive that carries it.
/// The archive lies beside it, under <c>/windows/</c>.
/// </summary>
public sealed class AppUpdateManifest
{
    [JsonPropertyName("commit")] public string Commit { get; init; } = "";
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("built_at")] public DateTimeOffset? BuiltAt { get; init; }
    /// <summary>The archive's file name, also its name in the updates directory.</summary>
    [JsonPropertyName("zip")] public string Zip { get; init; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; init; } = "";
    [JsonPropertyName("size_bytes")] public long SizeBytes { get; init; }
    /// <summary>The published hash of melvelia-kdbx.exe in the archive, when the feed names one.</summary>
    [JsonPropertyName("kdbx_host_sha256")] public string? KdbxHostSha256 { get; init; }
    [JsonPropertyName("notes")] public IReadOnlyList<string>? Notes { get; init; }

    [JsonIgnore] public string Label => ReleaseInfo.Label(Version, Commit);

    /// <summary>The archive's path on the update origin.</summary>
    [JsonIgnore] public string DownloadZip => "windows/" + Zip;
}

/// <summary>One look at the feed: a manifest, or the HTTP status (0 for an unreadable body), or no answer at all.</summary>
public sealed record AppUpdateCheck(AppUpdateManifest? Manifest, int StatusCode, bool Unreachable);

/// <summary>Reads the update feed's latest.json from an origin.</summary>
public sealed class AppUpdateApi(HttpClient http, string origin)
{
    public async Task<AppUpdateCheck> FetchLatestAsync(CancellationToken ct)
    {
        HttpResponseMessage res;
        try
        {
            res = await http.GetAsync(origin.TrimEnd('/') + "/windows/latest.json", HttpCompletionOption.ResponseContentRead, ct)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException) { return new AppUpdateCheck(null, 0, Unreachable: true); }
        // A timeout rather than the caller cancelling.
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return new AppUpdateCheck(null, 0, Unreachable: true); }

        using (res)
        {
            // A failing status is returned without reading the body.
            if (!res.IsSuccessStatusCode) return new AppUpdateCheck(null, (int)res.StatusCode, false);
            var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A body Parse refuses comes back as no manifest with status 0.
            return new AppUpdateCheck(Parse(body), 0, false);
        }
    }

    /// <summary>The manifest, or null unless it names a commit, a plain archive name and its SHA-256.</summary>
    internal static AppUpdateManifest? Parse(string json)
    {
        AppUpdateManifest? m;
        try { m = JsonSerializer.Deserialize<AppUpdateManifest>(json); }
        catch (JsonException) { return null; }
        // The JSON can set version or zip to null despite the "" defaults. A zip name without '/'
        // stays inside windows/. A size of 0 passes.
        if (m is null || !AppUpdateClient.IsCommitSha(m.Commit) || AppUpdateClient.NormalizeSha256Hex(m.Sha256) is null
            || m.SizeBytes < 0 || m.Version is null || m.Zip is null || m.Zip.Contains('/')
            || !m.Zip.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            return null;
        // ZipUrl is built only for its ArgumentException. The URL itself is dropped.
        try { AppUpdateClient.ZipUrl("https://origin", m.DownloadZip); }
        catch (ArgumentException) { return null; }
        return m;
    }
}
