using System;
using System.Collections.Generic;

namespace MelveLia.Crypto
{
    /// <summary>
    /// What a command filed: the folder renames, the filings, and in `Moves`
    /// the new folder of each moved item, keyed by its id.
    /// </summary>
    public sealed record FolderReport(
        IReadOnlyList<FolderRename> Renames,
        IReadOnlyList<FolderFiling> Filings,
        IReadOnlyDictionary<string, string> Moves)
    {
        /// <summary>
        /// One instance shared by every caller, for a command that filed nothing. Its lists and map
        /// are empty, so NewFolderOf returns null for any id.
        /// </summary>
        public static readonly FolderReport Empty = new(
            System.Array.Empty<FolderRename>(),
            System.Array.Empty<FolderFiling>(),
            new Dictionary<string, string>());

        /// <summary>Where the item with this id ended up, or null when it was not moved.</summary>
        public string NewFolderOf(string id) =>
            Moves.TryGetValue(id, out var folder) ? folder : null;
    }
}
