namespace MelveLia.App;

/// <summary>Whether MelveLia starts with Windows, as Settings' menu tells it.</summary>
public enum StartupState { Off, On, BlockedByWindows }
