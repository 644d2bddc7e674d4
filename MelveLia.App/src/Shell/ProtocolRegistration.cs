using System.Runtime.Versioning;
using Microsoft.Win32;

namespace MelveLia.App;

/// <summary>
/// The <c>melvelia:</c> link: registered for this Windows user to start this exe with the link, so the account's
/// device links (<c>melvelia://link</c>), connect answers (<c>melvelia://connected</c>) and <c>melvelia://passwords</c>
/// reach MelveLia. <see cref="PasswordsRequested"/> is raised in a running MelveLia when Passwords is asked for.
/// </summary>
public static class ProtocolRegistration
{
    public const string Scheme = "melvelia";
    private const string PasswordsLink = Scheme + "://passwords";

    public static event EventHandler? PasswordsRequested;

    public static bool IsPasswordsLink(string arg) => arg.TrimEnd('/').Equals(PasswordsLink, StringComparison.OrdinalIgnoreCase);

    internal static void RequestPasswords() => PasswordsRequested?.Invoke(null, EventArgs.Empty);

    /// <summary>Points the link at this exe under HKCU; best-effort, a refused write leaves the old one.</summary>
    public static void RegisterCurrentUser()
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } exe) return;
        try { Write(exe); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException) { }
    }

    [SupportedOSPlatform("windows")]
    private static void Write(string exe)
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
        key.SetValue("", "URL:MelveLia");
        key.SetValue("URL Protocol", "");
        using (var icon = key.CreateSubKey("DefaultIcon")) icon.SetValue("", $"\"{exe}\",0");
        using var command = key.CreateSubKey(@"shell\open\command");
        command.SetValue("", $"\"{exe}\" \"%1\"");
    }
}
