namespace MelveLia.App.Vault;

/// <summary>
/// Init-only ItemKind and Tag are record members too, so two type or tag filters are equal only
/// when their kind or tag also matches.
/// </summary>
public sealed record VaultFilter(VaultFilterKind Kind, string? Folder, string? Query)
{
    public static readonly VaultFilter All = new(VaultFilterKind.All, null, "");
    public static readonly VaultFilter Bin = new(VaultFilterKind.Bin, null, "");
    public static readonly VaultFilter Favorites = new(VaultFilterKind.Favorites, null, "");
    /// <summary>The kind a type filter keeps.</summary>
    public string? ItemKind { get; init; }

    public static VaultFilter OfType(string kind) => new(VaultFilterKind.Type, null, "") { ItemKind = kind };
    /// <summary>The tag a tag filter keeps.</summary>
    public string? Tag { get; init; }

    public static VaultFilter OfTag(string tag) => new(VaultFilterKind.Tag, null, "") { Tag = tag };
    /// <summary>A folder's name as the screens show it; a blank folder is the top level.</summary>
    public static string FolderName(string? folder) =>
        string.IsNullOrWhiteSpace(folder) ? TopFolder : folder.Trim();

    /// <summary>
    /// A null query is stored as empty, so clearing the search on the full list gives a filter
    /// equal to All.
    /// </summary>
    public VaultFilter WithQuery(string? query) => this with { Query = query ?? "" };

    /// <summary>The top level of the folder tree, for an item not filed inside any folder at all.</summary>
    public const string TopFolder = "Top";

    /// <summary>The filter's title, for the tab that opens it.</summary>
    public string Title => Kind switch
    {
        VaultFilterKind.Favorites => "Favorites",
        VaultFilterKind.Totp => "One-time codes",
        VaultFilterKind.Weak => "Weak passwords",
        VaultFilterKind.Reused => "Reused passwords",
        VaultFilterKind.Breached => "Breached passwords",
        VaultFilterKind.Expired => "Expired",
        VaultFilterKind.Folder => FolderName(Folder),
        VaultFilterKind.Bin => "Recycle bin",
        VaultFilterKind.Type => ItemKindView.Plural(ItemKind ?? ""),
        VaultFilterKind.Tag => Tag ?? "",
        _ => "All items",
    };
}
