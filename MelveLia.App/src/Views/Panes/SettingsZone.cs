namespace MelveLia.App.Views.Panes;

/// <summary>The groups the settings pages sit under in the settings menu.</summary>
public enum SettingsZone
{
    Account,
    ThisPc,
    Help,
    Developer,
    Danger,
}
