namespace MelveLia.App;

/// <summary>Where the update rows of the tray menu stand.</summary>
public enum TrayUpdateState
{
    Idle,
    Checking,
    Ready,
}

/// <summary>What the tray's menu offers, and what it says after an update action: a toast title, and the line below it.</summary>
public static class TrayMenuPlan
{
    /// <summary>
    /// The tray line is the caller's status as it stands.
    /// </summary>
    public static (string Toast, string? Tray) ApplyFailed(string status)
        => ("MelveLia could not start the update", status);

    /// <summary>
    /// A failed check and a clean one both carry the status. Only the toast title differs.
    /// </summary>
    public static (string Toast, string? Tray) CheckResult(bool failed, string status)
        => (failed ? "MelveLia could not check for updates" : "MelveLia is up to date", status);

    /// <summary>Whether an icon's menu offers the vault's rows: the Passwords icon always, the one icon while Passwords is on.</summary>
    public static bool VaultRows(TrayRole role, bool passwordsOn) =>
        role == TrayRole.Passwords || role == TrayRole.Combined && passwordsOn;
}
