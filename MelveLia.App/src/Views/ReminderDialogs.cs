using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MelveLia.App.Views;

/// <summary>The dialogs about reminders.</summary>
internal static class ReminderDialogs
{
    /// <summary>
    /// Explains, once, the prompt Edge shows before a reminder opens in the installed MelveLia app.
    /// True when the reader chose to go on.
    /// </summary>
    public static async Task<bool> ShowPwaConsentNoticeAsync(XamlRoot root)
    {
        // Primary is also the default button, so Enter takes the consent path.
        ContentDialog d = new()
        {
            Title = "Reminders open in the MelveLia app",
            Content = "Edge will ask next whether MelveLia may open the installed MelveLia app. "
                + "Choose “Allow” and tick “Remember this choice”, so taps on reminders open there from now on. "
                + "If you choose “Don’t allow”, taps go nowhere until MelveLia is installed from Edge again.",
            PrimaryButtonText = "Continue",
            CloseButtonText = "Not now",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Only the primary button counts as going on; "Not now", Escape or any other close returns
        // false.
        return await AppThemePalette.Themed(d, root).ShowAsync() == ContentDialogResult.Primary;
    }
}
