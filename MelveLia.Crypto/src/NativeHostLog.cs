namespace MelveLia.Crypto;

/// <summary>
/// native-host.log: what the browser connector received, refused and did. Both ends write it,
/// the proxy to <c>%LOCALAPPDATA%\MelveLia</c>, the app to its vault folder. Best effort: a log
/// line is never why a request fails.
/// </summary>
public static class NativeHostLog
{
    public const string FileName = "native-host.log";

    private const long MaxBytes = 1024 * 1024;

    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelveLia");

    public static void Write(string message) => WriteTo(DefaultDirectory, message);

    /// <summary>One request the app served, as a log line: what, where, which login, who asked, how it
    /// ended, and whether MelveLia came to the screen for it. Never a secret.</summary>
    public static string Record(NativeHostVerb verb, string? origin, string? login, NativeHostCaller caller,
        NativeHostOutcome outcome, bool raisedToScreen)
        => $"{verb.ToString().ToLowerInvariant()} {origin ?? "(no website)"}"
            + (login is null ? "" : $" login {login}")
            + (caller == NativeHostCaller.NativeMessaging ? " via the browser helper" : " from another program")
            + $": {outcome.ToString().ToLowerInvariant()}" + (raisedToScreen ? ", shown on screen" : "");

    public static void WriteTo(string directory, string line)
    {
        try
        {
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, FileName);

            // Past the cap the old lines move aside once, so the file never grows without end.
            var info = new FileInfo(path);
            // One old file is kept and overwritten each time. The check comes before the append,
            // so the log can pass 1 MiB by one line.
            if (info.Exists && info.Length > MaxBytes) File.Move(path, path + ".old", overwrite: true);

            // Local time with its offset, in round-trip form.
            File.AppendAllText(path, DateTimeOffset.Now.ToString("o") + " " + line + Environment.NewLine);
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>Who is on the app's end of the pipe: the browser's native-messaging helper
/// (melvelia-proxy beside the app), or any other program.</summary>
public enum NativeHostCaller
{
    Other,
    NativeMessaging,
}

public enum NativeHostVerb
{
    Fill,
    Save,
    Update,
    AddWebsite,
    Autotype,
}

public enum NativeHostOutcome
{
    Fulfilled,
    Declined,
    Refused,
    Failed,
}
