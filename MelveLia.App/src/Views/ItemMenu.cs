using MelveLia.App.Vault;
using MelveLia.App.Views.Controls;
using MelveLia.Crypto;
using Microsoft.UI.Xaml;

namespace MelveLia.App.Views;

/// <summary>
/// The right-click menu for an item. The item-page ellipsis is the same menu, anchored to its
/// button instead of the pointer, so both call here and neither carries its own copy of it.
/// </summary>
internal static class ItemMenu
{
    /// <summary>
    /// The menu's contents, built fresh each time it opens so a field that has gone empty reads as
    /// such. Deleting for good asks first, and <paramref name="root"/> is the window to put that
    /// prompt on.
    /// </summary>
    public static GroupedMenu For(
        LoginEntry entry, XamlRoot? root, Action<string> edit, Action<string> duplicate)
    {
        // The menu is built fresh on every open, so this entry's state is read once here and holds
        // for as long as this menu is up.
        var vault = App.Current.Vault;
        var login = entry.IsLogin;
        var deleted = entry.IsDeleted;

        // A login's fields each have a row of their own; any other kind gets one row for its
        // quick-copy field.
        var quickCopy = login ? null : ItemKindView.QuickCopy(entry.Kind);

        // Rows that do not apply to this kind of item are passed as null rather than left out of
        // the call.
        var menu = new GroupedMenu()
            .Group(
                login
                    ? new MenuCommand(
                        "Person", "Copy username",
                        () => vault.CopyUsername(entry))
                    {
                        Enabled = entry.Username.Length > 0,
                        AutomationId = "CopyUsernameItem",
                    }
                    : null,
                login
                    ? new MenuCommand(
                        "Key", "Copy password",
                        () => vault.CopyPassword(entry))
                    {
                        Enabled = entry.Password.Length > 0,
                        AutomationId = "CopyPasswordItem",
                    }
                    : null,
                login && !deleted
                    ? new MenuCommand(
                        "OneTimeCode", "Copy code",
                        () => vault.CopyTotp(entry))
                    {
                        Enabled = !string.IsNullOrWhiteSpace(entry.TotpSecret),
                        AutomationId = "CopyCodeItem",
                    }
                    : null,
                quickCopy is { } field
                    ? new MenuCommand(
                        "Copy", $"Copy {field.Label.ToLowerInvariant()}",
                        () => vault.CopyItemField(entry, field.Label, entry.Field(field.Key)))
                    {
                        // A field of only spaces counts as empty here, as notes do below, whereas
                        // the username and password rows only need a length above zero.
                        Enabled = entry.Field(field.Key).Trim().Length > 0,
                        AutomationId = "CopyFieldItem",
                    }
                    : null,
                new MenuCommand(
                    "Document", "Copy notes",
                    () => vault.CopyNotes(entry))
                {
                    Enabled = !string.IsNullOrWhiteSpace(entry.Notes),
                    AutomationId = "CopyNotesItem",
                },
                login && !deleted
                    ? new MenuCommand(
                        "Keyboard", "Auto-Type",
                        () => _ = App.Current.TypeFromVaultAsync(entry))
                    {
                        Enabled = App.Current.AutoType?.Settings.Enabled ?? false,
                        AutomationId = "AutoTypeItem",
                    }
                    : null);

        // In the bin an item can be restored, or deleted for good after asking first.
        if (deleted)
        {
            // Restoring and purging sit in separate groups, which keeps the purge away from the
            // restore.
            menu.Group(
                new MenuCommand(
                    "Undo", "Restore",
                    () => vault.RestoreAsync(entry.Id))
                {
                    AutomationId = "RestoreItem",
                });
            // The purge is started and not awaited, so the menu closes at once and the
            // confirmation runs afterwards on root.
            menu.Group(
                new MenuCommand(
                    "Delete", "Delete permanently…",
                    () => _ = PurgeAsync(entry, root))
                {
                    Danger = true,
                    AutomationId = "PurgeItem",
                });
            // An item in the bin stops here, so it never gets favorite, edit, duplicate, archive
            // or the ordinary delete.
            return menu;
        }

        // Captured when the menu is built, so the label and the value the command sets always
        // disagree with each other: "Add" sets true and "Remove" sets false.
        var favorite = entry.IsFavorite;
        menu.Group(
            new MenuCommand(
                "Star", favorite ? "Remove from favorites" : "Add to favorites",
                () => vault.SetFavoriteAsync(entry.Id, !favorite))
            {
                IconOn = favorite,
                AutomationId = "FavoriteItem",
            },
            new MenuCommand(
                "Edit", "Edit",
                () => edit(entry.Id))
            {
                AutomationId = "EditItem",
            },
            new MenuCommand(
                "Duplicate", "Duplicate",
                () => duplicate(entry.Id))
            {
                AutomationId = "DuplicateItem",
            },
            !VaultArchive.IsArchived(entry)
                ? new MenuCommand(
                    "Archive", "Move to Archive",
                    () => vault.MoveToArchiveAsync(entry.Id))
                {
                    AutomationId = "ArchiveItem",
                }
                : null);
        // The ordinary delete asks nothing before it acts, unlike the purge offered for items
        // already in the bin.
        menu.Group(
            new MenuCommand(
                "Delete", "Delete",
                () => vault.DeleteEditingAsync(entry.Id))
            {
                Danger = true,
                AutomationId = "DeleteItem",
            });
        return menu;
    }

    /// <summary>
    /// Ask, and only then delete. Without a window to ask on, nothing is deleted.
    /// </summary>
    private static async Task PurgeAsync(LoginEntry entry, XamlRoot? root)
    {
        if (root is null
            || !await VaultDialogs.ConfirmPurgeAsync(root, App.Current.Vault, entry))
        {
            return;
        }

        await App.Current.Vault.PurgeAsync(entry.Id);
    }
}
