using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>
/// The Archive: a folder named Archive, holding each archived item under the folder it left, so
/// moving it out puts it back there.
/// </summary>
public static class VaultArchive
{
    public const string Folder = "Archive";

    public static bool IsArchivedFolder(string? folder)
        => string.Equals(folder?.Trim(), Folder, StringComparison.OrdinalIgnoreCase);

    public static bool IsArchived(LoginEntry entry)
    {
        var folder = entry.Folder?.Trim() ?? "";
        // "Archive/Work" counts as archived; "Archived" does not.
        return IsArchivedFolder(folder) || folder.StartsWith(Folder + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The folder an item goes to in the Archive.</summary>
    public static string Into(string? folder)
        => string.IsNullOrWhiteSpace(folder) ? Folder : Folder + "/" + folder.Trim();

    /// <summary>The folder an archived item came from; empty for none.</summary>
    public static string OutOf(string? folder)
    {
        var trimmed = folder?.Trim() ?? "";
        // "archive/Work" gives "Work". "Archive" and "Archive/" both give "". Any folder outside
        // the Archive comes back trimmed.
        return trimmed.Length > Folder.Length && trimmed.StartsWith(Folder + "/", StringComparison.OrdinalIgnoreCase)
            ? trimmed[(Folder.Length + 1)..]
            : IsArchivedFolder(trimmed) ? "" : trimmed;
    }

    /// <summary>The items outside the Archive.</summary>
    public static IReadOnlyList<LoginEntry> Active(IEnumerable<LoginEntry> entries)
        => [.. entries.Where(e => !IsArchived(e))];
}
