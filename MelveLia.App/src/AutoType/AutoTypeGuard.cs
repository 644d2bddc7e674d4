namespace MelveLia.App;

/// <summary>Windows Auto-Type never types into: MelveLia's own, whatever their process is called.</summary>
public static class AutoTypeGuard
{
    // The app, its browser host, its import helper and its update splash.
    private static readonly string[] Own = ["MelveLia.App", "melvelia-proxy", "melvelia-kdbx", "melvelia-update-splash"];

    /// <summary>
    /// One of MelveLia's programs by name, or by its command line when a host such as dotnet runs it,
    /// or a window titled MelveLia (the app, or the MelveLia site as a browser app or tab).
    /// </summary>
    public static bool MustNotType(string processName, string? commandLine, string title)
        => Own.Any(own => string.Equals(processName, own, StringComparison.OrdinalIgnoreCase)
                          || commandLine?.Contains(own, StringComparison.OrdinalIgnoreCase) == true)
           || string.Equals(title.Split(" - ")[0].Trim(), "MelveLia", StringComparison.OrdinalIgnoreCase);
}
