using MelveLia.App.Services;

namespace MelveLia.App.Views.Panes;

// Plain settings records.

/// <summary>
/// What one nav row on the Settings page is: which pane, which zone it sits
/// in, and the label, subtitle and icon it shows.
/// </summary>
public sealed record SettingsPage(string Id, SettingsZone Zone, string Label, string Subtitle, string Icon);

/// <summary>
/// One settings row as the search box sees it: where it is, its stable id, the
/// words on it, and anything else it should match.
/// </summary>
public sealed record SettingsSearchRow(string PageId, string Key, string Name, string Keywords);

/// <summary>
/// What the Settings page shows about sync, sign-in, startup, and the rest.
/// </summary>
public sealed record SettingsSnapshot
{
    public bool Connected { get; init; }
    public bool SignedOut { get; init; }
    /// <summary>
    /// Left unset, AccountName and LastSynced are null, not empty like the strings further down, so
    /// anything reading them should allow for null.
    /// </summary>
    public string AccountName { get; init; }
    public string LastSynced { get; init; }
    public bool SyncNotIncluded { get; init; }
    public bool SyncNeedsAnswer { get; init; }
    public int IdleMinutes { get; init; }
    public bool HelloSupported { get; init; }
    public bool HelloOn { get; init; }
    public bool Light { get; init; }
    public StartupState Startup { get; init; }
    public bool SeparateTrayIcons { get; init; }
    public bool BreachCheckOn { get; init; }
    public int Breached { get; init; }
    /// <summary>
    /// Unlike every other flag here, these two start true, so a snapshot built without setting them
    /// reports passwords as on and available.
    /// </summary>
    public bool PasswordsOn { get; init; } = true;
    public bool PasswordsAvailable { get; init; } = true;
    public bool VaultExists { get; init; }
    public bool AutoTypeOn { get; init; }
    /// <summary>
    /// Defaults to empty, as do Build, Version and OriginLabel.
    /// </summary>
    public string AutoTypeChord { get; init; } = "";
    public int PairedExtensions { get; init; }
    public bool OnlyCopy { get; init; }
    public bool UpdateReady { get; init; }
    public string Build { get; init; } = "";
    public string Version { get; init; } = "";
    public string OriginLabel { get; init; } = "";
}
