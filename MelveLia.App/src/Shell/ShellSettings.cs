using MelveLia.App.Vault;

namespace MelveLia.App;

/// <summary>A one-line setting file in the vault folder: its text, or null when it is absent or unreadable.</summary>
internal static class SettingFile
{
    public static string? Read(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }
}

/// <summary>Whether Passwords gets its own tray icon beside MelveLia's (<c>tray-icons.txt</c>); one icon until asked.</summary>
public sealed class TraySettings(string directory)
{
    public static TraySettings Default { get; } = new(VaultPaths.DirectoryPath);

    private string FilePath => Path.Combine(directory, "tray-icons.txt");
    private bool? _separate;

    public bool SeparateIcons => _separate ??= SettingFile.Read(FilePath) == "separate";

    public void Reload() => _separate = null;

    public void Save(bool separate)
    {
        SettingFile.Write(FilePath, separate ? "separate" : "one");
        _separate = separate;
    }
}

/// <summary>Whether the user has chosen themselves if MelveLia starts with Windows (<c>autostart-chosen.txt</c>).
/// Until they have, each launch turns it on.</summary>
public sealed class AutoStartSettings(string directory)
{
    public static AutoStartSettings Default { get; } = new(VaultPaths.DirectoryPath);

    private string FilePath => Path.Combine(directory, "autostart-chosen.txt");

    public bool UserChose => SettingFile.Read(FilePath) == "1";

    public void Save(bool userChose) => SettingFile.Write(FilePath, userChose ? "1" : "0");
}

/// <summary>Whether the Edge prompt before a reminder opens in the installed MelveLia app has been explained
/// (<c>pwa-consent.txt</c>).</summary>
public sealed class PwaConsentSettings(string directory)
{
    public static PwaConsentSettings Default { get; } = new(VaultPaths.DirectoryPath);

    private string FilePath => Path.Combine(directory, "pwa-consent.txt");

    public bool NoticeAccepted => SettingFile.Read(FilePath) == "accepted";

    public void Save(bool accepted) => SettingFile.Write(FilePath, accepted ? "accepted" : "");
}
