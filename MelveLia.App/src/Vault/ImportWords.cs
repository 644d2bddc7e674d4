namespace MelveLia.App.Vault;

// The steps the import page counts: read the file, seal it into the vault, sync.
public enum ImportPhase { Reading, Saving, Syncing }

// What became of an export file the person asked to delete after its import. Each line follows the
// sentence before it, so it starts with a space.
public static class ExportDeletion
{
    // Why the export is kept even though deleting it was asked for, or null when it may go.
    public static string? KeptBecause(int attachments, int shortened)
    {
        // Attachments are checked first. When there are both attachments and shortened versions,
        // only the attachment reason is given.
        if (attachments > 0)
            return $" The export was kept: it holds {(attachments == 1 ? "1 attached file" : attachments + " attached files")}. "
                + "Check they arrived before deleting it yourself.";
        if (shortened > 0)
            return " The export was kept: it holds earlier versions that were not imported.";
        return null;
    }

    /// <summary>
    /// scrambled means the file's bytes were overwritten before the delete.
    /// </summary>
    public static string Deleted(bool scrambled) => scrambled
        ? " The export was overwritten and deleted."
        : " The export was deleted, but could not be overwritten first, so its contents may still be recoverable from the disk.";

    /// <summary>
    /// The reason sits mid-message, so it should end with its own full stop before the next
    /// sentence.
    /// </summary>
    public static string Failed(bool scrambled, string reason) => scrambled
        ? $" The export was overwritten with zeros but could not be deleted: {reason}"
        : $" The export could not be deleted: {reason} It is still on this PC, holding its own copy of every password in it.";
}

// What Settings says about a .kdbx export once it is written.
public static class ExportPassphrase
{
    /// <summary>
    /// entries is a counted phrase such as "12 logins".
    /// </summary>
    public static string WhatTheFileIs(string entries, string fileName) =>
        $"Wrote {entries} to {fileName}, encrypted with the passphrase you chose. KeePass and KeePassXC open it.";

    // The line naming the encryption, or null when the exporter did not say.
    public static string? ProtectedWith(string protection) =>
        string.IsNullOrEmpty(protection) ? null : $"It is protected with {protection}.";
}
