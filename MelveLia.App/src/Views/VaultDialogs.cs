using System;
using System.Globalization;
using System.Threading.Tasks;
using MelveLia.App.Vault;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MelveLia.App.Views;

// Confirmation dialogs for actions that should not happen on one stray click.
// They show every time by choice: these run rarely and the cost of a mistake is
// a password. Each returns true only when the person clearly asked to continue;
// closing the dialog any other way is the same as Cancel.

internal static class VaultDialogs
{
    /// <summary>
    /// Appended only when a sync can run now, so it never appears on a PC that keeps its vault to
    /// itself.
    /// </summary>
    private const string OtherPcsKeepACopy = "Your other PCs keep their own copy in the recycle bin until each one is emptied. If this password has leaked, change it at the site " +
                                             "as well.";

    // Removes a login from the encrypted store outright, with no bin.
    public static Task<bool> ConfirmPurgeAsync(XamlRoot root, VaultController vault, MelveLia.Crypto.LoginEntry entry)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(entry);
        // Deleting this login for good can destroy an older password of a login that is still kept.
        bool olderWouldGo = MelveLia.Crypto.OrganizeDuplicates.OlderPasswordsInBin(vault.Entries, new[] { entry }).Count > 0;

        // The older-password warning goes first so it is read before the general text.
        string msg = (olderWouldGo
                         ? "This is an older copy of a login you still have, with a different password. Deleting it destroys that older password for good.\n\n"
                         : "") +
                     $"“{entry.ListLabel()}” is removed from the encrypted store on this PC" +
                     (vault.CanSyncNow ? " and from the account copy." : ".") +
                     " This cannot be undone here." +
                     (vault.CanSyncNow ? $" {OtherPcsKeepACopy}" : "");

        // When QuotedName.Of gives null, the title falls back to "this" plus the item's noun.
        return AskAsync(root, $"Delete {MelveLia.Crypto.QuotedName.Of(entry) ?? "this " + ItemEdit.Noun(entry.Kind)} permanently?", msg, "Delete permanently", destructive: true);
    }


    // Deletes one saved version from a credential's history.
    public static Task<bool> ConfirmDeleteVersionAsync(XamlRoot root, long savedMs) =>
        AskAsync(root, "Delete this version?", HistoryWords.DeleteBody(savedMs, TimeZoneInfo.Local, CultureInfo.CurrentCulture), "Delete", destructive: true);

    /// <summary>
    /// Empties the whole recycle bin. The count is used only for the wording.
    /// </summary>
    public static Task<bool> ConfirmEmptyBinAsync(XamlRoot root, VaultController vault, int count)
    {
        ArgumentNullException.ThrowIfNull(vault);
        // Exactly 1 reads "1 login is". Any other count, 0 included, reads like "3 logins are".
        string which = count == 1 ? "1 login is" : $"{count} logins are";
        // Each warning is null when there is nothing to warn about. A present warning gets a blank
        // line after it so it stands apart from the main text.
        string? warn = OrganizePreview.EmptyBinWarning(MelveLia.Crypto.OrganizeDuplicates.OlderPasswordsInBin(vault.Entries, vault.BinEntries).Count);
        // Files are checked against all items, not only the login entries.
        string? filesWarn = OrganizePreview.EmptyBinFilesWarning(MelveLia.Crypto.OrganizeDuplicates.FilesOnlyInBin(vault.Items, vault.BinEntries));
        string msg = (warn is null ? "" : $"{warn}\n\n") +
                     (filesWarn is null ? "" : $"{filesWarn}\n\n") +
                     $"{which} removed from the encrypted store on this PC" +
                     (vault.CanSyncNow ? " and from the account copy." : ".") +
                     " This cannot be undone here." +
                     (vault.CanSyncNow ? $" {OtherPcsKeepACopy}" : "");
        return AskAsync(root, "Empty the recycle bin?", msg, "Empty bin", destructive: true);
    }

    // Asked before a sync pass moves logins on this PC to the recycle bin.
    public static Task<bool> ConfirmSyncDropsAsync(XamlRoot root, int count)
    {
        // Every pronoun and noun in the text below follows this one flag. With 1 it reads "it",
        // with any other count "them"/"they".
        bool one = count == 1;
        string msg = $"The MelveLia account no longer holds {(one ? "1 of the logins" : $"{count} of the logins")} on this PC. Going ahead " +
                     $"moves {(one ? "it" : "them")} to the recycle bin here, where {(one ? "it" : "they")} can be restored.\n\n" +
                     $"If you did not delete {(one ? "it" : "them")}, and no other device did, stop here. An account that says this much of " +
                     "your vault is gone is a reason to sign in to MelveLia and check it before you agree.";
        return AskAsync(root, one ? "Remove 1 login from this PC?" : $"Remove {count} logins from this PC?", msg, "Move to the recycle bin", destructive: true);
    }

    // Asked once for the whole pass, before anything moves. Three answers, and the destructive
    // one is written in red, so the default is the safe one.
    public static async Task<HeldDeleteChoice> ReviewHeldDeletesAsync(XamlRoot root, int count)
    {
        bool one = count == 1;
        ContentDialog d = new()
        {
            Title = one ? "1 login is missing from this PC" : $"{count} logins are missing from this PC",
            Content = $"The last sync knew {(one ? "this login" : "these logins")} on this PC, and {(one ? "it is" : "they are")} no longer in its " +
                      $"store. Nobody deleted {(one ? "it" : "them")} here: nothing went through the recycle bin. So the deletion was not " +
                      $"sent, and the MelveLia account and your other devices still have {(one ? "it" : "them")}. Everything else is still " +
                      "syncing.\n\n" +
                      $"Restore brings {(one ? "it" : "them")} back from the account. Delete removes {(one ? "it" : "them")} from the account, " +
                      $"and your other devices move {(one ? "it" : "them")} to their recycle bin.",
            PrimaryButtonText = "Restore here",
            SecondaryButtonText = "Delete from the account",
            CloseButtonText = "Not now",
            DefaultButton = ContentDialogButton.Primary,
        };

        // Here the secondary button, "Delete from the account", is the one marked destructive. The
        // default stays on Restore, so Enter never deletes anything.
        ContentDialogResult r = await DestructiveDialog.Destructive(AppThemePalette.Themed(d, root), ContentDialogButton.Secondary).ShowAsync();
        switch (r)
        {
            case ContentDialogResult.Primary:
                return HeldDeleteChoice.Restore;
            case ContentDialogResult.Secondary:
                // A second confirmation stands in front of the deletion. Backing out of it returns
                // None rather than Restore, so nothing changes on this pass.
                if (!await AskAsync(root, one ? "Delete 1 login from the MelveLia account?" : $"Delete {count} logins from the MelveLia account?",
                        $"If you did not delete {(one ? "it" : "them")}, stop here and restore instead. A PC that loses {(one ? "a login" : "logins")} without anybody " +
                        $"deleting {(one ? "it" : "them")} is the case this question exists for.", "Delete from the account", destructive: true))
                    { return HeldDeleteChoice.None; }
                return HeldDeleteChoice.Delete;
            // "Not now" and any other dismissal land here. The held deletions are left as they
            // are.
            default:
                return HeldDeleteChoice.None;
        }
    }

    // The counts carry their own title, message and button text.
    public static Task<bool> ConfirmAdoptAsync(XamlRoot root, MelveLia.Crypto.AdoptCounts counts) =>
        AskAsync(root, counts.Title, counts.Message, counts.Proceed, destructive: true);
    // Asked before Windows Hello is switched on. Hello sits beside the passphrase, not in place of it,
    // and the box says so.
    public static Task<bool> ConfirmWindowsHelloAsync(XamlRoot root, VaultController vault)
    {
        ArgumentNullException.ThrowIfNull(vault);
        // Not destructive, so the default button is Turn on. Enter confirms this one.
        return AskAsync(
            root,
            "Use Windows Hello on this PC?",
            "Setting this up asks for your face, fingerprint or PIN four times: once to create MelveLia's Hello credential, twice while " +
            "MelveLia locks something and immediately unlocks it again to check that Hello answers the same way every time, and once " +
            "to protect the Secret Key itself. That check is the reason for the extra two: if Hello did not answer the same way twice, " +
            "this is where you want to find out.\n\n" +
            "Every unlock will ask for your face, fingerprint, or PIN as well. It does not replace the vault passphrase. The passphrase is " +
            "what derives the key to your logins, and you will still type it.\n\n" +
            "If Windows Hello is reset on this PC (a new PIN, a removed fingerprint, the credential cleared), this PC's copy of the " +
            "Secret Key can no longer be opened, and cannot be recovered. The Secret Key from your emergency kit is the way back in. " +
            "Keep the kit.",
            "Turn on");
    }

    // Turning off Run at login asks what actually stops working, because it is not nothing. MelveLia
    // hands Windows the reminders it knows about, so with MelveLia closed they still ring; what
    // stops is MelveLia noticing anything from that moment on.
    public static Task<bool> ConfirmAutoStartOffAsync(XamlRoot root) => AskAsync(
        root,
        "Turn off starting with Windows?",
        "MelveLia hands your reminders to Windows, so the ones it already knows about ring on this PC whether or not MelveLia is open.\n\n" +
        "With this off, MelveLia starts only when you open it, and while it is closed it cannot pick up anything that changed. A reminder you " +
        "add somewhere else will not reach this PC until the next time you open MelveLia. If its time has passed by then, it is not shown late: " +
        "it is missed, and nothing tells you afterwards that it was.\n\n" +
        "The same goes the other way. A task you finish, delete or rename elsewhere can still ring here, as it was, for up to two days after you " +
        "close MelveLia.\n\n" +
        "Nothing about your passwords changes. The vault, Auto-Type and browser fill all work the same way the next time you open MelveLia.",
        "Turn it off");

    /// <summary>
    /// The destructive flag is off unless passed. With it off, the primary button is the default
    /// and is not marked.
    /// </summary>
    private static async Task<bool> AskAsync(XamlRoot root, string title, string body, string primary, bool destructive = false)
    {
        ContentDialog d = new()
        {
            Title = title,
            Content = body,
            PrimaryButtonText = primary,
            CloseButtonText = "Cancel",
            DefaultButton = destructive ? ContentDialogButton.Close : ContentDialogButton.Primary,
        };

        // A destructive primary button is marked as such, and the default falls to Cancel.
        d = AppThemePalette.Themed(d, root);
        // The dialog is marked on the instance returned by Themed, and that instance is the one
        // shown.
        if (destructive) { DestructiveDialog.Destructive(d, ContentDialogButton.Primary); }
        // Only the primary button counts as yes. Cancel, Escape and any other dismissal give a
        // result other than Primary, so they all return false.
        return await d.ShowAsync() == ContentDialogResult.Primary;
    }
}
