/*
 * Holds the data for one rendered vault entry row as init-only values, with the username and code
 * visibilities derived from CodeEntryId. Signature joins the identifying text with digit groups,
 * one group per set of flags, so two rows compare equal as strings when these shown values match.
 * ToString turns the flags into booleans for a readable row name.
 */
using Microsoft.UI.Xaml;

namespace MelveLia.App.Views.Panes;

public sealed class EntryRow
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Username { get; init; }
    /// <summary>
    /// Depends only on CodeEntryId and mirrors CodeVisibility, so exactly one of the two is
    /// Visible: "" gives Visible here and Collapsed there.
    /// </summary>
    public Visibility UsernameVisibility => CodeEntryId.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility TotpVisibility { get; init; } = Visibility.Collapsed;
    public Visibility BreachedVisibility { get; init; } = Visibility.Collapsed;
    public Visibility WeakVisibility { get; init; } = Visibility.Collapsed;
    public Visibility ReusedVisibility { get; init; } = Visibility.Collapsed;
    public Visibility FavoriteVisibility { get; init; } = Visibility.Collapsed;
    public Visibility CodeVisibility => CodeEntryId.Length != 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Defaults to "", so a row built without it shows the username and hides the code.
    /// </summary>
    public string CodeEntryId { get; init; } = "";
    public string KindIcon { get; init; } = "";
    public string KindName { get; init; } = "";
    public Visibility KindVisibility { get; init; } = Visibility.Collapsed;
    public Visibility LoginCommandVisibility { get; init; } = Visibility.Collapsed;
    public Visibility CopyCodeVisibility { get; init; } = Visibility.Collapsed;
    public Visibility RestoreVisibility { get; init; } = Visibility.Collapsed;
    /// <summary>
    /// Has no initializer, so it takes the enum's zero value, Visibility.Visible, unlike the
    /// Collapsed defaults above.
    /// </summary>
    public Visibility MonogramVisibility { get; init; }
    public bool HasQuickCopyValue { get; init; }
    public Visibility QuickCopyVisibility { get; init; } = Visibility.Collapsed;
    public string QuickCopyName { get; init; } = "";
    public bool HasUsername { get; init; }
    public bool HasPassword { get; init; }
    public bool Reveals { get; init; }

    /// <summary>Identity of one rendered representation of an entry, built from
    /// everything the row's appearance depends on.</summary>
    public string Signature =>
        $"{Id}|{Title}|{Username}|{CodeEntryId}|{KindIcon}|" +
        $"{(int)TotpVisibility}{(int)BreachedVisibility}{(int)WeakVisibility}{(int)ReusedVisibility}{(int)FavoriteVisibility}|" +
        $"{(int)LoginCommandVisibility}{(int)CopyCodeVisibility}{(int)RestoreVisibility}{(HasUsername ? 1 : 0)}{(HasPassword ? 1 : 0)}{(Reveals ? 1 : 0)}|" +
        $"{(int)QuickCopyVisibility}{QuickCopyName}{(HasQuickCopyValue ? 1 : 0)}";

    /// <summary>
    /// Each flag counts as true only when it equals Visibility.Visible.
    /// </summary>
    public override string ToString() =>
        RowName.Of(Title, Username, KindName, FavoriteVisibility == Visibility.Visible, BreachedVisibility == Visibility.Visible,
            WeakVisibility == Visibility.Visible, ReusedVisibility == Visibility.Visible);
}
