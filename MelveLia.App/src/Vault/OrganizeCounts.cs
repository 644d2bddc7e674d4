using System.Collections.Generic;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>The Organize counts: one count per category.</summary>
public sealed record OrganizeCounts(
    int Duplicates, int Folders, int Titles, int Kinds, int Junk, int Unused, int Websites)
{
    /// <summary>The sum of all counts.</summary>
    public int Total => Duplicates + Folders + Titles + Kinds + Junk + Unused + Websites;
}

/// <summary>One year's worth of unused items; the year may be unknown.</summary>
public sealed record UnusedGroup(int? Year, IReadOnlyList<UnusedItem> Items);
