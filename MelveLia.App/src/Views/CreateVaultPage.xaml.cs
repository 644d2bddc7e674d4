/*
 * Runs the first-run flow: the user types a vault passphrase twice, hands it to the shared vault
 * controller, then sees the Emergency Kit step until they confirm the kit is saved and create the
 * vault. The controller holds the state. While the page is shown it listens to the controller's
 * StateChanged event and re-runs Bind, which switches between the two steps and enables the
 * buttons. PassphrasePair is wired to the two password boxes and the caption. It rescores the
 * first passphrase on each change and outlines the fields in error, while the caller supplies the
 * caption wording and the rule for what is enough.
 */
using System;
using System.Collections.Generic;
using MelveLia.App.Vault;
using MelveLia.Crypto;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace MelveLia.App.Views;

/// <summary>
/// The first run: a vault passphrase typed twice, then the Emergency Kit with the new Secret Key,
/// saved before the vault is created.
/// </summary>
public sealed partial class CreateVaultPage : Page, IActivationFocus
{
    private readonly PassphrasePair _pair;

    private VaultController Vault => App.Current.Vault;

    public CreateVaultPage()
    {
        InitializeComponent();
        // The caption text and the enough-test come from PassphraseScoring, so PassphrasePair
        // holds no length rule of its own.
        _pair = new PassphrasePair(PassphraseBox, RepeatBox, PassphraseCaption,
            PassphraseScoring.Caption, PassphraseScoring.LongEnough);
    }

    /// <summary>What a saved Emergency Kit file holds.</summary>
    public static string KitFileText(string kit) =>
        "MelveLia Emergency Kit\r\n\r\n" +
        "Secret Key: " + kit + "\r\n\r\n" +
        "With your vault passphrase, this Secret Key opens your vault on a new device. " +
        "Keep it somewhere safe, away from this PC. MelveLia cannot recover it for you.\r\n";

    /// <summary>Asks where to save the Emergency Kit and writes it there; false when the user cancels.</summary>
    internal static async Task<bool> SaveKitFileAsync(string kit)
    {
        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = "MelveLia-Emergency-Kit",
        };
        picker.FileTypeChoices.Add("Text file", new List<string> { ".txt" });
        // A desktop WinUI picker needs an owner window handle; when the handle is zero, that setup
        // is skipped.
        var window = App.Current.MainWindowHandle();
        if (window != IntPtr.Zero)
            WinRT.Interop.InitializeWithWindow.Initialize(picker, window);
        // A null result means the picker was closed without a choice, which is reported as false
        // rather than as an error.
        if (await picker.PickSaveFileAsync() is not { } file) return false;
        await FileIO.WriteTextAsync(file, KitFileText(kit));
        return true;
    }

    public void FocusPrimaryInput()
    {
        // Focus follows the current step: the saved-kit checkbox on the kit step, otherwise the
        // first passphrase box.
        if (Vault.KitConfirming) KitSavedBox.Focus(FocusState.Programmatic);
        else PassphraseBox.Focus(FocusState.Programmatic);
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        AppThemePalette.ApplyTo(this);
        // The handler is added here and removed on leaving, so a page that has been navigated away
        // from stops rebinding.
        Vault.StateChanged += OnStateChanged;
        // This first Bind is needed because the controller may already be on the kit step when the
        // page opens.
        Bind();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        Vault.StateChanged -= OnStateChanged;
        base.OnNavigatedFrom(e);
    }

    private void OnStateChanged(object? sender, EventArgs e) => Bind();

    private void Bind()
    {
        var kit = Vault.KitConfirming;
        PassphraseStep.Visibility = kit ? Visibility.Collapsed : Visibility.Visible;
        KitStep.Visibility = kit ? Visibility.Visible : Visibility.Collapsed;
        KitText.Text = Vault.EmergencyKitText ?? "";
        KitSavedBox.IsChecked = Vault.KitSaved;
        ContinueButton.IsEnabled = !Vault.Busy;
        // Create is enabled only after the kit is confirmed saved and while no controller
        // operation is running.
        CreateButton.IsEnabled = Vault.KitSaved && !Vault.Busy;
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        // Both fields are marked as tried, so their errors can show even if a field was never
        // visited.
        _pair.TriedToGoOn();
        // The controller decides whether to move to the kit step, and the page follows through
        // StateChanged.
        Vault.ContinueToKit(PassphraseBox.Password, RepeatBox.Password);
    }

    // The generator, not standalone: the password it is left on fills both boxes.
    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new GeneratorDialog();
        // Any result other than the primary button leaves both boxes as they were.
        if (await AppThemePalette.Themed(dialog, XamlRoot).ShowAsync() != ContentDialogResult.Primary) return;
        PassphraseBox.Password = dialog.Password;
        RepeatBox.Password = dialog.Password;
    }

    private async void SaveKit_Click(object sender, RoutedEventArgs e)
    {
        // There is nothing to save until the controller has produced the kit text.
        if (Vault.EmergencyKitText is not { } kit) return;
        try
        {
            // A successful save hides an earlier error. A cancel leaves that error showing.
            if (await SaveKitFileAsync(kit)) SaveErrorText.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            SaveErrorText.Text = $"Could not save the kit: {ex.Message}";
            SaveErrorText.Visibility = Visibility.Visible;
        }
    }

    private void CopyKit_Click(object sender, RoutedEventArgs e) => Vault.CopyEmergencyKit();

    private void KitSaved_Click(object sender, RoutedEventArgs e) => Vault.SetKitSaved(KitSavedBox.IsChecked == true);

    private void Back_Click(object sender, RoutedEventArgs e) => Vault.BackFromKit();

    private async void Create_Click(object sender, RoutedEventArgs e) => await Vault.CreateVaultAsync(PassphraseBox.Password);
}

/// <summary>
/// The two passphrase fields and the caption under them. What counts as enough
/// is the caller's.
/// </summary>
internal sealed class PassphrasePair
{
    private readonly PasswordBox _first;
    private readonly PasswordBox _again;
    private readonly TextBlock _caption;
    private readonly Func<PassphraseStrength, bool, string> _say;
    private readonly Func<PassphraseStrength, bool> _met;
    private readonly FieldRequirement _firstRule = new();
    private readonly FieldRequirement _againRule = new();

    public PassphrasePair(
        PasswordBox first,
        PasswordBox again,
        TextBlock caption,
        Func<PassphraseStrength, bool, string> say,
        Func<PassphraseStrength, bool> met)
    {
        _first = first;
        _again = again;
        _caption = caption;
        _say = say;
        _met = met;

        // The caption and the outlines follow every change.
        first.PasswordChanged += (_, _) => Refresh();
        again.PasswordChanged += (_, _) => Refresh();
        // Leaving the first box records whether it held text, and _firstRule uses this to decide
        // when errors may show.
        first.LostFocus += (_, _) => { _firstRule.Left(first.Password.Length > 0); Refresh(); };

        Refresh();
    }

    public void TriedToGoOn()
    {
        _firstRule.TriedToGoOn();
        _againRule.TriedToGoOn();
        Refresh();
    }

    private void Refresh()
    {
        var strength = PasswordGenerator.ScorePassphrase(_first.Password);

        var firstError = _firstRule.ShowsError(_met(strength));
        _caption.Text = _say(strength, _firstRule.Acted);
        // If the brush lookup returns null, the caption keeps its previous color.
        if (AppThemePalette.Brush(firstError ? "DangerBrush" : "TextSecondaryBrush") is { } brush)
        {
            _caption.Foreground = brush;
        }
        Outline(_first, firstError);
        // The repeat box is compared by exact ordinal match, so "Apple" and "apple" count as
        // different.
        Outline(_again, _againRule.ShowsError(string.Equals(_first.Password, _again.Password, StringComparison.Ordinal)));
    }

    public static void Outline(Control field, bool error)
    {
        if (error && AppThemePalette.Brush("DangerBrush") is { } danger)
        {
            field.BorderBrush = danger;
        }
        else
        {
            // Clearing the value restores the border from the control's style instead of setting a
            // fixed brush.
            field.ClearValue(Control.BorderBrushProperty);
        }
    }
}
