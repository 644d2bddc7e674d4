using System.Diagnostics;
using System.Text.Json;
using System.Web;
using MelveLia.App.Vault;
using MelveLia.Crypto;

namespace MelveLia.App.Sync;

/// <summary>The browsers links can be opened in.</summary>
public enum LinkBrowser { Default, Edge, Chrome }

/// <summary>The browser, and its profile, that links open in.</summary>
public sealed record LinkBrowserChoice(LinkBrowser Browser, string? ProfileDirectory)
{
    public static LinkBrowserChoice Default { get; } = new(LinkBrowser.Default, null);
}

/// <summary>One profile of a browser: its folder under the browser's user data, and the name it shows.</summary>
public sealed record LinkProfile(string Directory, string Name);

/// <summary>How a link will be opened: by the browser at <see cref="BrowserExe"/> with <see cref="Arguments"/>, or
/// by Windows' default browser when that is null.</summary>
public sealed record OpenLinkPlan(string? BrowserExe, string Arguments);

public static class OpenLink
{
    /// <summary>The plan for <paramref name="url"/> under <paramref name="choice"/>; a browser that is not
    /// installed falls back to the default one, a profile that is gone to the browser's last used.</summary>
    public static OpenLinkPlan Plan(string url, LinkBrowserChoice choice, Func<LinkBrowser, string?> find,
        Func<LinkBrowser, IReadOnlyList<LinkProfile>> profiles)
    {
        if (choice.Browser == LinkBrowser.Default || find(choice.Browser) is not { } exe) return new(null, url);
        bool known = choice.ProfileDirectory is { } dir && profiles(choice.Browser).Any(p => p.Directory == dir);
        return new(exe, (known ? $"--profile-directory=\"{choice.ProfileDirectory}\" " : "") + "\"" + url + "\"");
    }
}

/// <summary>Opens links in the browser chosen in Settings, and takes the links the app is launched with.</summary>
public static class LinkOpener
{
    public static LinkBrowserSettings Settings { get; } = new(Path.Combine(VaultPaths.DirectoryPath, "link-browser.json"));

    /// <summary>The browser's exe, or null when it is not installed.</summary>
    public static string? Find(LinkBrowser browser)
    {
        string[] relative = browser switch
        {
            LinkBrowser.Edge => [@"Microsoft\Edge\Application\msedge.exe"],
            LinkBrowser.Chrome => [@"Google\Chrome\Application\chrome.exe"],
            _ => [],
        };
        var roots = new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.LocalApplicationData }.Select(Environment.GetFolderPath).Where(r => r.Length > 0);
        return roots.SelectMany(r => relative.Select(p => Path.Combine(r, p))).FirstOrDefault(File.Exists);
    }

    /// <summary>The browser's profiles, from its "Local State".</summary>
    public static IReadOnlyList<LinkProfile> Profiles(LinkBrowser browser)
    {
        string? data = browser switch
        {
            LinkBrowser.Edge => @"Microsoft\Edge\User Data",
            LinkBrowser.Chrome => @"Google\Chrome\User Data",
            _ => null,
        };
        if (data is null) return [];
        try
        {
            string state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), data, "Local State");
            using var doc = JsonDocument.Parse(File.ReadAllText(state));
            return doc.RootElement.GetProperty("profile").GetProperty("info_cache").EnumerateObject()
                .Select(p => new LinkProfile(p.Name, p.Value.TryGetProperty("name", out var n) ? n.GetString() ?? p.Name : p.Name))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or KeyNotFoundException or InvalidOperationException) { return []; }
    }

    /// <summary>Opens <paramref name="url"/>; false when nothing could be started.</summary>
    public static bool Open(string url)
    {
        var plan = OpenLink.Plan(url, Settings.Choice(), Find, Profiles);
        try
        {
            using var started = plan.BrowserExe is { } exe
                ? Process.Start(new ProcessStartInfo(exe, plan.Arguments) { UseShellExecute = false })
                : Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return started is not null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException) { return false; }
    }

    /// <summary>A launch that only brings a MelveLia site link (a reminder's "open"): opens it in the chosen browser.</summary>
    public static bool TryHandleLaunch(string[] args)
    {
        string? url = args.Skip(1).FirstOrDefault(SiteOrigin.IsAllowedSiteUrl);
        if (url is null) return false;
        Open(url);
        return true;
    }

    /// <summary>True when the launch carries a <c>melvelia://link</c>; <paramref name="code"/> is its code, or
    /// null when the link holds none.</summary>
    public static bool TryTakeDeviceLink(string[] args, out string? code)
    {
        string? link = args.FirstOrDefault(DeviceLink.IsLinkUri);
        code = link is null ? null : DeviceLink.Code(link);
        return link is not null;
    }
}

/// <summary>The saved browser choice for links.</summary>
public sealed class LinkBrowserSettings(string path)
{
    public LinkBrowserChoice Choice()
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<LinkBrowserChoice>(File.ReadAllText(path)) ?? LinkBrowserChoice.Default : LinkBrowserChoice.Default; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return LinkBrowserChoice.Default; }
    }

    public void Set(LinkBrowserChoice choice) => File.WriteAllText(path, JsonSerializer.Serialize(choice));
}

/// <summary>
/// The account's browser approval comes back to MelveLia as a <c>melvelia://connected?code=…&amp;state=…</c>
/// launch. That launch leaves the code in an inbox file for the instance that is waiting in
/// <see cref="VaultSyncService.ConnectAsync"/>, then signals it.
/// </summary>
public static class ConnectedLink
{
    public const string Prefix = "melvelia://connected";
    private static readonly TimeSpan ForwardWindow = TimeSpan.FromMinutes(2);

    private static string Inbox => Path.Combine(VaultPaths.DirectoryPath, "connected-link.txt");

    /// <summary>Whether the launch carries a connected link; its code and state go to the inbox.</summary>
    public static bool InArgs(string[] args)
    {
        string? link = args.FirstOrDefault(a => a.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase));
        if (link is null) return false;
        int q = link.IndexOf('?');
        var query = HttpUtility.ParseQueryString(q < 0 ? "" : link[(q + 1)..]);
        if (query["code"] is { Length: > 0 } code && query["state"] is { Length: > 0 } state)
        {
            Directory.CreateDirectory(VaultPaths.DirectoryPath);
            File.WriteAllText(Inbox, state + "\n" + code);
        }
        return true;
    }

    /// <summary>The window comes forward only while a connect waits, or just after one ended.</summary>
    public static bool BringsForward(bool connectWaiting, DateTimeOffset? connectEndedAt, DateTimeOffset now) =>
        connectWaiting || connectEndedAt is { } ended && now - ended < ForwardWindow;

    internal static void Clear()
    {
        if (File.Exists(Inbox)) File.Delete(Inbox);
    }

    /// <summary>Waits for the code of the approval asked for with <paramref name="state"/>.</summary>
    internal static async Task<string> WaitAsync(string state, CancellationToken ct)
    {
        while (true)
        {
            if (File.Exists(Inbox))
            {
                string[] lines = (await File.ReadAllTextAsync(Inbox, ct).ConfigureAwait(false)).Split('\n');
                File.Delete(Inbox);
                if (lines.Length == 2 && lines[0] == state) return lines[1].Trim();
            }
            await Task.Delay(250, ct).ConfigureAwait(false);
        }
    }
}
