using System.Text.Json;

namespace MelveLia.Crypto;

/// <summary>
/// Who the browser may start the native host for, and where the browser is told about it: the
/// allowed-origins files (one extension per line, <c>chrome-extension://&lt;id&gt;/</c> or the bare
/// id), the host manifest and the per-user registry keys Chromium browsers read it from.
/// </summary>
public static class NativeHostManifest
{
    /// <summary>The host's name in the manifest and the keys; the pipe to the app has the same name.</summary>
    public const string HostName = "io.melvelia.browser";

    private const string OriginPrefix = "chrome-extension://";

    /// <summary>Chrome's key first: it is the one asked whether the host is registered.</summary>
    public static IReadOnlyList<string> ChromiumRegistryKeys { get; } =
    [
        @"Software\Google\Chrome\NativeMessagingHosts\" + HostName,
        @"Software\Microsoft\Edge\NativeMessagingHosts\" + HostName,
        @"Software\Chromium\NativeMessagingHosts\" + HostName,
        @"Software\BraveSoftware\Brave-Browser\NativeMessagingHosts\" + HostName,
    ];

    public static IReadOnlyList<string> UnregistrationKeys => ChromiumRegistryKeys;

    /// <summary>The caller origin the browser passes to the host it starts.</summary>
    public static string? CallerFromNativeMessagingArgs(string[] args)
        => args.FirstOrDefault(a => a.StartsWith(OriginPrefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>The installed list beside the proxy and the one saved in Settings.</summary>
    public static IReadOnlyList<string> LoadProxyAllowedOrigins(string baseDir) => LoadExtensionIds(
        Path.Combine(baseDir, "native-host", "allowed-origins.txt"),
        Path.Combine(NativeHostLog.DefaultDirectory, "native-host-allowed-origins.txt"));

    /// <summary>The origins listed in whichever of <paramref name="files"/> exist; a line that
    /// names no extension is skipped.</summary>
    public static IReadOnlyList<string> LoadExtensionIds(params string[] files)
    {
        // Duplicates are dropped and the first file's order is kept, so the installed list leads.
        var origins = new List<string>();
        foreach (string file in files)
        {
            string[] lines;
            try
            {
                // A missing file or folder raises an IOException and is skipped like an unreadable
                // one. With no readable file the list is empty, and then no caller is allowed.
                lines = File.ReadAllLines(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (string line in lines)
            {
                if (ToOrigin(line) is { } origin && !origins.Contains(origin)) origins.Add(origin);
            }
        }
        return origins;
    }

    public static bool IsAllowedCaller(string? caller, IReadOnlyList<string> allowed)
        => ToOrigin(caller) is { } origin && allowed.Contains(origin);

    /// <summary>Saves the ids typed in Settings, refusing the whole list over one that is not an id.</summary>
    public static void WriteAllowedOriginsFile(string path, string[] ids)
    {
        var origins = new List<string>();
        foreach (string id in ids)
        {
            if (string.IsNullOrWhiteSpace(id)) continue;
            // Any bad id throws before anything is written, so the file already saved stays as it
            // was.
            string origin = ToOrigin(id) ?? throw new ArgumentException("\"" + id.Trim() + "\" is not a Chromium extension ID.");
            if (!origins.Contains(origin)) origins.Add(origin);
        }

        // Each origin ends in a newline; an empty list writes an empty file.
        DurableFile.WriteAllText(path, string.Concat(origins.Select(o => o + "\n")));
    }

    /// <summary>The manifest naming <paramref name="proxyExe"/> for <paramref name="origins"/>, and
    /// the keys that point the browsers at it.</summary>
    public static NativeHostRegistrationPlan RegistrationPlan(string proxyExe, IReadOnlyList<string> origins)
    {
        string json = JsonSerializer.Serialize(new
        {
            name = HostName,
            description = "MelveLia browser connector",
            path = proxyExe,
            type = "stdio",
            allowed_origins = origins,
        }, new JsonSerializerOptions { WriteIndented = true });

        // One host name has ever been registered, so nothing older is left to remove.
        return new NativeHostRegistrationPlan(HostName + ".json", json, ChromiumRegistryKeys, [], []);
    }

    /// <summary><c>chrome-extension://&lt;id&gt;/</c> for an id (32 letters a-p) or such an origin.</summary>
    private static string? ToOrigin(string? text)
    {
        string id = (text ?? "").Trim();
        // Trailing slashes go, but anything after the id does not, so an origin with a path fails
        // the length test.
        if (id.StartsWith(OriginPrefix, StringComparison.OrdinalIgnoreCase)) id = id[OriginPrefix.Length..].TrimEnd('/');
        id = id.ToLowerInvariant();
        return id.Length == 32 && id.All(c => c is >= 'a' and <= 'p') ? OriginPrefix + id + "/" : null;
    }
}
