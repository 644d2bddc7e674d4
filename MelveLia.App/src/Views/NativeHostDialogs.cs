using MelveLia.Crypto;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MelveLia.App.Views;

/// <summary>
/// The questions MelveLia asks before it acts on a request from a browser or another program:
/// sending a password, saving or updating a login, adding an address to a login, and pairing.
/// They are asked here rather than in the extension because the request arrives over a pipe, and
/// a program already on that pipe would only have to answer "yes" itself.
///
/// Each one times out rather than waiting forever, because the client has long since stopped
/// waiting and this would otherwise be a dialog nobody is going to press.
/// </summary>
internal static class NativeHostDialogs
{
    /// <summary>
    /// Send the password for a login to the site it was asked for.
    /// </summary>
    public static Task<bool> ConfirmFillAsync(
        XamlRoot? root, NativeHostFillPrompt prompt, TimeSpan timeout)
    {
        // A null prompt throws here, before any dialog is built or shown.
        ArgumentNullException.ThrowIfNull(prompt);
        return AskAsync(root, "Send this password?", FillBody(prompt), "Send the password", "Don't send", timeout);
    }

    /// <summary>
    /// Save this login: the credentials a browser has just watched someone submit.
    /// </summary>
    public static Task<bool> ConfirmSaveAsync(
        XamlRoot? root, NativeHostSavePrompt prompt, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        return AskAsync(root, "Save this login?", SaveBody(prompt), "Save it", "Don't save", timeout);
    }

    /// <summary>
    /// Update the password a login is already saved with. The browser only asks after watching a
    /// change-password form be submitted, but nothing in the pipe is proof of that.
    /// </summary>
    public static Task<bool> ConfirmUpdateAsync(
        XamlRoot? root, NativeHostUpdatePrompt prompt, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(prompt);

        // {0} is used twice, so the site appears both in the list and in the advice.
        const string body = "The browser asked MelveLia to change a saved password.\n\n"
            + "Site: {0}\nUsername: {1}\n\n"
            + "If you just changed your password on {0}, update it, and MelveLia fills the "
            + "new one from now on. The old one goes to the recycle bin, so you can get it "
            + "back.\n\n"
            + "If you did not change it just now, don't update: a web page can ask for this "
            + "without you.";

        return AskAsync(
            root,
            "Update the saved password?",
            string.Format(body, prompt.Origin, prompt.Username),
            "Update it",
            "Don't update",
            timeout);
    }

    /// <summary>
    /// Also use this address for a saved login. Every login fills the address it was saved for and
    /// nothing more, so before MelveLia adds one it says which address it is attaching to which login.
    /// </summary>
    public static Task<bool> ConfirmAddWebsiteAsync(
        XamlRoot? root, NativeHostAddWebsitePrompt prompt, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(prompt);

        const string body = "The browser asked MelveLia to add this address to a login."
            + "\n\nLogin: {0}{1}\nSaved for: {2}\nAdd: {3}"
            + "\n\nFrom now on it fills there without asking."
            + "\n\nIf you did not just ask for this in the browser, don't add it: a web page can"
            + " ask for this without you.";

        return AskAsync(
            root,
            prompt.Question(),
            string.Format(
                body,
                prompt.Title,
                string.IsNullOrEmpty(prompt.Username) ? "" : $" ({prompt.Username})",
                prompt.SavedFor,
                prompt.Origin),
            "Also use",
            "Cancel",
            timeout);
    }

    /// <summary>
    /// Show a pairing code and either confirm it, refuse it, or run out of time.
    /// </summary>
    public static async Task<NativeHostPairingAnswer> ConfirmPairAsync(
        XamlRoot? root, NativeHostPairingPrompt prompt, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(prompt);

        var result = await AskWithClockAsync(
            root,
            $"Pair the MelveLia extension in {prompt.Browser}?",
            PairBody(prompt),
            "Pair",
            "Don't pair",
            timeout).ConfigureAwait(true);
        // Anything that is neither Yes nor TimedOut, which leaves only No, counts as declined.
        return result switch
        {
            Answer.Yes => NativeHostPairingAnswer.Approved,
            Answer.TimedOut => NativeHostPairingAnswer.TimedOut,
            _ => NativeHostPairingAnswer.Declined,
        };
    }

    private static async Task<bool> AskAsync(
        XamlRoot? root, string title, string body, string primary, string close, TimeSpan timeout)
    {
        var result = await AskWithClockAsync(root, title, body, primary, close, timeout)
            .ConfigureAwait(true);
        return result == Answer.Yes;
    }

    private static async Task<Answer> AskWithClockAsync(
        XamlRoot? root,
        string title,
        string body,
        string primary,
        string close,
        TimeSpan timeout)
    {
        // Taken before the first await, because the continuation can resume on another thread. It
        // is null on a thread with no dispatcher queue.
        var uiQueue = DispatcherQueue.GetForCurrentThread();

        // Close is the default button, so pressing Enter without choosing declines.
        var dialog = AppThemePalette.Themed(new ContentDialog
        {
            Title = title,
            Content = body,
            PrimaryButtonText = primary,
            CloseButtonText = close,
            DefaultButton = ContentDialogButton.Close,
        }, root);

        try
        {
            // The clock starts only after the dialog has been asked to show, so the timeout counts
            // from then.
            var shown = dialog.ShowAsync().AsTask();
            var clock = Task.Delay(timeout);

            // Whichever task finishes first decides the answer; a dialog answered after the clock
            // has run out changes nothing.
            if (await Task.WhenAny(shown, clock).ConfigureAwait(true) != shown)
            {
                // A dialog nobody answered must not stay up once its request has given up. The
                // hide is queued to the dialog's thread when this continuation is not on it.
                if (uiQueue is null || uiQueue.HasThreadAccess)
                {
                    dialog.Hide();
                }
                else
                {
                    uiQueue.TryEnqueue(dialog.Hide);
                }

                // Kept apart from No so pairing can report that it ran out of time rather than
                // that it was refused.
                return Answer.TimedOut;
            }

            // The close button, Escape or a hide all give something other than Primary, and so
            // count as no.
            return await shown.ConfigureAwait(true) == ContentDialogResult.Primary
                ? Answer.Yes
                : Answer.No;
        }
        catch (Exception)
        {
            // The window can be torn down under the dialog, and a second ContentDialog on the
            // same window throws rather than stacking. Either means there is nobody to ask, and
            // saying no is the answer that costs nothing.
            return Answer.No;
        }
    }

    /// <summary>
    /// What a pairing asks the user to check: the code here against the one in the extension's
    /// popup.
    /// </summary>
    private static string PairBody(NativeHostPairingPrompt prompt)
    {
        return
            $"Pairing code: {prompt.Code}\n\n"
            + "Check that the MelveLia extension's popup shows the same code. Pair only if it "
            + "does and you just clicked Pair with MelveLia.\n\n"
            + "Pairing lets MelveLia tell this extension apart from other programs on this "
            + "PC that talk to it. You can remove it in Settings, under Browser.";
    }

    private static string FillBody(NativeHostFillPrompt prompt)
    {
        // A username of only spaces is left out, so the sentence does not show empty brackets.
        var who = string.IsNullOrWhiteSpace(prompt.Username) ? "" : $" ({prompt.Username})";
        var saved = string.IsNullOrEmpty(prompt.SavedFor)
            ? ""
            : $" It is saved for {prompt.SavedFor}, another name of that site.";

        return
            $"A program on this PC asked MelveLia for the password to "
            + $"{QuotedName.InSentence(prompt.Title) ?? "a login"}{who} for {prompt.Origin}."
            + saved
            + "\n\n"
            + WhoAsked(prompt.FromUnpairedBrowser)
            + $"\n\nIf you were not filling a login on {prompt.Origin} just now, don't send it."
            + PairHint(prompt.FromUnpairedBrowser);
    }

    private static string WhoAsked(bool fromUnpairedBrowser)
    {
        return fromUnpairedBrowser
            ? "It came through the helper MelveLia's browser extension uses, but not from a "
              + "paired browser. Any program running as you can start that helper, so this may "
              + "be a browser you have not paired yet, or a program pretending to be one."
            : "The request did not come through MelveLia's browser extension. Anything running "
              + "as you can ask MelveLia directly, so this may be a program you started, or one "
              + "you did not.";
    }

    private static string PairHint(bool fromUnpairedBrowser)
    {
        return fromUnpairedBrowser
            ? "\n\nTo stop being asked, open the MelveLia extension from the browser's toolbar "
              + "while MelveLia is unlocked, and pair it."
            : "";
    }

    private static string SaveBody(NativeHostSavePrompt prompt)
    {
        // The whole address is shown when it differs from the site, because the site alone does
        // not say which page the form being saved is on.
        var saved = $"Site: {prompt.Origin}\nUsername: {prompt.Username}\nTitle: {prompt.Title}";
        // Compared ordinally, so an address that differs from the site only in case is still
        // shown.
        if (!string.Equals(prompt.Url, prompt.Origin, StringComparison.Ordinal))
        {
            saved += $"\nAddress: {prompt.Url}";
        }

        return
            $"A program on this PC asked MelveLia to save a login.\n\n{saved}"
            + $"\n\n{WhoAsked(prompt.FromUnpairedBrowser)}"
            + "\n\nSaving it gives the program none of your passwords. It does add a row to your"
            + " vault, exactly as shown above, and send it to your other devices. MelveLia will"
            + $" then offer it to you the next time you sign in to {prompt.Origin}."
            + $"\n\nIf you were not signing up or changing a password on {prompt.Origin} just"
            + " now, don't save it."
            + PairHint(prompt.FromUnpairedBrowser);
    }

    /// <summary>
    /// No comes first, so the default value of this enum is a refusal.
    /// </summary>
    private enum Answer
    {
        No,
        Yes,
        TimedOut,
    }
}
