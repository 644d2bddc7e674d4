namespace MelveLia.App.Vault;

/// <summary>Why the vault locks by itself.</summary>
public enum AutoLockReason { Idle, SessionLocked, Disconnected, Suspending }

/// <summary>
/// When the vault locks by itself (<c>autolock.txt</c>: <c>idle=</c> minutes without input, 0 for never, and
/// <c>hide=</c> whether hiding the window locks it). Ten minutes and no lock on hide until saved.
/// </summary>
public sealed class AutoLockSettings(string directory)
{
    /// <summary>
    /// Default reads the vault directory. Other instances can point anywhere.
    /// </summary>
    public static AutoLockSettings Default { get; } = new(VaultPaths.DirectoryPath);

    /// <summary>The idle times Settings offers, in minutes; 0 is never.</summary>
    public static readonly int[] IdleChoices = [0, 1, 5, 10, 15, 30, 60, 120, 240];

    private const int DefaultIdleMinutes = 10;
    private string FilePath => Path.Combine(directory, "autolock.txt");

    public int IdleMinutes => Read().Idle;

    public bool LockOnHide => Read().Hide;

    /// <summary>No input for this long locks the vault; null never.</summary>
    public TimeSpan? IdleTimeout => Read().Idle is var minutes and > 0 ? TimeSpan.FromMinutes(minutes) : null;

    public void Save(int idleMinutes, bool lockOnHide)
    {
        // Only values Settings offers are accepted. Read applies the same rule, so a hand-edited 7
        // reads back as 10.
        if (!IdleChoices.Contains(idleMinutes)) throw new ArgumentOutOfRangeException(nameof(idleMinutes));
        SettingFile.Write(FilePath, $"idle={idleMinutes}\nhide={(lockOnHide ? "true" : "false")}\n");
    }

    private (int Idle, bool Hide) Read()
    {
        // A missing file reads as empty and gives the defaults: 10 minutes, no lock on hide. Lines
        // without '=' are skipped.
        var values = (SettingFile.Read(FilePath) ?? "").Split('\n')
            .Select(line => line.Split('=', 2, StringSplitOptions.TrimEntries))
            .Where(kv => kv.Length == 2).ToDictionary(kv => kv[0], kv => kv[1]);
        int idle = int.TryParse(values.GetValueOrDefault("idle"), out var m) && IdleChoices.Contains(m) ? m : DefaultIdleMinutes;
        // Only the exact lowercase "true" turns lock-on-hide on. Anything else, or a missing key,
        // means off.
        return (idle, values.GetValueOrDefault("hide") == "true");
    }
}
