using MelveLia.App.Sync;

namespace MelveLia.App;

/// <summary>What the main window's sync strip shows: a narrated step with its bar, or only a hairline while busy.</summary>
public static class SyncStrip
{
    /// <summary>A narrated step shows in the window while the vault is open and the import page,
    /// which carries its own strip, is not up.</summary>
    public static bool ShowsNarration(ImportProgress? progress, bool importing, bool unlocked) =>
        progress is not null && unlocked && !importing;

    /// <summary>The hairline stands in for a busy vault when no strip narrates the work.</summary>
    public static bool ShowsHairline(bool busy, ImportProgress? progress, bool importing, bool unlocked) =>
        busy && !ShowsNarration(progress, importing, unlocked) && !(importing && progress is not null);
}
