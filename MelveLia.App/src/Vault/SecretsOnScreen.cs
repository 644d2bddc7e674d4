namespace MelveLia.App.Vault;

/// <summary>
/// One signal that means "any secret we had on screen has to come down".
/// Windows that clear a field on their own subscribe here instead of
/// competing for the same focus event.
/// </summary>
internal static class SecretsOnScreen
{
    /// <summary>
    /// Static event: subscribers stay referenced until they unsubscribe.
    /// </summary>
    public static event EventHandler? HideRequested;

    /// <summary>
    /// There is no instance, so the sender is null. With no subscribers this does nothing.
    /// </summary>
    public static void HideAll() => HideRequested?.Invoke(null, EventArgs.Empty);
}
