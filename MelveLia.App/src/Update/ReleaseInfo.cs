namespace MelveLia.App.Update;

/// <summary>How a build is named to the user, and its release notes.</summary>
public static class ReleaseInfo
{
    /// <summary>The version, else the short commit releases were named by before there was one, else "dev build".</summary>
    public static string Label(string? version, string? commit)
        => !string.IsNullOrWhiteSpace(version) ? version.Trim()
            : AppUpdateClient.ShortSha(commit) is { Length: > 0 } sha ? sha
            : "dev build";

    /// <summary>The <c>version=</c> line of commit.txt, or empty when the stamp has none or no commit.</summary>
    public static string ResolveLocalVersion(string? stamp) => AppUpdateClient.StampValue(stamp, "version") ?? "";

    /// <summary>whats-new.txt as one note per non-blank line, list bullets dropped.</summary>
    public static IReadOnlyList<string> ParseNotes(string? text)
        => (text ?? "").Split('\n')
            .Select(l => l.Trim().TrimStart('-', '*', '•').Trim())
            .Where(l => l.Length > 0)
            .ToList();
}
