namespace MelveLia.Crypto;

/// <summary>
/// Pure helpers over the site URL: origin validation, labelling and the native-client query marker.
///
/// Comparison is on normalised origins, never on the raw string the user typed.
/// </summary>
public static class SiteOrigin
{
    /// <summary>The production host.</summary>
    public const string Host = "melvelia.example";

    /// <summary>
    /// Label compares against these exact strings, which are what Normalize returns for the known
    /// hosts.
    /// </summary>
    public const string Production = "https://melvelia.example";
    public const string Staging = "https://staging.melvelia.example";

    /// <summary>The Tailscale-only build of staging, reachable only inside the tailnet.</summary>
    public const string StagingTailnet = "https://ci-runner.tailnet.example";

    /// <summary>How the app names itself to the site, carried in the query string.</summary>
    public const string NativeClientParam = "dk_client";
    public const string NativeClientWindows = "windows";

    /// <summary>The opt-out marker, written only when password sync is off.</summary>
    public const string PasswordsParam = "dk_passwords";
    public const string PasswordsOff = "off";

    private const string StagingHost = "staging.melvelia.example";
    private const string TailnetHost = "ci-runner.tailnet.example";

    private const string Scheme = "https://";

    /// <summary>
    /// Validates and canonicalises a user-entered origin, or returns null when the input is not
    /// an allowed origin: <c>https</c>, no userinfo, no port, no query/fragment/path, and a
    /// known host.
    ///
    /// URI parsing is required – a substring or suffix check would accept
    /// <c>https://staging.melvelia.example.attacker.example</c> or <c>https://fake-melvelia.example</c>.
    /// </summary>
    public static string? Normalize(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        // Trimmed first, so surrounding spaces from a paste do not refuse an otherwise valid
        // origin.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return null;
        if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return null;

        // Credentials are never worth preserving.
        if (!string.IsNullOrEmpty(uri.UserInfo)) return null;

        // A query or fragment is refused rather than stripped, so the input and the stored origin
        // never quietly differ.
        if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) return null;

        // A port changes the site – two origins, each holding its own cookies.
        if (!uri.IsDefaultPort) return null;

        // Allow only an empty path or a bare "/".
        var path = uri.AbsolutePath ?? string.Empty;
        if (path.Length > 0 && path != "/") return null;

        var host = uri.Host;
        if (!IsAllowedHost(host)) return null;

        return Scheme + host.ToLowerInvariant();
    }

    /// <summary>True when <paramref name="url"/> normalises to an allowed origin.</summary>
    public static bool IsAllowedOrigin(string? url) => Normalize(url) is not null;

    /// <summary>
    /// True when <paramref name="url"/> is an https URL on an allowed host with the default port and
    /// no userinfo; a path, query and fragment are allowed.
    /// </summary>
    public static bool IsAllowedSiteUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return false;
        if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.IsNullOrEmpty(uri.UserInfo) || !uri.IsDefaultPort) return false;
        return IsAllowedHost(uri.Host);
    }

    /// <summary>True when the origin may receive the encrypted login. Every known host qualifies.</summary>
    public static bool AllowsPasswordSync(string? origin) => Normalize(origin) is not null;

    /// <summary>
    /// Marks an https URL as opened by the Windows client: drops any existing client or passwords
    /// marker from the query, then appends the client marker and, when asked, the passwords opt-out.
    /// Other URLs are returned unchanged.
    /// </summary>
    public static string MarkWindowsHost(string? url, bool passwordsOff = false)
    {
        // Unusable input comes back as given, null included; the ! only quiets the nullable
        // warning.
        if (string.IsNullOrWhiteSpace(url)) return url!;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return url!;
        if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return url!;
        var kept = new List<string>();
        var query = uri.Query.TrimStart('?');
        if (query.Length > 0)
        {
            foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                var key = eq < 0 ? pair : pair[..eq];
                // Keys match in any casing, so calling this again replaces the markers instead of
                // stacking them. For example, "?dk_client=x&b=1" becomes "?b=1&dk_client=windows".
                if (key.Equals(NativeClientParam, StringComparison.OrdinalIgnoreCase)
                    || key.Equals(PasswordsParam, StringComparison.OrdinalIgnoreCase))
                    continue;
                kept.Add(pair);
            }
        }
        kept.Add($"{NativeClientParam}={NativeClientWindows}");
        if (passwordsOff) kept.Add($"{PasswordsParam}={PasswordsOff}");
        // A "?" is always written, because the client marker is always present.
        var path = string.IsNullOrEmpty(uri.AbsolutePath) ? "/" : uri.AbsolutePath;
        // SchemeAndServer keeps a non-default port. Kept pairs go back exactly as they were read
        // from the escaped query.
        return uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped)
            + path + "?" + string.Join("&", kept) + uri.Fragment;
    }

    /// <summary>Label for an origin: the two names a user recognises, then the bare origin.</summary>
    public static string Label(string origin) =>
        string.Equals(origin, Production, StringComparison.OrdinalIgnoreCase) ? Host :
        string.Equals(origin, Staging, StringComparison.OrdinalIgnoreCase) ? "Staging" :
        string.Equals(origin, StagingTailnet, StringComparison.OrdinalIgnoreCase) ? "Tailscale" :
        "Unrecognised (" + origin + ")";

    /// <summary>The host part of a normalised origin.</summary>
    public static string? HostOf(string origin)
    {
        // Going through Normalize means any URL with a path, query or port yields null here, not
        // its host.
        var normalized = Normalize(origin);
        if (normalized is null) return null;
        return Uri.TryCreate(normalized, UriKind.Absolute, out var uri) ? uri.Host : null;
    }

    public static bool IsAllowedHost(string? host)
    {
        if (string.IsNullOrEmpty(host)) return false;
        // Lowered so the comparisons below are exact string equality.
        host = host.ToLowerInvariant();

        // A leading or trailing dot would name the same site under a different origin string.
        if (host[0] == '.' || host[^1] == '.') return false;

        // IP literals are never allowed.
        if (LooksLikeIp(host)) return false;

        // Exact names only, so subdomains and look-alikes of these hosts are refused.
        return host == Host || host == StagingHost || host == TailnetHost;
    }

    /// <summary>Digits, dots and colons only – an IPv4 or IPv6 literal.</summary>
    private static bool LooksLikeIp(string host)
    {
        // A host made only of dots and colons, with no digit, is not counted as an IP. It still
        // fails the name check.
        var digits = false;
        foreach (var ch in host)
        {
            if (char.IsAsciiDigit(ch)) digits = true;
            else if (ch is not '.' and not ':') return false;
        }
        return digits;
    }
}
