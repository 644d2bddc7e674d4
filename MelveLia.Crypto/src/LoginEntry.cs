using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelveLia.Crypto;

/// <summary>
/// One vault item as the app sees it once opened: a login, or another kind whose fields are in
/// <see cref="Data"/>. Keys the item holds that this build does not model ride along in
/// <see cref="ExtrasJson"/> (files, history, health marks, websites, ...).
/// </summary>
public sealed record LoginEntry
{
    public string Id { get; init; } = "";
    public int Rev { get; init; }
    public long Seq { get; init; }
    public int PushedRev { get; init; }
    public bool DroppedBySync { get; init; }
    public string Kind { get; init; } = PasswordVault.LoginKind;
    public string Title { get; init; } = "";
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    public string Url { get; init; } = "";
    public string Notes { get; init; } = "";
    public string TotpSecret { get; init; } = "";
    public string Folder { get; init; } = "";
    public string? ConflictOfId { get; init; }
    public long CreatedAtEpochMs { get; init; }
    public long UpdatedAtEpochMs { get; init; }
    public long DeletedAtEpochMs { get; init; }
    public long ExpiresAtMs { get; init; }
    public string? ExtrasJson { get; init; }
    public ItemData Data { get; init; } = ItemData.Empty;
    public FieldList? CustomFields { get; init; }
    public TagList Tags { get; init; } = TagList.Empty;

    /// <summary>
    /// Any positive deletion time means the item is in the bin; zero means live.
    /// </summary>
    public bool IsDeleted => DeletedAtEpochMs > 0;

    /// <summary>
    /// The comparison is ordinal, so a kind differing only in case is not a login.
    /// </summary>
    public bool IsLogin => string.Equals(Kind, PasswordVault.LoginKind, StringComparison.Ordinal);

    public bool IsFavorite => ItemTags.Has(Tags, ItemTags.FavoriteTag);

    /// <summary>
    /// An empty id counts the same as none.
    /// </summary>
    public bool IsConflictCopy => !string.IsNullOrEmpty(ConflictOfId);

    /// <summary>The tags as the shelves show them: cleaned, de-duplicated and sorted.</summary>
    public IEnumerable<string> TagsShown => ItemTags.Normalize(Tags);

    /// <summary>The shelved versions, newest first.</summary>
    public IEnumerable<ItemVersion> History => ItemHistory.Versions(ExtrasJson);

    /// <summary>A kind's field by its key, or "" when the item has none.</summary>
    public string Field(string key) => Data.GetValueOrDefault(key, "");

    /// <summary>The name to list the item under: its title, else its username or website.</summary>
    public string ListLabel()
    {
        if (!string.IsNullOrWhiteSpace(Title))
            return Title.Trim();
        if (!string.IsNullOrWhiteSpace(Username))
            return Username.Trim();
        if (!string.IsNullOrWhiteSpace(Url))
            return Uri.TryCreate(Url.Trim(), UriKind.Absolute, out Uri? uri) && uri.Host.Length > 0 ? uri.Host : Url.Trim();
        return "(untitled)";
    }

    /// <summary>
    /// Whether the stored custom fields could not be read: they are kept as they came, and an edit of
    /// the fields would replace them.
    /// </summary>
    public bool FieldsUnreadable()
    {
        // Parsed fields, or no extras at all, mean nothing was held back unread.
        if (CustomFields is not null || string.IsNullOrEmpty(ExtrasJson))
            return false;
        try
        {
            // Unreadable only when the extras still carry the fields key. Extras that are not JSON
            // at all give false.
            return JsonNode.Parse(ExtrasJson) is JsonObject extras && extras.ContainsKey(PasswordVault.FieldsKey);
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
