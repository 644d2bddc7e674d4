/*
 * Shows the vault's filtered entries as a list with a search box, a count, empty-state text and
 * links to matches in All items or the bin, and turns clicks, taps, menus and row buttons into
 * calls on the shared VaultController. Bind pulls the current filter, entries and selection from
 * the controller into the controls. The _binding flag keeps the change events that Bind itself
 * causes from being sent back as new searches or selections. Search text reaches the controller
 * either at once or after a one-shot timer. Each row's hidden command strip is shown while the row
 * is under the pointer or holds keyboard focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveLia.App.Vault;
using MelveLia.Crypto;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using XControl = Microsoft.UI.Xaml.Controls.Control;

namespace MelveLia.App.Views.Panes;

public sealed partial class ListPane : UserControl
{
    /// <summary>
    /// True only while Bind runs; Search_Changed and List_SelectionChanged return early then, so
    /// setting ItemsSource or SelectedIndex does not re-open an entry or re-apply the filter.
    /// </summary>
    bool _binding;
    /// <summary>
    /// Created on the first debounced keystroke and reused after that; it is one-shot, so it fires
    /// once per pause in typing.
    /// </summary>
    DispatcherQueueTimer? _searchPause;
    bool _pageForm;
    /// <summary>
    /// Refresh shows a row's commands when the row is this one or _focusedRow, so hover and
    /// keyboard focus each keep them visible.
    /// </summary>
    ListViewItem? _hoveredRow;
    ListViewItem? _focusedRow;
    /// <summary>
    /// The last text passed to the screen reader, kept so an unchanged line is not announced again.
    /// </summary>
    string _elsewhereSaid = "";

    public ListPane()
    {
        InitializeComponent();
        NewButton.Flyout = NewItemMenu.Build(FlyoutPlacementMode.BottomEdgeAlignedRight);
    }

    VaultController Vault => App.Current.Vault;

    internal Func<string, Task>? EditHandler { get; set; }
    internal Func<string, Task>? DuplicateHandler { get; set; }

    bool InBin => Vault.Filter.Kind == VaultFilterKind.Bin;

    /// <summary>
    /// In page form, moving focus no longer selects a row; a click opens it through List_ItemClick
    /// instead.
    /// </summary>
    internal bool PageForm
    {
        get => _pageForm;
        set
        {
            if (_pageForm == value)
                return;
            _pageForm = value;
            EntryList.SingleSelectionFollowsFocus = !value;
            EntryList.IsItemClickEnabled = value;
        }
    }

    void List_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (PageForm && e.ClickedItem is EntryRow row)
            Vault.OpenEntry(row.Id);
    }

    internal bool FocusRow(string? id)
    {
        // Returns false when there is no id, the list is not bound to rows, or the id is not among
        // them.
        if (id is null || EntryList.ItemsSource is not IReadOnlyList<EntryRow> rows)
            return false;
        var row = rows.FirstOrDefault(r => r.Id == id);
        if (row is null)
            return false;
        // The row is scrolled into view first, because ContainerFromItem gives null for a row
        // whose container is not realized.
        EntryList.ScrollIntoView(row);
        return EntryList.ContainerFromItem(row) is ListViewItem item && item.Focus(FocusState.Programmatic);
    }

    public void FocusSearch()
    {
        // If focus fails now, it is tried once more on a later dispatcher turn.
        if (!TryFocusSearch())
            DispatcherQueue.TryEnqueue(() => TryFocusSearch());
    }

    internal TextBox Search => SearchBox;

    bool TryFocusSearch()
    {
        if (!SearchBox.Focus(FocusState.Programmatic))
            return false;
        SearchBox.SelectAll();
        return true;
    }

    void Search_Changed(object sender, TextChangedEventArgs e)
    {
        if (_binding)
            return;
        // Text that SearchPause says applies at once skips the timer.
        if (SearchPause.AppliesAtOnce(SearchBox.Text))
        {
            ApplySearch();
            return;
        }
        if (_searchPause is null)
        {
            _searchPause = DispatcherQueue.CreateTimer();
            _searchPause.Interval = SearchPause.Interval;
            _searchPause.IsRepeating = false;
            _searchPause.Tick += (_, _) => ApplySearch();
        }
        // Stopping before starting restarts the interval, so each keystroke pushes the search back
        // and only the last text in a burst is applied.
        _searchPause.Stop();
        _searchPause.Start();
    }

    internal void FlushSearch()
    {
        // Applies a search that is still waiting on the timer; with nothing pending it does
        // nothing.
        if (_searchPause is { IsRunning: true })
            ApplySearch();
    }

    void ApplySearch()
    {
        // The timer is stopped here as well, so a search applied through FlushSearch does not run
        // a second time on the tick.
        _searchPause?.Stop();
        if (!IsLoaded)
            return;
        Vault.ApplyFilter(Vault.Filter.WithQuery(SearchBox.Text));
    }

    public void Bind()
    {
        _binding = true;
        try
        {
            var filter = Vault.Filter;
            FilterTitle.Text = filter.Title;
            // Every entry is mapped to a fresh EntryRow on each bind.
            var items = Vault.FilteredEntries.Select(Row).ToList();
            // A count of zero shows as blank, not "0".
            FilterCount.Text = items.Count == 0 ? "" : items.Count.ToString();
            NewButton.Visibility = InBin ? Visibility.Collapsed : Visibility.Visible;
            EmptyBinButton.Visibility = InBin ? Visibility.Visible : Visibility.Collapsed;
            EmptyBinButton.IsEnabled = Vault.BinEntries.Count > 0;

            var current = EntryList.ItemsSource as IReadOnlyList<EntryRow>;
            // ItemsSource is replaced only when the ordered row signatures differ; rows with
            // signatures [a, b] against a new [a, b] keep the old list, its containers and its
            // scroll position.
            if (current is null || !current.Select(row => row.Signature).SequenceEqual(items.Select(row => row.Signature), StringComparer.Ordinal))
                EntryList.ItemsSource = items;

            var selected = -1;
            // This is either the kept list or the one just assigned, so it matches what the
            // ListView shows.
            var rows = (IReadOnlyList<EntryRow>)EntryList.ItemsSource;
            // The index stays -1 when SelectedId is not in the list, which clears the selection.
            for (var i = 0; i < rows.Count; i++)
                if (rows[i].Id == Vault.SelectedId)
                {
                    selected = i;
                    break;
                }
            // SelectedIndex is set and scrolled only on a change, so a rebind with the same
            // selection does not move the view.
            if (EntryList.SelectedIndex != selected)
            {
                EntryList.SelectedIndex = selected;
                if (selected >= 0)
                    EntryList.ScrollIntoView(rows[selected]);
            }

            EntryList.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            EmptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            EmptyText.Text = EmptyLine(filter);
            BindElsewhere();
        }
        finally
        {
            _binding = false;
        }
    }

    // The announcement is raised once per change of the line, not on every bind.
    void BindElsewhere()
    {
        var inAll = Vault.MoreInAll;
        var inBin = Vault.MoreInBin;
        MoreInAllButton.Content = $"{inAll} more in All items";
        MoreInAllButton.Visibility = inAll > 0 ? Visibility.Visible : Visibility.Collapsed;
        MoreInBinButton.Content = $"{inBin} more in the bin";
        MoreInBinButton.Visibility = inBin > 0 ? Visibility.Visible : Visibility.Collapsed;
        ElsewhereLinks.Visibility = inAll > 0 || inBin > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Only the visible parts are joined: 3 in All and 0 in the bin gives "3 more in All
        // items"; 3 and 2 give both lines joined by a comma.
        var said = string.Join(", ", new[]
        {
            inAll > 0 ? (string)MoreInAllButton.Content : null,
            inBin > 0 ? (string)MoreInBinButton.Content : null,
        }.Where(part => part != null));
        if (said == _elsewhereSaid)
            return;
        _elsewhereSaid = said;
        // An empty line is stored but not announced, so if the same counts come back later they
        // are announced again.
        if (said.Length == 0)
            return;
        // A peer is created when the links do not have one yet; the notification is raised only if
        // a peer exists.
        var peer = FrameworkElementAutomationPeer.FromElement(ElsewhereLinks)
            ?? FrameworkElementAutomationPeer.CreatePeerForElement(ElsewhereLinks);
        peer?.RaiseNotificationEvent(
            AutomationNotificationKind.Other,
            AutomationNotificationProcessing.MostRecent,
            said,
            "MelveLia.SearchElsewhere");
    }

    void MoreInAll_Click(object sender, RoutedEventArgs e) => ShowElsewhere(VaultFilter.All);

    void MoreInBin_Click(object sender, RoutedEventArgs e) => ShowElsewhere(VaultFilter.Bin);

    // The search and the caret carry over into the list that opens.
    void ShowElsewhere(VaultFilter view)
    {
        // The search goes straight into the new filter, so a pending timer tick would only apply
        // it again.
        _searchPause?.Stop();
        // The caret and selection are read before the filter changes so they can be put back once
        // the box has focus.
        var at = SearchBox.SelectionStart;
        var len = SearchBox.SelectionLength;
        Vault.ApplyFilter(view.WithQuery(SearchBox.Text));
        if (!SearchBox.Focus(FocusState.Programmatic))
            return;
        SearchBox.Select(at, len);
    }

    string EmptyLine(VaultFilter filter)
    {
        // A query of spaces only does not count as a search.
        if (filter.Query.Trim().Length > 0)
            return "No matches.";
        if (InBin)
            return "The recycle bin is empty.";
        // This hint is used only when the vault has items; an empty vault falls through to the
        // last line.
        if (filter.Kind == VaultFilterKind.Favorites && Vault.Items.Count > 0)
            return "No favorites yet. An item's menu has Add to favorites.";
        return Vault.Items.Count != 0 ? "Nothing here yet." : "Nothing in the vault yet.";
    }

    /// <summary>
    /// Deleted entries get no TOTP, favorite, login, code-copy or quick-copy controls, and Reveals
    /// is false, so their hover commands stay hidden.
    /// </summary>
    EntryRow Row(LoginEntry entry)
    {
        var health = Vault.Health;
        var quickCopy = ItemKindView.QuickCopy(entry.Kind);
        var hasTotp = !string.IsNullOrWhiteSpace(entry.TotpSecret);
        return new EntryRow
        {
            Id = entry.Id,
            Title = entry.ListLabel(),
            Username = SecondLine(entry),
            KindIcon = entry.IsLogin ? "" : ItemKindView.Icon(entry.Kind),
            KindName = entry.IsLogin ? "" : ItemKinds.Find(entry.Kind)?.Name ?? "",
            MonogramVisibility = entry.IsLogin ? Visibility.Visible : Visibility.Collapsed,
            KindVisibility = entry.IsLogin ? Visibility.Collapsed : Visibility.Visible,
            TotpVisibility = hasTotp && !entry.IsDeleted ? Visibility.Visible : Visibility.Collapsed,
            BreachedVisibility = health.IsBreached(entry.Id) ? Visibility.Visible : Visibility.Collapsed,
            WeakVisibility = health.IsWeak(entry.Id) ? Visibility.Visible : Visibility.Collapsed,
            ReusedVisibility = health.IsReused(entry.Id) ? Visibility.Visible : Visibility.Collapsed,
            FavoriteVisibility = !entry.IsDeleted && entry.IsFavorite ? Visibility.Visible : Visibility.Collapsed,
            LoginCommandVisibility = entry.IsLogin && !entry.IsDeleted ? Visibility.Visible : Visibility.Collapsed,
            CopyCodeVisibility = entry.IsLogin && !entry.IsDeleted && hasTotp ? Visibility.Visible : Visibility.Collapsed,
            RestoreVisibility = entry.IsDeleted ? Visibility.Visible : Visibility.Collapsed,
            CodeEntryId = Vault.Filter.Kind == VaultFilterKind.Totp && !entry.IsDeleted && hasTotp ? entry.Id : "",
            HasUsername = entry.Username.Length > 0,
            HasPassword = entry.Password.Length > 0,
            Reveals = !entry.IsDeleted,
            QuickCopyVisibility = !entry.IsDeleted && quickCopy is not null ? Visibility.Visible : Visibility.Collapsed,
            QuickCopyName = quickCopy is not null ? $"Copy {quickCopy.Label.ToLowerInvariant()}" : "",
            HasQuickCopyValue = quickCopy is not null && entry.Field(quickCopy.Key).Trim().Length > 0,
        };
    }

    static string SecondLine(LoginEntry entry)
    {
        var core = ItemKindView.Subtitle(entry);
        if (!entry.IsDeleted)
            return core;
        var dropped = $"Deleted {RelativeTime.AgoFromEpochMs(entry.DeletedAtEpochMs)}{(entry.DroppedBySync ? " (not in the MelveLia account)" : "")}";
        // A deleted entry whose subtitle is "alice" reads "alice · Deleted …", with the sync note
        // added when the sync dropped it; with no subtitle only the deleted text is shown.
        return core.Length == 0 ? dropped : $"{core} · {dropped}";
    }

    async void EmptyBin_Click(object sender, RoutedEventArgs e)
    {
        // The count is read again on click, and no dialog opens when the bin is already empty.
        var count = Vault.BinEntries.Count;
        if (count == 0)
            return;
        // The bin is emptied only after the dialog confirms; the count passed in is the one read
        // above.
        if (await VaultDialogs.ConfirmEmptyBinAsync(XamlRoot, Vault, count))
            await Vault.EmptyBinAsync();
    }

    void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_binding)
            return;
        if (EntryList.SelectedItem is EntryRow row)
            Vault.OpenEntry(row.Id);
    }

    // In the Settings and Organize views a click on a row opens it explicitly.
    void Row_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Taps in other views, and taps that start inside a button in the row, are left to the
        // list's own selection or to the button.
        if (Vault.View is not (AppView.Settings or AppView.Organize)
            || InsideButton(e.OriginalSource as DependencyObject, sender))
            return;
        if (EntryFor(sender) is { } entry)
            Vault.OpenEntry(entry.Id);
    }

    static bool InsideButton(DependencyObject? node, object row)
    {
        // Walks up from the tapped element and stops at the row itself, so only buttons inside
        // this row count.
        for (; node is not null && !ReferenceEquals(node, row); node = VisualTreeHelper.GetParent(node))
        {
            if (node is ButtonBase)
                return true;
        }
        return false;
    }

    void Row_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        var entry = EntryFor(sender);
        if (entry is null)
            return;
        // Marked handled so the right-tap does not go on to outer handlers; the menu opens at the
        // pointer position.
        e.Handled = true;
        SelectForMenu(entry);
        BuildRowMenu(entry, (FrameworkElement)sender).ShowAt(
            (FrameworkElement)sender,
            new FlyoutShowOptions { Position = e.GetPosition((UIElement)sender), Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft });
    }

    void More_Click(object sender, RoutedEventArgs e)
    {
        if (EntryFor(sender) is not { } entry || sender is not FrameworkElement at)
            return;
        SelectForMenu(entry);
        BuildRowMenu(entry, at).ShowAt(at);
    }

    void SelectForMenu(LoginEntry entry)
    {
        // In page form or in the Edit view the menu opens without changing the selected entry.
        if (!_pageForm && Vault.View != AppView.Edit)
            Vault.Select(entry.Id);
    }

    LoginEntry? EntryFor(object sender)
    {
        if (sender is not FrameworkElement { DataContext: EntryRow row })
            return null;
        // Live entries are searched first, then the bin; null when the row has no EntryRow context
        // or its entry is gone from both.
        return Vault.Items.FirstOrDefault(x => x.Id == row.Id)
            ?? Vault.BinEntries.FirstOrDefault(x => x.Id == row.Id);
    }

    void List_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // Hit-testing uses window coordinates, since the point is taken relative to no element.
        var row = RowUnder(e.GetCurrentPoint(null).Position);
        if (ReferenceEquals(row, _hoveredRow))
            return;

        var old = _hoveredRow;
        _hoveredRow = row;
        // Both the row the pointer left and the one it entered are refreshed so that only the new
        // one shows its commands.
        Refresh(old);
        Refresh(row);
    }

    void List_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        var old = _hoveredRow;
        _hoveredRow = null;
        Refresh(old);
    }

    ListViewItem? RowUnder(Windows.Foundation.Point point) =>
        VisualTreeHelper
            .FindElementsInHostCoordinates(point, EntryList)
            .OfType<ListViewItem>()
            .FirstOrDefault();

    // Only a row the keyboard reached keeps its buttons up.
    void List_GotFocus(object sender, RoutedEventArgs e)
    {
        // Focus that arrives by pointer or by code clears the focused row, so clicking a row does
        // not leave its commands pinned.
        var row = e.OriginalSource is XControl { FocusState: FocusState.Keyboard } control ? RowOf(control) : null;
        SetFocusedRow(row);
    }

    void SetFocusedRow(ListViewItem? row)
    {
        if (ReferenceEquals(row, _focusedRow))
            return;

        var old = _focusedRow;
        _focusedRow = row;
        Refresh(old);
        Refresh(row);
    }

    // Focus has not settled yet when LostFocus is raised, so the check waits a turn.
    void List_LostFocus(object sender, RoutedEventArgs e)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            var focused = XamlRoot is null ? null : FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
            // The focused row is cleared when the root is gone, nothing has focus, or focus is no
            // longer inside a row of this list.
            if (focused is null || RowOf(focused) is null)
                SetFocusedRow(null);
        });
    }

    void List_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        if (args.ItemContainer is ListViewItem item)
            Refresh(item, args.InRecycleQueue ? null : args.Item as EntryRow);
    }

    ListViewItem? RowOf(DependencyObject node)
    {
        // The walk stops at EntryList, so a ListViewItem found above the list is never returned.
        for (var n = node; n is not null; n = VisualTreeHelper.GetParent(n))
        {
            if (n is ListViewItem item)
                return item;
            if (ReferenceEquals(n, EntryList))
                break;
        }
        return null;
    }

    void Refresh(ListViewItem? row) => Refresh(row, (row as ContentControl)?.Content as EntryRow);

    void Refresh(ListViewItem? row, EntryRow? content)
    {
        if (row is null)
            return;

        // Rows whose template has no element named RevealedCommands are left alone.
        UIElement? commands = (row.ContentTemplateRoot as FrameworkElement)?.FindName("RevealedCommands") as UIElement;
        if (commands is null)
            return;

        var inside = content is { Reveals: true } && (ReferenceEquals(row, _hoveredRow) || ReferenceEquals(row, _focusedRow));
        commands.Visibility = inside ? Visibility.Visible : Visibility.Collapsed;
    }

    void CopyUsername_Click(object sender, RoutedEventArgs e)
    {
        // Each row button resolves its entry through its DataContext, so a click on a row whose
        // entry is gone does nothing.
        if (EntryFor(sender) is { } entry)
            Vault.CopyUsername(entry);
    }

    void CopyPassword_Click(object sender, RoutedEventArgs e)
    {
        if (EntryFor(sender) is { } entry)
            Vault.CopyPassword(entry);
    }

    void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        if (EntryFor(sender) is { } entry)
            Vault.CopyTotp(entry);
    }

    void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (EntryFor(sender) is { } entry)
            RequestEdit(entry.Id);
    }

    void QuickCopy_Click(object sender, RoutedEventArgs e)
    {
        // The quick-copy field is looked up again by the entry's kind; kinds without one copy
        // nothing.
        if (EntryFor(sender) is { } entry && ItemKindView.QuickCopy(entry.Kind) is { } quickCopy)
            Vault.CopyItemField(entry, quickCopy.Label, entry.Field(quickCopy.Key));
    }

    void Restore_Click(object sender, RoutedEventArgs e)
    {
        // The restore is started without being awaited.
        if (EntryFor(sender) is { } entry)
            _ = Vault.RestoreAsync(entry.Id);
    }

    void RequestEdit(string id)
    {
        // A host-supplied handler takes precedence, and its task is not awaited; without one the
        // controller opens the editor itself.
        if (EditHandler is { } edit)
            _ = edit(id);
        else
            Vault.OpenEdit(id);
    }

    void RequestDuplicate(string id)
    {
        // Duplicate follows the same rule: the host handler first, otherwise the controller.
        if (DuplicateHandler is { } duplicate)
            _ = duplicate(id);
        else
            Vault.OpenDuplicate(id);
    }

    /// <summary>
    /// The row menu gets RequestEdit and RequestDuplicate, so the same host handlers apply when
    /// editing or duplicating from the menu.
    /// </summary>
    Flyout BuildRowMenu(LoginEntry entry, FrameworkElement at) => ItemMenu
        .For(entry, XamlRoot, RequestEdit, RequestDuplicate)
        .BuildFor(at, FlyoutPlacementMode.BottomEdgeAlignedLeft, null, null);
}
