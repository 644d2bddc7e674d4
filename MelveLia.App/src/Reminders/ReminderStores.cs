using System.Text.Json;
using MelveLia.App.Vault;
using MelveLia.Crypto;

namespace MelveLia.App.Reminders;

/// <summary>
/// The record of what this PC put on the Windows schedule, read back at the next start: the
/// schedule says which toasts are there, this says what they are.
/// </summary>
public sealed class ArmedToastStore(string directory)
{
    const string FileName = "armed-toasts.json";

    public static ArmedToastStore Default { get; } = new(VaultPaths.DirectoryPath);

    string FilePath { get; } = Path.Combine(directory, FileName);

    /// <summary>What was armed; a missing or malformed file reads as nothing.</summary>
    public IReadOnlyList<ScheduledToast> Load()
        => ReminderFiles.Read<List<ScheduledToast>>(FilePath)?.Where(t => t is not null && !string.IsNullOrWhiteSpace(t.ToastId)).ToList() ?? [];

    /// <summary>
    /// Replaces the whole file. Load reads it back, dropping null entries and entries with a blank
    /// ToastId.
    /// </summary>
    public void Save(IReadOnlyList<ScheduledToast> armed) => ReminderFiles.Write(FilePath, armed);
}

/// <summary>The account the armed reminders were made for.</summary>
public sealed record ReminderAccount(string Origin, long UserId);

/// <summary>Where <see cref="ReminderAccount"/> is kept.</summary>
public sealed class ReminderAccountStore(string directory)
{
    const string FileName = "reminder-account.json";

    public static ReminderAccountStore Default { get; } = new(VaultPaths.DirectoryPath);

    string FilePath { get; } = Path.Combine(directory, FileName);

    /// <summary>The account, or null when none is recorded.</summary>
    public ReminderAccount? Load() => ReminderFiles.Read<ReminderAccount>(FilePath) is { UserId: > 0 } account ? account : null;

    /// <summary>
    /// Load treats a UserId of zero or less as no record, so an account saved with one reads back
    /// as null.
    /// </summary>
    public void Save(ReminderAccount account) => ReminderFiles.Write(FilePath, account);

    /// <summary>Forgets the account; nothing to forget is not an error.</summary>
    public void Clear()
    {
        // Deleting a missing file does not throw. Access or IO errors are swallowed too, so the
        // file can remain after Clear.
        try { File.Delete(FilePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>The account guard: whether what is armed was made for the account signed in now.</summary>
public static class ReminderAccounts
{
    /// <summary>
    /// The checks run in order: no signed-in user comes first, then no record. The origin compares
    /// case-insensitively and the user id exactly, so the same id under an origin that differs only
    /// in letter case is Same.
    /// </summary>
    public static ReminderAccountCheck Check(ReminderAccount? recorded, string origin, long userId)
    {
        if (userId <= 0) return ReminderAccountCheck.NeverLoaded;
        if (recorded is null) return ReminderAccountCheck.FirstSeen;
        return string.Equals(recorded.Origin, origin, StringComparison.OrdinalIgnoreCase) && recorded.UserId == userId
            ? ReminderAccountCheck.Same
            : ReminderAccountCheck.SwitchedAccount;
    }
}

static class ReminderFiles
{
    /// <summary>
    /// Indented JSON, readable on disk; the reader needs no particular options.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// A missing file, malformed JSON or an unreadable file gives null; other exceptions propagate.
    /// A file holding the JSON literal null also gives null.
    /// </summary>
    public static T? Read<T>(string path) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) : null; }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    public static void Write<T>(string path, T value)
    {
        DurableFile.WriteAllText(path, JsonSerializer.Serialize(value, Options));
    }
}
