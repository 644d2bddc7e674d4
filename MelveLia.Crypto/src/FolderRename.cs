namespace MelveLia.Crypto;

/// <summary>Folders whose items move under one name: <see cref="Target"/>.</summary>
public sealed record FolderRename(string Target, IReadOnlyList<FolderSource> Sources, bool TargetExists,
    int TargetItems, string? Area = null)
{
    /// <summary>True when the items join a folder that stays or several folders become one.</summary>
    public bool IsMerge => TargetExists || Sources.Count > 1;
}

/// <summary>One folder a rename takes items from.</summary>
public sealed record FolderSource(string Folder, int Items, bool HasSubfolders = false);
