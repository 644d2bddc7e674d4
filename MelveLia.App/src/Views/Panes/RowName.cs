namespace MelveLia.App.Views.Panes;

/// <summary>The name a screen reader reads for a vault list row: what it shows, then its marks.</summary>
public static class RowName
{
    /// <summary>
    /// Reads what the row shows, then its marks, joined by ", ". An empty title reads as Untitled.
    /// An empty username or kind adds nothing. The marks always come in the same order.
    /// </summary>
    public static string Of(string title, string username, string kind, bool favorite, bool breached, bool weak, bool reused)
    {
        var parts = new List<string> { title.Length > 0 ? title : "Untitled" };
        if (username.Length > 0) parts.Add(username);
        if (kind.Length > 0) parts.Add(kind);
        if (favorite) parts.Add("favorite");
        if (breached) parts.Add("breached password");
        if (weak) parts.Add("weak password");
        if (reused) parts.Add("reused password");
        return string.Join(", ", parts);
    }
}
