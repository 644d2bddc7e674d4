using System.Globalization;
using MelveLia.App.Vault;

namespace MelveLia.App.Update;

/// <summary>
/// The newest build time this device has run, kept in the vault directory: a feed offering a
/// build older than that is a rollback and is not installed.
/// </summary>
public sealed class UpdateFloor
{
    private readonly object _gate = new();

    public static UpdateFloor Default { get; } = new();

    private static string FilePath => Path.Combine(VaultPaths.DirectoryPath, "update-floor.txt");

    /// <summary>Raises the floor to a build that ran here; never lowers it. A floor that cannot be written stays where it was.</summary>
    public void Accept(DateTimeOffset builtAt)
    {
        lock (_gate)
        {
            // An equal or newer floor means nothing is written, so the stored time only ever moves
            // forward.
            if (Read() is { } floor && floor >= builtAt) return;
            try
            {
                Directory.CreateDirectory(VaultPaths.DirectoryPath);
                // The round-trip "o" format keeps the offset, and Read parses it back with
                // RoundtripKind.
                File.WriteAllText(FilePath, builtAt.ToString("o", CultureInfo.InvariantCulture));
            }
            catch (Exception) { }
        }
    }

    /// <summary>Whether a build may be installed: always with no floor yet, else only one no older than it.</summary>
    public bool ClearsFloor(DateTimeOffset? builtAt)
    {
        // With a floor present, a null build time compares as false, so a build of unknown age is
        // refused.
        lock (_gate)
            return Read() is not { } floor || builtAt >= floor;
    }

    private static DateTimeOffset? Read()
    {
        try
        {
            // A missing, unreadable or unparsable file counts as no floor.
            return File.Exists(FilePath)
                   && DateTimeOffset.TryParse(File.ReadAllText(FilePath).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
                ? at
                : null;
        }
        catch (Exception) { return null; }
    }
}
