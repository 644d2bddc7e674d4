using MelveLia.App.Vault;
using MelveLia.Crypto;

namespace MelveLia.App.Sync;

/// <summary>How much of the account a sync reads: what changed since the last cursor, or all of it.</summary>
public enum PullMode { Delta, Full }

/// <summary>Where a sync reports how far its push has got.</summary>
public sealed class SyncProgressSink(Action<SyncPush> report)
{
    public void Report(SyncPush push) => report(push);
}

/// <summary>Lets a progress report through at most once per interval, and always when forced.</summary>
public sealed class ProgressThrottle(int milliseconds)
{
    private long _last = long.MinValue;

    public bool ShouldRaise(bool force)
    {
        long now = Environment.TickCount64;
        if (!force && now - Interlocked.Read(ref _last) < milliseconds) return false;
        // A forced report also restarts the interval, so the next unforced one waits the full
        // time.
        Interlocked.Exchange(ref _last, now);
        return true;
    }
}

/// <summary>How an import's push to the account went: whether it ran, was stopped, or failed.</summary>
public sealed record ImportPush(bool Ran, bool Cancelled, string? Error);

/// <summary>One step of an import or a narrated sync, as the sync strip and the import page show it.</summary>
public sealed record ImportProgress(ImportPhase Phase, string Headline, string Status, int Done = 0, int Total = 0)
{
    /// <summary>
    /// A total of zero means the count is not known yet, so the bar shows no fraction.
    /// </summary>
    public bool IsDeterminate => Total > 0;
    /// <summary>
    /// Done is capped at Total, so the percentage stays within 0 to 100; 3 of 4 gives 75, and 5 of
    /// 4 gives 100.
    /// </summary>
    public double Fraction => Total > 0 ? 100.0 * Math.Min(Done, Total) / Total : 0;

    public static ImportProgress Reading(string fileName) =>
        new(ImportPhase.Reading, "Reading the file", fileName);

    public static ImportProgress Sealing(int count) =>
        new(ImportPhase.Saving, "Sealing into your vault", Items(count) + " to encrypt on this PC");

    public static ImportProgress Syncing(int done, int total) =>
        new(ImportPhase.Syncing, "Syncing to your MelveLia account", Of(done, total), done, total);

    public static ImportProgress SyncPushing(int done, int total) =>
        new(ImportPhase.Syncing, "Syncing", Of(done, total), done, total);

    public static ImportProgress ReplacingServer(int done, int total) =>
        new(ImportPhase.Syncing, "Replacing the account's copy", Of(done, total), done, total);

    public static ImportProgress EmptyingBin(int done, int total) =>
        new(ImportPhase.Syncing, "Emptying the recycle bin", Of(done, total), done, total);

    private static string Items(int n) => n == 1 ? "1 item" : n + " items";
    /// <summary>
    /// A total of zero is shown before anything is counted, not as "0 of 0 items sent".
    /// </summary>
    private static string Of(int done, int total) => total == 0 ? "Checking your account" : $"{done} of {Items(total)} sent";
}

/// <summary>The account answered that password sync is not part of its plan.</summary>
public sealed class SyncNotIncludedException(string message) : Exception(message);

/// <summary>A sync would remove more logins than it may without asking; <see cref="Count"/> is how many.</summary>
public sealed class PasswordSyncDropRefusedException(int count) : Exception(
    $"Your MelveLia account no longer holds {(count == 1 ? "1 login" : count + " logins")} this PC has. " +
    "Nothing was removed: confirm to remove them here too.")
{
    public int Count { get; } = count;
}

/// <summary>One background sync asked for: how it pulls, how it narrates, and the notice it turns into "synced".</summary>
public sealed record SyncAsk(PullMode Pull, Func<int, int, ImportProgress>? Narrate, string? Shown, string? Synced);

/// <summary>How often "synced … ago" is redrawn.</summary>
public static class SyncFreshness
{
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(30);
}

/// <summary>What a sync did that the person should hear about.</summary>
public sealed record SyncOutcome(
    int Imported,
    int Dropped,
    int HeldDeletes,
    IReadOnlyList<LoginEntry> ConflictCopies,
    IReadOnlyList<LoginEntry> Resurrected,
    IReadOnlyList<LoginEntry> KeptLocal,
    IReadOnlyList<LoginEntry>? TakenBack,
    SyncKeyring? Rewrapped,
    bool RecoveryLost);

/// <summary>The files opened into other apps, written under the vault's folder and swept at lock.</summary>
public sealed class OpenedFiles(string folder)
{
    private string Dir => Path.Combine(folder, "opened");

    /// <summary>Writes <paramref name="bytes"/> under <paramref name="name"/> in a folder of its own; returns the path.</summary>
    public string Write(string name, byte[] bytes)
    {
        // Each write gets a folder of its own, so two files with the same name never overwrite
        // each other.
        string dir = Path.Combine(Dir, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // GetFileName drops any directory part, so the name cannot reach outside its folder;
        // characters invalid in file names become '_'.
        string safe = string.Concat(Path.GetFileName(name).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        // A name left empty after that is saved as "file".
        string path = Path.Combine(dir, safe.Length == 0 ? "file" : safe);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public void Sweep()
    {
        // Removes every opened file at once; does nothing when none were written.
        if (Directory.Exists(Dir)) Directory.Delete(Dir, recursive: true);
    }
}
