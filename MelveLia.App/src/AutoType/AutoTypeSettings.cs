using MelveLia.App.Vault;

namespace MelveLia.App;

/// <summary>
/// Auto-Type's settings, in <c>autotype.txt</c> in the vault folder: whether it is on, its hotkey
/// and whether Enter follows the password. On, Ctrl+Alt+A and Enter until saved otherwise.
/// </summary>
public sealed class AutoTypeSettings
{
    public const string FileName = "autotype.txt";

    public static AutoTypeSettings Default { get; } = new(VaultPaths.DirectoryPath);

    private readonly string _directory;
    private string _hotkey = AutoTypeHotkey.Default.Display;

    public AutoTypeSettings(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _directory = directory;
    }

    private string FilePath => Path.Combine(_directory, FileName);

    public bool Enabled { get; private set; } = true;

    public bool PressEnter { get; private set; } = true;

    /// <summary>The saved hotkey, or the default when the saved text is not one.</summary>
    public AutoTypeHotkey ResolvedHotkey() => AutoTypeHotkey.Parse(_hotkey) ?? AutoTypeHotkey.Default;

    /// <summary>Reads the file again; what it lacks or cannot be read keeps its default.</summary>
    public void Reload()
    {
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        // A null read counts as an empty file, which leaves every setting at its default.
        foreach (var line in (SettingFile.Read(FilePath) ?? "").Split('\n'))
        {
            // Splits at the first '=' only, so a value may hold '='. Lines without '=' are
            // skipped, a later duplicate key wins, and trimming drops a trailing '\r'.
            if (line.Split('=', 2, StringSplitOptions.TrimEntries) is [var key, var value])
                values[key] = value;
        }

        // Only the exact text "false" turns these off: a missing key, or "False", leaves them on.
        Enabled = values.GetValueOrDefault("enabled") != "false";
        PressEnter = values.GetValueOrDefault("enter") != "false";
        // The text is kept as written; ResolvedHotkey falls back when it does not parse.
        _hotkey = values.GetValueOrDefault("hotkey") ?? AutoTypeHotkey.Default.Display;
    }

    public void Save(bool enabled, string hotkey, bool pressEnter)
    {
        // Checked before writing, so Save never stores a hotkey Parse refuses.
        if (AutoTypeHotkey.Parse(hotkey) is null)
            throw new ArgumentException($"\"{hotkey}\" is not a hotkey Auto-Type can use.", nameof(hotkey));
        // Properties change only after the write returns, so a write that throws leaves them as
        // they were.
        SettingFile.Write(FilePath, $"enabled={(enabled ? "true" : "false")}\nhotkey={hotkey}\nenter={(pressEnter ? "true" : "false")}\n");
        (Enabled, _hotkey, PressEnter) = (enabled, hotkey, pressEnter);
    }
}
