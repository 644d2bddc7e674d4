using MelveLia.App.Vault;
using MelveLia.Crypto;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using MediaBrush = Microsoft.UI.Xaml.Media.Brush;
using MediaFontFamily = Microsoft.UI.Xaml.Media.FontFamily;
using MediaSolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;

namespace MelveLia.App.Views;

/// <summary>
/// The dialogs that ask for the vault passphrase: to take on one changed on
/// another device, to change it, and to confirm an export without encryption.
/// A change to how a passphrase is asked for, or how a foreign write is
/// reported, is made once here.
/// </summary>
internal static class PassphraseDialogs
{
    /// <summary>
    /// Whether the reader entered the passphrase their vault was given on
    /// another device.
    /// </summary>
    /// <param name="root">
    /// The page's <see cref="XamlRoot" />, so the dialog finds its window
    /// however thoroughly the app has been themed.
    /// </param>
    /// <param name="tryIt">
    /// Called with the passphrase typed and, when the reader said it was
    /// replaced, the new Secret Key. Returns the reason it did not work, or
    /// nothing when the passphrase was taken.
    /// </param>
    /// <returns>
    /// <see langword="true" /> when the passphrase was taken; otherwise
    /// <see langword="false" />.
    /// </returns>
    public static async Task<bool> AskForChangedPassphraseAsync(
        XamlRoot root,
        Func<string, string, Task<string?>> tryIt)
    {
        // Only the callback is checked for null. The dialog cannot finish without it.
        ArgumentNullException.ThrowIfNull(tryIt);
        var box = new PasswordBox
        {
            Header = "New passphrase",
            PasswordRevealMode = PasswordRevealMode.Peek,
        };
        var error = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Foreground = Resource<MediaBrush>("DangerBrush")
                ?? new MediaSolidColorBrush(Colors.Firebrick),
        };
        var foreignWrite = new TextBlock
        {
            Text = "Another program on this PC changed this box, so it was emptied. Type it again.",
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Foreground = Resource<MediaBrush>("DangerBrush")
                ?? new MediaSolidColorBrush(Colors.Firebrick),
        };
        var guard = new MelveLia.App.Views.Controls.PasswordWriteGuard(box);
        // Nothing in this dialog collapses the message again. Once any foreign write is seen, it
        // stays visible until the dialog closes.
        guard.Detected += (_, _) => foreignWrite.Visibility = Visibility.Visible;
        var secretKey = new TextBox
        {
            Header = "New Secret Key",
            PlaceholderText = "XXXXX-XXXXX-XXXXX-XXXXX-XXXXXX",
            FontFamily = Resource<MediaFontFamily>("MonoFontFamily") ?? new MediaFontFamily("Consolas"),
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
        };
        var replaced = new Expander
        {
            Header = "The Secret Key was replaced too",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock
                    {
                        Style = Resource<Style>("MetaTextStyle"),
                        Text = "Only if your vault was recovered with a recovery code on a device that had lost its Secret Key. That device showed a new Emergency Kit; enter the Secret Key from it.",
                        TextWrapping = TextWrapping.Wrap,
                    },
                    secretKey,
                },
            },
        };
        // This is set inside the click handler and read after the dialog has closed.
        var taken = false;
        var panel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = "Your vault passphrase was changed on another device. Enter the new one to use it here.",
                    TextWrapping = TextWrapping.Wrap,
                },
                new TextBlock
                {
                    Style = Resource<Style>("MetaTextStyle"),
                    Text = "Your logins keep syncing either way. Until you do this, your old passphrase still opens this PC's copy. Nothing is sent to your account: only this PC's lock changes.",
                    TextWrapping = TextWrapping.Wrap,
                },
                box,
                replaced,
                error,
                foreignWrite,
            },
        };
        var dialog = new ContentDialog
        {
            Title = "Passphrase changed on another device",
            Content = new ScrollViewer { Content = panel },
            PrimaryButtonText = "Use new passphrase",
            CloseButtonText = "Not now",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Themed may hand back a different dialog, so the result replaces the variable. The click
        // handler is attached only after this, so it goes on the dialog that is shown.
        dialog = AppThemePalette.Themed(dialog, root);

        dialog.PrimaryButtonClick += async (s, args) =>
        {
            // Without the deferral the dialog would close when the handler reaches its first
            // await, before tryIt has answered. Holding it keeps the dialog open until the reason
            // is known.
            var deferral = args.GetDeferral();
            try
            {
                // A reason from an earlier attempt is hidden before the new one is tried, so it is
                // not left on screen while tryIt runs.
                error.Visibility = Visibility.Collapsed;
                // The Secret Key is sent only while the expander is open. Text typed and then
                // folded away is passed as an empty string, the same as never opening it.
                var reason = await tryIt(box.Password, replaced.IsExpanded ? secretKey.Text : "");
                if (reason == null)
                {
                    // This flag is the only result. It is read once ShowAsync returns, and it
                    // stays false when the dialog is closed with "Not now".
                    taken = true;
                    return;
                }
                error.Text = reason;
                error.Visibility = Visibility.Visible;
                // Cancelling keeps the dialog open with the reason shown, so the reader can try
                // again without starting over.
                args.Cancel = true;
            }
            finally
            {
                // This sits in finally so that the deferral is completed even when tryIt throws.
                // Otherwise the dialog would be left waiting on a deferral that is never
                // completed.
                deferral.Complete();
            }
        };

        // The button result is not used. The flag is set only after tryIt accepts, which is the
        // only outcome callers act on.
        await dialog.ShowAsync();
        return taken;
    }

    /// <summary>
    /// Whether the reader chose a passphrase to replace their vault's with.
    /// </summary>
    /// <param name="root">
    /// The page's <see cref="XamlRoot" />, so the dialog finds its window
    /// however thoroughly the app has been themed.
    /// </param>
    /// <param name="connected">
    /// Whether the account is to be changed as well. Without that the reader
    /// must hear, here and not in a Settings text they never revisit, that only
    /// this PC changes.
    /// </param>
    /// <param name="tryIt">
    /// Called with the current passphrase, the new one and the new one typed
    /// again. Returns the reason the change did not happen, or nothing when it did.
    /// </param>
    /// <returns>
    /// <see langword="true" /> when the passphrase was changed; otherwise
    /// <see langword="false" />.
    /// </returns>
    public static async Task<bool> AskForNewPassphraseAsync(
        XamlRoot root,
        bool connected,
        Func<string, string, string, Task<string?>> tryIt)
    {
        ArgumentNullException.ThrowIfNull(tryIt);
        var current = new PasswordBox
        {
            Header = "Current passphrase",
            PasswordRevealMode = PasswordRevealMode.Peek,
        };
        var first = new PasswordBox
        {
            Header = "New passphrase",
            PasswordRevealMode = PasswordRevealMode.Peek,
        };
        var again = new PasswordBox
        {
            Header = "Type the new one again",
            PasswordRevealMode = PasswordRevealMode.Peek,
        };
        var caption = new TextBlock { Style = Resource<Style>("MetaTextStyle"), TextWrapping = TextWrapping.Wrap };
        // The two new ones are measured together: the question is whether they
        // are the same as each other and whether the pair is long enough,
        // neither of which a field on its own can answer.
        var pair = new PassphrasePair(
            first,
            again,
            caption,
            PassphraseScoring.Caption,
            PassphraseScoring.LongEnough);
        var error = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Foreground = Resource<MediaBrush>("DangerBrush")
                ?? new MediaSolidColorBrush(Colors.Firebrick),
        };
        var foreignWrite = new TextBlock
        {
            Text = "Another program on this PC changed this box, so it was emptied. Type it again.",
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Foreground = Resource<MediaBrush>("DangerBrush")
                ?? new MediaSolidColorBrush(Colors.Firebrick),
        };
        // Each box gets its own guard, but all of them show the one shared message. The reader is
        // not told which box was emptied.
        foreach (var box in new[] { current, first, again })
            new MelveLia.App.Views.Controls.PasswordWriteGuard(box).Detected +=
                (_, _) => foreignWrite.Visibility = Visibility.Visible;
        var panel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = "Your logins and your Secret Key stay as they are. Only the passphrase that unlocks them changes.",
                    TextWrapping = TextWrapping.Wrap,
                },
                new TextBlock
                {
                    Style = Resource<Style>("MetaTextStyle"),
                    Text = connected
                        ? "Your MelveLia account changes first, then this PC. Your other devices keep syncing and ask for the new passphrase; until it is entered there, the old one still opens them."
                        : "This PC is not connected to a MelveLia account, so only this PC changes.",
                    TextWrapping = TextWrapping.Wrap,
                },
                current,
                first,
                caption,
                again,
                error,
                foreignWrite,
            },
        };
        var changed = false;
        var dialog = new ContentDialog
        {
            Title = "Change vault passphrase",
            Content = new ScrollViewer { Content = panel },
            PrimaryButtonText = "Change passphrase",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        dialog = AppThemePalette.Themed(dialog, root);

        dialog.PrimaryButtonClick += async (s, args) =>
        {
            // This is called on every press, before tryIt runs, including presses that tryIt then
            // turns down.
            pair.TriedToGoOn();
            var deferral = args.GetDeferral();
            try
            {
                error.Visibility = Visibility.Collapsed;
                // Both new entries are passed as typed. Whether they match or are long enough is
                // decided by tryIt, and the reason it returns is what gets shown.
                var reason = await tryIt(current.Password, first.Password, again.Password);
                if (reason == null)
                {
                    changed = true;
                    return;
                }
                error.Text = reason;
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };

        // The returned flag is true only after tryIt reported no reason.
        await dialog.ShowAsync();
        return changed;
    }

    /// <summary>
    /// Whether the reader has typed their passphrase to take their logins out
    /// of the vault without encryption.
    /// </summary>
    /// <param name="root">
    /// The page's <see cref="XamlRoot" />, so the dialog finds its window
    /// however thoroughly the app has been themed.
    /// </param>
    /// <param name="contents">
    /// What would be written, so the warning the reader is shown is drawn
    /// from it.
    /// </param>
    /// <param name="confirm">
    /// Called with what the reader typed. Returns the reason it is not right, or
    /// nothing when the passphrase matched and the file may be written.
    /// </param>
    /// <returns>
    /// <see langword="true" /> when the file may be written; otherwise
    /// <see langword="false" />.
    /// </returns>
    public static async Task<bool> ConfirmCsvExportAsync(
        XamlRoot root,
        string contents,
        Func<string, Task<string?>> confirm)
    {
        ArgumentNullException.ThrowIfNull(confirm);
        var box = new PasswordBox
        {
            Header = "Vault passphrase",
            // A peek button, so a reader who typed it correctly last time can
            // see that they have done so again.
            PasswordRevealMode = PasswordRevealMode.Peek,
        };
        var error = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Foreground = Resource<MediaBrush>("DangerBrush")
                ?? new MediaSolidColorBrush(Colors.Firebrick),
        };
        var foreignWrite = new TextBlock
        {
            Text = "Another program on this PC changed this box, so it was emptied. Type it again.",
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Foreground = Resource<MediaBrush>("DangerBrush")
                ?? new MediaSolidColorBrush(Colors.Firebrick),
        };
        new MelveLia.App.Views.Controls.PasswordWriteGuard(box).Detected +=
            (_, _) => foreignWrite.Visibility = Visibility.Visible;
        var panel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    // The warning text is built from the exact contents that would be written.
                    Text = MelveLia.Crypto.CsvExportWords.Warning(contents),
                    TextWrapping = TextWrapping.Wrap,
                },
                new TextBlock
                {
                    Text = "Type your vault passphrase to export.",
                    TextWrapping = TextWrapping.Wrap,
                },
                box,
                error,
                foreignWrite,
            },
        };

        var confirmed = false;
        var dialog = new ContentDialog
        {
            Title = "Export without encryption?",
            Content = new ScrollViewer { Content = panel },
            PrimaryButtonText = "Export CSV",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        // Both wrappers run before the handler is attached, for the same reason as in the other
        // dialogs.
        dialog = DestructiveDialog.Destructive(AppThemePalette.Themed(dialog, root), ContentDialogButton.Primary);

        dialog.PrimaryButtonClick += async (s, args) =>
        {
            var deferral = args.GetDeferral();
            try
            {
                error.Visibility = Visibility.Collapsed;
                var reason = await confirm(box.Password);
                if (reason == null)
                {
                    confirmed = true;
                    return;
                }
                error.Text = reason;
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };

        // The returned flag is true only after confirm reported no reason.
        await dialog.ShowAsync();
        return confirmed;
    }

    /// <summary>
    /// This returns null both when the key is missing and when the value is not a T. That lets each
    /// caller fall back, for example to Firebrick or Consolas, or to the default style when a Style
    /// is null.
    /// </summary>
    private static T? Resource<T>(string key) where T : class
        => Application.Current.Resources.TryGetValue(key, out var value)
            ? value as T
            : null;
}
