namespace MelveLia.Crypto;

/// <summary>Turns what an import read into what the vault stores.</summary>
public static partial class VaultImport
{
    /// <summary>The entry as the vault would store it, before it has an id or revision here.</summary>
    public static LoginEntry AsStored(ImportedEntry row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Clears the sync bookkeeping so the item is new to this PC, and normalizes the tags the
        // source wrote.
        return row.Entry with
        {
            Rev = 0,
            Seq = 0,
            PushedRev = 0,
            DroppedBySync = false,
            Tags = ItemTags.Normalize(row.Entry.Tags),
        };
    }

    /// <summary>A time the source recorded, or null when it is unset or later than now.</summary>
    public static long? SourceTime(long t, long now) => t > 0 && t <= now ? t : null;
}
