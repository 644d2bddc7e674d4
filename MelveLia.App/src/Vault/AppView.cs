namespace MelveLia.App.Vault;

/// <summary>The screen the main window shows (MainWindow routes on <see cref="VaultController.View"/>).</summary>
public enum AppView
{
    /// <summary>
    /// PasswordsOff comes first, so it is this enum's default (0) value.
    /// </summary>
    PasswordsOff,
    Create,
    Unlock,
    List,
    Edit,
    Settings,
    Organize,
    Import,
}
