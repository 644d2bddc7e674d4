namespace MelveLia.App;

// What would fill, and where that decision came from, for one pending request.
internal sealed record NativeHostFillPrompt(string Origin, string Title, string Username)
{
    public bool FromUnpairedBrowser { get; init; }

    /// <summary>
    /// Null unless set with an initializer; like FromUnpairedBrowser, it counts in record equality.
    /// </summary>
    public string? SavedFor { get; init; }
}
