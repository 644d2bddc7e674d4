using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using MelveLia.App.Vault;

namespace MelveLia.App.Views;

/// <summary>
/// Shown while passwords are switched off. It offers to turn them on, to leave
/// them off for now, to open the passwords settings or to open the site.
/// </summary>
public sealed partial class PasswordsOffPage : Page
{
    private VaultController Vault => App.Current.Vault;

    public PasswordsOffPage()
    {
        InitializeComponent();
    }

    private void TurnOn_Click(object sender, RoutedEventArgs e)
    {
        var error = App.Current.SetPasswordsOn(true);

        // A null result means passwords were turned on; the error line is then cleared and hidden,
        // otherwise it shows the message.
        ErrorText.Text = error ?? "";
        ErrorText.Visibility = error is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void NotNow_Click(object sender, RoutedEventArgs e)
    {
        App.Current.HidePasswordsWindow();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        Vault.OpenSettings("passwords");
    }

    private void OpenSite_Click(object sender, RoutedEventArgs e)
    {
        BrowserLauncher.TryLaunchSite(null);
        // Reminders can be null, and then no refresh happens after the launch.
        App.Current.Reminders?.RefreshNow();
    }
}
