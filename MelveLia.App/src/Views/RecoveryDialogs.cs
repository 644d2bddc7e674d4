/*
 * Builds three ContentDialogs in code for a recovery code: showing a new one and asking for it to
 * be typed back, removing it, and unlocking with it to choose a new passphrase. Each dialog moves
 * between steps by replacing the first child of its body panel. Each dialog also handles its own
 * primary button, cancelling the close while a step is still pending or a callback reports a
 * problem. The real work is done by caller-supplied delegates that return null on success or a
 * message to show. The dialog awaits them under a deferral, so it cannot close mid-call. FileText,
 * Resource and Shielded are shared helpers for the saved sheet, theme lookups and the panel that
 * wraps a shown secret.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using MelveLia.App.Vault;
using MelveLia.App.Views.Controls;
using MelveLia.Crypto;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace MelveLia.App.Views;

/// <summary>
/// The dialogs around the recovery code: setting one up or replacing it, removing it,
/// and using it when the passphrase is forgotten. Each keeps a message in the dialog
/// when the step it runs fails.
/// </summary>
internal static class RecoveryDialogs
{
    /// <summary>
    /// Shows a new recovery code, then asks for it to be typed back before it is
    /// handed to <paramref name="confirm"/>. Returns true once confirm reports no failure.
    /// </summary>
    public static async Task<bool> SetUpAsync(XamlRoot root, string code, bool replacing,
        Action copy, Func<string, Task<string>> confirm)
    {
        // Both are used later without further checks: code goes into the on-screen text and the
        // saved file, and confirm is awaited on the second primary press.
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(confirm);

        // Hidden until a save or confirm step fails. It sits at index 1 of body, so swapping index
        // 0 between steps never moves it. Falls back to Firebrick when the theme has no
        // DangerBrush.
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap,
            Foreground = Resource<Brush>("DangerBrush") ?? new SolidColorBrush(Colors.Firebrick), Visibility = Visibility.Collapsed };

        var intro = new StackPanel { Spacing = 10 };
        intro.Children.Add(new TextBlock {
            Text = replacing
                ? "This is your new recovery code. Once you finish, the old one stops working."
                : "If you forget your passphrase, or lose this PC's Secret Key as well, this code opens "
                    + "your vault. You then choose a new passphrase.",
            TextWrapping = TextWrapping.Wrap });
        // The code is selectable so it can be copied by hand, and IsTabStop false keeps keyboard
        // focus off it. Shielded gives the surrounding panel the automation name passed here.
        intro.Children.Add(Shielded("Recovery code, on screen", new TextBlock {
            Text = code,
            FontFamily = Resource<FontFamily>("MonoFontFamily") ?? new FontFamily("Consolas"),
            FontSize = 18,
            Foreground = Resource<Brush>("FirInkBrush"),
            IsTabStop = false,
            IsTextSelectionEnabled = true,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 6) }));
        intro.Children.Add(new TextBlock { Style = Resource<Style>("MetaTextStyle"),
            Text = "MelveLia keeps no copy of it, here or in your account, and cannot show it again. "
                + "Save it or write it down, and keep it offline. Anyone with this code and your vault file "
                + "or account can open your vault.",
            TextWrapping = TextWrapping.Wrap });
        // Save and Copy sit inside intro, so they leave the dialog once the type-back step
        // replaces it.
        var transfer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var save = new Button { Content = "Save as file…" };
        var copyButton = new Button { Content = "Copy" };
        transfer.Children.Add(save);
        transfer.Children.Add(copyButton);
        intro.Children.Add(transfer);

        // Only built here. It joins the dialog when the first primary press puts check in place of
        // intro.
        var typed = new TextBox { Header = "Type the whole recovery code",
            PlaceholderText = "DKRC-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX",
            FontFamily = Resource<FontFamily>("MonoFontFamily") ?? new FontFamily("Consolas"),
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false };
        var check = new StackPanel { Spacing = 10 };
        check.Children.Add(new TextBlock { Text = "To make sure you have it, type the code you just saved. "
            + "Dashes and case do not matter.", TextWrapping = TextWrapping.Wrap });
        check.Children.Add(typed);

        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(intro);
        body.Children.Add(error);

        // The ScrollViewer lets the longer intro step scroll when the dialog has little room.
        var dialog = AppThemePalette.Themed(new ContentDialog
        {
            Title = replacing ? "Replace recovery code" : "Set up a recovery code",
            Content = new ScrollViewer { Content = body },
            PrimaryButtonText = "I saved it",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        }, root);

        save.Click += async (_, _) =>
        {
            try
            {
                // The file is proposed as a .txt in the Documents library. The user may still pick
                // another place or name.
                var picker = new FileSavePicker
                {
                    SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                    SuggestedFileName = "MelveLia-Recovery-Code"
                };
                picker.FileTypeChoices.Add("Text file", new List<string> { ".txt" });
                // A desktop WinUI app has to tie the picker to its window handle. When no handle
                // is found, the picker is used without one.
                var window = App.Current.MainWindowHandle();
                if (window != IntPtr.Zero)
                    WinRT.Interop.InitializeWithWindow.Initialize(picker, window);

                var file = await picker.PickSaveFileAsync();
                // A null file means the picker was dismissed. The vault check runs after the
                // picker returns, so if the vault was locked meanwhile the code is not written.
                if (file is null || !App.Current.Vault.Unlocked)
                    return;
                await FileIO.WriteTextAsync(file, FileText(code));
            }
            catch (Exception ex)
            {
                // Any exception from the picker or the write shows its message in the dialog,
                // which stays open.
                error.Text = $"Could not save the file: {ex.Message}";
                error.Visibility = Visibility.Visible;
            }
        };
        // Copying is whatever the caller's action does; the code text is not passed to it.
        copyButton.Click += (_, _) => copy();

        // confirming records whether the type-back box has replaced the intro. done is set only
        // when confirm returns null, and it is what the method returns.
        var confirming = false;
        var done = false;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // "I saved it" first swaps the shown code for the box it has to be typed
            // into; only the second press hands the typed code on.
            error.Visibility = Visibility.Collapsed;
            if (!confirming)
            {
                // Cancel keeps the dialog open; without it the first press would close the dialog
                // with done still false.
                args.Cancel = true;
                confirming = true;
                body.Children[0] = check;
                dialog.PrimaryButtonText = replacing ? "Replace" : "Turn on";
                typed.Focus(FocusState.Programmatic);
                return;
            }

            // The deferral holds the close decision until confirm finishes, so setting args.Cancel
            // after the await still keeps the dialog open.
            var deferral = args.GetDeferral();
            try
            {
                // confirm gets the raw text, and nothing here strips dashes or changes case. Null
                // means success: Cancel stays false and the dialog closes.
                var failure = await confirm(typed.Text);
                if (failure is null) { done = true; return; }
                error.Text = failure;
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally { deferral.Complete(); }
        };

        // Returns after any close, so pressing Cancel or dismissing the dialog gives false.
        await dialog.ShowAsync();
        return done;
    }

    /// <summary>
    /// Take the recovery code off the account. The dialog stays open with the message
    /// <paramref name="remove"/> returns when it fails.
    /// </summary>
    public static async Task RemoveAsync(XamlRoot root, Func<Task<string>> remove)
    {
        // remove is awaited on the Remove press, and a null result lets the dialog close.
        ArgumentNullException.ThrowIfNull(remove);

        var error = new TextBlock { TextWrapping = TextWrapping.Wrap,
            Foreground = Resource<Brush>("DangerBrush") ?? new SolidColorBrush(Colors.Firebrick), Visibility = Visibility.Collapsed };
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(new TextBlock { Text = "The recovery code you saved will stop opening your vault, "
            + "on this PC and on your other devices. Your passphrase and Secret Key are not affected.",
            TextWrapping = TextWrapping.Wrap });
        body.Children.Add(error);

        // Close is the default button, so pressing Enter keeps the code.
        // DestructiveDialog.Destructive is given the primary button, the one that removes.
        var dialog = DestructiveDialog.Destructive(AppThemePalette.Themed(new ContentDialog
        {
            Title = "Remove the recovery code?",
            Content = body,
            PrimaryButtonText = "Remove",
            CloseButtonText = "Keep it",
            DefaultButton = ContentDialogButton.Close
        }, root), ContentDialogButton.Primary);

        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // Under the deferral the dialog waits for remove. Cancel is set only on failure, so
            // success lets it close.
            var deferral = args.GetDeferral();
            try
            {
                var failure = await remove();
                if (failure is null) return;
                error.Text = failure;
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally { deferral.Complete(); }
        };

        // No result is returned; the caller learns the outcome from what remove did.
        await dialog.ShowAsync();
    }

    /// <summary>
    /// First step: the recovery code is entered and checked by <paramref name="open"/>.
    /// If <paramref name="counts"/> has something to say, it is shown next. Then, when
    /// <paramref name="newKit"/> makes one, the new Emergency Kit is shown and must be
    /// saved before the new passphrase is chosen and handed to <paramref name="finish"/>.
    /// Returns true once finish reports no failure; otherwise <paramref name="cancel"/> runs.
    /// </summary>
    public static async Task<bool> ForgotPassphraseAsync(XamlRoot root,
        Func<string, Task<string>> open, Func<string> newKit, Action copyKit,
        Func<string, string, Task<string>> finish, Action cancel,
        Func<AdoptCounts?>? counts = null)
    {
        // copyKit is used only when Copy is pressed and counts is optional, so neither is checked
        // here.
        ArgumentNullException.ThrowIfNull(open);
        ArgumentNullException.ThrowIfNull(newKit);
        ArgumentNullException.ThrowIfNull(finish);
        ArgumentNullException.ThrowIfNull(cancel);

        var error = new TextBlock { TextWrapping = TextWrapping.Wrap,
            Foreground = Resource<Brush>("DangerBrush") ?? new SolidColorBrush(Colors.Firebrick), Visibility = Visibility.Collapsed };
        // Shown when either passphrase guard raises Detected, and never hidden again while this
        // dialog is open. It is separate from error, so both can show at once.
        var foreignWrite = new TextBlock { Text = "Another program on this PC changed this box, so it was "
            + "emptied. Type it again.", TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed,
            Foreground = Resource<Brush>("DangerBrush") ?? new SolidColorBrush(Colors.Firebrick) };

        // Same format as the box in SetUpAsync. Its text is cleared once open succeeds and again
        // when the dialog closes.
        var typed = new TextBox { Header = "Recovery code", PlaceholderText = "DKRC-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX",
            FontFamily = Resource<FontFamily>("MonoFontFamily") ?? new FontFamily("Consolas"),
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false };

        var codeStep = new StackPanel { Spacing = 10 };
        codeStep.Children.Add(new TextBlock { Text = "Enter the recovery code you saved. It opens your vault, and "
            + "you then choose a new passphrase.", TextWrapping = TextWrapping.Wrap });
        codeStep.Children.Add(typed);
        codeStep.Children.Add(new TextBlock { Style = Resource<Style>("MetaTextStyle"),
            Text = "Dashes and case do not matter. Your logins and your recovery code stay as they are.",
            TextWrapping = TextWrapping.Wrap });

        var kitText = new TextBlock {
            FontFamily = Resource<FontFamily>("MonoFontFamily") ?? new FontFamily("Consolas"),
            FontSize = 16,
            Foreground = Resource<Brush>("FirInkBrush"),
            IsTabStop = false,
            IsTextSelectionEnabled = true,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 6) };
        var save = new Button { Content = "Save as file…" };
        var copyButton = new Button { Content = "Copy" };
        // Leaving step 1 requires IsChecked to be exactly true, so an unchecked or indeterminate
        // box stops the Continue press.
        var kitSaved = new CheckBox { Content = "I have saved my new Emergency Kit" };
        var kitStep = new StackPanel { Spacing = 10 };
        kitStep.Children.Add(new TextBlock { Text = "This PC has no Secret Key it can open, so your vault gets a "
            + "new one. This is your new Emergency Kit.", TextWrapping = TextWrapping.Wrap });
        kitStep.Children.Add(Shielded("Emergency Kit, on screen", kitText));
        kitStep.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { save, copyButton } });
        kitStep.Children.Add(new TextBlock { Style = Resource<Style>("MetaTextStyle"),
            Text = "Once you finish, the old Emergency Kit no longer opens your vault, and your "
                + "other devices will ask for this Secret Key with the new passphrase. Nothing has "
                + "changed yet.", TextWrapping = TextWrapping.Wrap });
        kitStep.Children.Add(kitSaved);

        var first = new PasswordBox { Header = "New passphrase", PasswordRevealMode = PasswordRevealMode.Hidden };
        var again = new PasswordBox { Header = "Type the new one again", PasswordRevealMode = PasswordRevealMode.Hidden };
        var counter = new TextBlock { Style = Resource<Style>("MetaTextStyle"), TextWrapping = TextWrapping.Wrap };
        // Links the two boxes and the counter line with the scoring caption and length rule. It is
        // told the user tried to go on just before finish runs.
        var pair = new PassphrasePair(first, again, counter, PassphraseScoring.Caption, PassphraseScoring.LongEnough);
        // One guard per password box. When the dialog closes, each guard is asked to set its box's
        // password to empty.
        var guards = new[] { new PasswordWriteGuard(first), new PasswordWriteGuard(again) };
        foreach (var guard in guards) guard.Detected += (_, _) => foreignWrite.Visibility = Visibility.Visible;
        var passphraseStep = new StackPanel { Spacing = 8 };
        passphraseStep.Children.Add(new TextBlock { Text = "That is your vault's recovery code. Choose a new vault "
            + "passphrase.", TextWrapping = TextWrapping.Wrap });
        passphraseStep.Children.Add(first);
        passphraseStep.Children.Add(counter);
        passphraseStep.Children.Add(again);

        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(codeStep);
        body.Children.Add(error);
        body.Children.Add(foreignWrite);

        var dialog = AppThemePalette.Themed(new ContentDialog
        {
            Title = "Use a recovery code", Content = new ScrollViewer { Content = body },
            PrimaryButtonText = "Continue", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        }, root);

        // The kit text comes from newKit at click time. A null kit means there is nothing to save,
        // so the click does nothing.
        save.Click += async (_, _) =>
        {
            var kit = newKit();
            if (kit is null)
                return;
            try
            {
                await CreateVaultPage.SaveKitFileAsync(kit);
            }
            catch (Exception ex)
            {
                error.Text = $"Could not save the kit: {ex.Message}";
                error.Visibility = Visibility.Visible;
            }
        };
        copyButton.Click += (_, _) => copyKit();

        // Shown when the account has something to say about what the code opened.
        var countsTitle = new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        // Filled from the AdoptCounts returned by counts, only once a code has been accepted.
        var countsMessage = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var countsStep = new StackPanel { Spacing = 10 };
        countsStep.Children.Add(new TextBlock { Text = "That code opens the vault in your MelveLia account.",
            TextWrapping = TextWrapping.Wrap });
        countsStep.Children.Add(countsTitle);
        countsStep.Children.Add(countsMessage);

        var step = 0;           // 0 = code, 1 = kit being saved, 2 = the new passphrase, 3 = the account's counts
        // Set only when finish returns null. It is read by the finally block and returned.
        var done = false;

        // Step 2: the passphrase boxes replace whatever sits at index 0, and the next primary
        // press goes to finish.
        void ShowPassphraseStep()
        {
            step = 2;
            body.Children[0] = passphraseStep;
            dialog.PrimaryButtonText = "Set passphrase and unlock";
            first.Focus(FocusState.Programmatic);
        }

        // Restores Primary as the default button, since the counts step set it to Close. A
        // non-null kit from newKit moves to step 1; a null kit skips straight to step 2.
        void ShowKitStep()
        {
            dialog.DefaultButton = ContentDialogButton.Primary;
            var kit = newKit();
            if (kit is not null)
            {
                step = 1;
                kitText.Text = kit;
                body.Children[0] = kitStep;
                dialog.PrimaryButtonText = "Continue";
                return;
            }
            ShowPassphraseStep();
        }

        // Trace: at step 0, a good code with counts returning null calls ShowKitStep; with a kit
        // that gives step 1. Ticking the box and pressing Continue gives step 2. A finish
        // returning null sets done and lets the dialog close. Every earlier press sets Cancel so
        // the dialog stays open.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            error.Visibility = Visibility.Collapsed;
            // Steps 3 and 1 run no callback, so they are handled before a deferral is taken.
            if (step is 3)
            {
                args.Cancel = true;
                ShowKitStep();
                return;
            }
            if (step is 1)
            {
                args.Cancel = true;
                if (kitSaved.IsChecked != true)
                {
                    error.Text = "Save your new Emergency Kit first. Without it, a new device cannot open your vault.";
                    error.Visibility = Visibility.Visible;
                    return;
                }
                ShowPassphraseStep();
                return;
            }

            var deferral = args.GetDeferral();
            try
            {
                // Cancel is set before awaiting open, so a good code as well as a bad one keeps
                // the dialog open for the next step.
                if (step is 0)
                {
                    args.Cancel = true;
                    var problem = await open(typed.Text);
                    if (problem is not null)
                    {
                        error.Text = problem;
                        error.Visibility = Visibility.Visible;
                        return;
                    }
                    typed.Text = "";    // The code is not needed any further.
                    // counts runs only after open succeeds. A non-null AdoptCounts shows its title
                    // and message and relabels the primary button with its Proceed text. A null
                    // result, or no counts delegate, goes straight to the kit step.
                    if (counts?.Invoke() is AdoptCounts safe)
                    {
                        step = 3;
                        countsTitle.Text = safe.Title;
                        countsMessage.Text = safe.Message;
                        body.Children[0] = countsStep;
                        dialog.PrimaryButtonText = safe.Proceed;
                        // With Close as the default, pressing Enter on this step takes Cancel
                        // rather than Proceed; ShowKitStep sets Primary back.
                        dialog.DefaultButton = ContentDialogButton.Close;
                        return;
                    }
                    ShowKitStep();
                    return;
                }

                // Reached only at step 2, since steps 0, 1 and 3 all return earlier.
                pair.TriedToGoOn();
                // finish gets both boxes' passwords as typed; comparing them and judging strength
                // are left to it. A returned message keeps the dialog open at step 2.
                var failure = await finish(first.Password, again.Password);
                if (failure is null)
                {
                    done = true;
                    return;
                }
                error.Text = failure;
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally { deferral.Complete(); }
        };

        // The finally block runs however the dialog ends, even if ShowAsync throws.
        try
        {
            await dialog.ShowAsync();
        }
        finally
        {
            // Clears the password boxes through their guards, then the recovery code box. cancel
            // runs whenever finish did not succeed, including a close after the code was already
            // accepted.
            foreach (var guard in guards) guard.SetPassword("");
            typed.Text = "";
            if (!done)
                cancel();
        }
        return done;
    }

    /// <summary>
    /// Text of the saved sheet, with CRLF line endings. The date uses the invariant culture, so the
    /// month is an English abbreviation and the day has no leading zero, whatever the user's
    /// locale.
    /// </summary>
    private static string FileText(string code) =>
        "MelveLia Passwords: Recovery Code\r\n"
        + $"Created {DateTimeOffset.Now.ToString("MMM d, yyyy", CultureInfo.InvariantCulture)}\r\n\r\n"
        + $"{code}\r\n\r\n"
        + "This code opens your vault if you forget your passphrase, or lose your\r\n"
        + "Secret Key as well. You then choose a new passphrase. MelveLia keeps no\r\n"
        + "copy of it and cannot show it again. Keep this sheet offline: anyone\r\n"
        + "with this code and your vault file or account can open your vault.\r\n";

    /// <summary>
    /// Looks up an app-level resource by key. A missing key, or a value of another type, gives
    /// null, which some callers replace with a fallback through ??.
    /// </summary>
    private static T Resource<T>(string key) where T : class =>
        Application.Current.Resources.TryGetValue(key, out var value) ? value as T : null;

    /// <summary>
    /// Puts a shown secret inside a panel that carries the given automation name.
    /// </summary>
    private static AutomationShield Shielded(string name, TextBlock value)
    {
        // The secret's TextBlock becomes the shield's only child, and the name is set on the
        // shield rather than on the text.
        var shield = new AutomationShield();
        AutomationProperties.SetName(shield, name);
        shield.Children.Add(value);
        return shield;
    }
}
