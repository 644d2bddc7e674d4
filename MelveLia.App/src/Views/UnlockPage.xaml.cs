/*
 * Drives the unlock screen from the vault controller: Bind shows the Secret Key step and enables
 * Unlock from the controller's state, and reruns on every StateChanged while the page is shown.
 * Unlocking sends the passphrase, and the Secret Key only during that step.
 */
using System;
using MelveLia.App.Vault;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Windows.System;

namespace MelveLia.App.Views;

/// <summary>
/// The locked vault: its passphrase, and the Secret Key where this PC holds none. A forgotten
/// passphrase is replaced through the recovery code.
/// </summary>
public sealed partial class UnlockPage : Page, IActivationFocus
{
    private VaultController Vault => App.Current.Vault;

    public UnlockPage()
    {
        InitializeComponent();
    }

    public void FocusPrimaryInput()
    {
        // Once the passphrase is typed and the Secret Key is asked for, focus goes to the Secret
        // Key box.
        if (Vault.EnteringSecretKey && PassphraseBox.Password.Length > 0) SecretKeyBox.Focus(FocusState.Programmatic);
        else PassphraseBox.Focus(FocusState.Programmatic);
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        AppThemePalette.ApplyTo(this);
        Vault.StateChanged += OnStateChanged;
        Bind();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Unsubscribing here stops Bind from running for a page no longer shown.
        Vault.StateChanged -= OnStateChanged;
        base.OnNavigatedFrom(e);
    }

    private void OnStateChanged(object? sender, EventArgs e) => Bind();

    private void Bind()
    {
        var secretKey = Vault.EnteringSecretKey;
        SecretKeyStep.Visibility = secretKey ? Visibility.Visible : Visibility.Collapsed;
        BackButton.Visibility = secretKey ? Visibility.Visible : Visibility.Collapsed;
        UnlockButton.IsEnabled = !Vault.Busy;
    }

    private void Field_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        // Marked handled so Enter is not processed further by the box.
        e.Handled = true;
        _ = UnlockAsync();
    }

    private void Unlock_Click(object sender, RoutedEventArgs e) => _ = UnlockAsync();

    private async System.Threading.Tasks.Task UnlockAsync()
    {
        // Read before the await, because a failed unlock may switch the controller into the Secret
        // Key step.
        var entering = Vault.EnteringSecretKey;
        if (await Vault.UnlockAsync(PassphraseBox.Password, entering ? SecretKeyBox.Text : null))
        {
            // The boxes are cleared only on success; a failure leaves them for another try.
            PassphraseBox.Password = "";
            SecretKeyBox.Text = "";
        }
        else if (!entering && Vault.EnteringSecretKey)
        {
            // Focus jumps only when this attempt moved the controller into the Secret Key step.
            SecretKeyBox.Focus(FocusState.Programmatic);
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Cleared so going back does not keep a typed key.
        SecretKeyBox.Text = "";
        Vault.BackFromSecretKey();
    }

    private async void Forgot_Click(object sender, RoutedEventArgs e)
    {
        // The passphrase box is emptied before the recovery dialog, which is handed the
        // controller's recovery steps as callbacks.
        PassphraseBox.Password = "";
        await RecoveryDialogs.ForgotPassphraseAsync(XamlRoot, Vault.UnlockWithRecoveryCodeAsync,
            () => Vault.RecoveryNewKit, Vault.CopyRecoveryKit, Vault.FinishRecoveryAsync, Vault.CancelRecovery);
    }
}
