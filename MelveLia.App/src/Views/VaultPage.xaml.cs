using System;
using System.Threading.Tasks;
using MelveLia.App.Vault;
using MelveLia.App.Views.Panes;
using MelveLia.Crypto;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Windows.System;
using Windows.Foundation;

namespace MelveLia.App.Views;

/// The vault as a side-by-side reading list: the shelf, a fixed-size searchable list, and
/// the open item. Creating and editing happen inline in the detail pane, not a dialog.
public sealed partial class VaultPage : Page
{
    private VaultController Vault => App.Current.Vault;

    private readonly EntryDetailView _detail = new();
    private readonly EntryEditView _edit = new();
    private readonly EmptyDetailView _empty = new();
    private readonly SettingsView _settings = new();
    private readonly OrganizeView _organize = new();
    private string? _editSelectionAnchor;
    private bool _inEditor, _inSettings, _askingDiscard, _settingsPageChosen;

    public VaultPage()
    {
        InitializeComponent();
        // The settings menu is redrawn from every refresh of the settings view.
        _settings.Refreshed += (_, snapshot) => SettingsMenuPane.Render(
            _settings.CurrentPage, snapshot, _settings.ShowsDeveloper);
        SettingsMenuPane.Navigate += (_, where) =>
        {
            _settings.Open(where);
            // Choosing a settings page counts as an open record, so in page form the layout swaps
            // the menu for the page.
            _settingsPageChosen = true;
            ApplyColumns();
        };
        AddAccelerator(VirtualKey.K, VirtualKeyModifiers.Control,
            (_, args) => { args.Handled = true; FocusSearch(); });
        AddAccelerator(VirtualKey.N, VirtualKeyModifiers.Control,
            (s, args) => { args.Handled = true; _ = RequestNewAsync("login"); });
        AddAccelerator(VirtualKey.L, VirtualKeyModifiers.Control,
            (_, args) => { args.Handled = true; Vault.Lock(); });
        // Preview, so the detail's list views do not take them first.
        AddHandler(PreviewKeyDownEvent, new KeyEventHandler(OnCopyKey), handledEventsToo: false);
        AddAccelerator(VirtualKey.Delete, VirtualKeyModifiers.None,
            (s, args) =>
            {
                // Delete inside a text field edits the text and never reaches the entry.
                if (TextFocused()) return;
                args.Handled = true;
                _ = DeleteSelectedAsync();
            });
        AddAccelerator(VirtualKey.Escape, VirtualKeyModifiers.None,
            (_, args) => { if (!TextFocused() && GoBack()) args.Handled = true; });
        // handledEventsToo, so the mouse back button works even when a child already handled the
        // press.
        AddHandler(PointerPressedEvent, new PointerEventHandler((_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsXButton1Pressed && GoBack())
                e.Handled = true;
        }), handledEventsToo: true);
        // This is a navigation target, so the focus it was handed, the sidebar button
        // under the pointer, is generally not yours. Move it once the page has laid out,
        // which guarantees ListPane's template exists whatever size is asked for.
        Loaded += (_, _) => DispatcherQueue.TryEnqueue(Rows.FocusSearch);
        Rows.EditHandler = RequestEditAsync;
        Rows.DuplicateHandler = RequestDuplicateAsync;
        _edit.LeaveHandler = LeaveEditorAsync;
    }

    private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyLayout(e.NewSize.Width);
    }

    /// Project one width into the columns. Every input that decides a layout, the width
    /// itself and the user's text-size setting, lands here, so a change in one cannot
    /// leave the other stale or trigger the reflow it just caused.
    private void ApplyLayout(double width)
    {
        // Zero or negative widths come before layout and are ignored, and changes under half a
        // pixel count as none; resetting _appliedWidth to -1 forces a pass.
        if (width <= 0 || Math.Abs(width - _appliedWidth) < 0.5) return;
        _appliedWidth = width;
        _panes = PaneLayout.For(width,TextScaleWatch.Scale);
        ApplyColumns();
    }

    /// A record the sizing measures as one on screen: something is open, or a creation
    /// window is up. Derived from the vault rather than from "the selection": creating
    /// raises the same window without changing the selection, so that read as the list.
    private bool RecordOpen() => Vault.View switch
    {
        AppView.Settings => _settingsPageChosen,
        AppView.Organize => true,
        AppView.Edit when Vault.Editing != null => true,
        _ => _openId != null && Vault.SelectedId == _openId && Vault.Selected != null,
    };

    private void ApplyColumns()
    {
        var recordIsPage = _panes.RecordIsPage;
        var record = recordIsPage && RecordOpen();
        var list = !record;
        var inSettings = Vault.View == AppView.Settings;
        var showSidebar = !inSettings || App.Current.PasswordsOn;
        // Width the sidebar would have had when settings hides it, handed to the list in page
        // form. Example: sidebar 200 and list 300 give a list column of 500.
        var hiddenSidebarWidth = showSidebar ? 0 : _panes.Sidebar;
        Rows.PageForm = recordIsPage;
        Sidebar.SetCompact(_panes.SidebarIsRail);
        Sidebar.Visibility = showSidebar ? Visibility.Visible : Visibility.Collapsed;
        SidebarColumn.Width = new GridLength(showSidebar ? _panes.Sidebar : 0);
        ListColumn.Width = new GridLength(list ? _panes.List + (recordIsPage ? hiddenSidebarWidth : 0) : 0);
        // In page form with the list showing, the detail column takes nothing; otherwise it takes
        // the remaining star space.
        DetailColumn.Width = recordIsPage && list
            ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        Rows.Visibility  = list && !inSettings ? Visibility.Visible   : Visibility.Collapsed;
        SettingsMenuPane.Visibility = list && inSettings ? Visibility.Visible : Visibility.Collapsed;
        DetailSide.Visibility  = recordIsPage && list ? Visibility.Collapsed : Visibility.Visible;
        BackButton.Visibility = record ? Visibility.Visible : Visibility.Collapsed;
        // Focus moves only when the list/record switch flips; passes with the same outcome stop
        // here so a rebind does not steal focus.
        if (record == _recordWasPage)
            return;
        var openedFrom = _backFrom;
        // Spent once: the next flip starts without a row to return to.
        _backFrom = null;
        _recordWasPage = record;
        // Side by side both panes stay on screen, so focus is left where it is.
        if (!recordIsPage)
            return;
        // Queued so the newly shown element has laid out before it takes focus.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (record) BackButton.Focus(FocusState.Programmatic);
            else if (inSettings) SettingsMenuPane.FocusSearch();
            else if (!Rows.FocusRow(openedFrom)) Rows.FocusSearch();
        });
    }

    private void Back_Click(object sender, RoutedEventArgs e) => GoBack();

    private bool GoBack()
    {
        // False when in side-by-side form, with nothing open, or while a discard prompt is up, so
        // the key or button press stays unhandled.
        if (!_panes.RecordIsPage || !RecordOpen()||_askingDiscard) return false;
        switch (Vault.View)
        {
            case AppView.Settings: _settingsPageChosen = false; ApplyColumns(); break;
            case AppView.Organize: Vault.CloseOrganize(); break;
            case AppView.Edit when Vault.Editing != null: _ = LeaveEditorAsync(); break;
            // Remember the entry left, so the list can put focus back on its row.
            default: _backFrom = _openId; _openId = null; ApplyColumns(); break;
        }
        return true;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        AppThemePalette.ApplyTo(this);
        Vault.StateChanged += OnStateChanged;
        TextScaleWatch.ScaleChanged += OnTextScaleChanged;
        // ??= keeps one delegate across visits, so the identity check on leaving recognises it.
        _newHandler ??= RequestNewAsync;
        NewItemMenu.Handler = _newHandler;
        Bind();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        Vault.StateChanged -= OnStateChanged;
        TextScaleWatch.ScaleChanged -= OnTextScaleChanged;
        // Cleared only while it is still this page's handler.
        if (NewItemMenu.Handler == _newHandler)
            NewItemMenu.Handler = null;   // held between visits, or left off the visit is dead
        base.OnNavigatedFrom(e);
    }

    private void OnStateChanged(object? sender, EventArgs e) => Bind();

    private void OnTextScaleChanged(object? sender, EventArgs e)
    {
        _appliedWidth = -1;   // it is new thresholds, not new pixels, so measure again
        ApplyLayout(ActualWidth);
    }

    private void Bind()
    {
        // _openId follows the selection only when the vault counts a new open request; other
        // selection changes leave the open entry alone.
        if (Vault.OpenRequests != _seenOpenRequests)
        {
            _seenOpenRequests = Vault.OpenRequests;
            _openId = Vault.SelectedId;   // this is the open, not a row under the pointer
        }
        BindPanes();
        ApplyColumns();
    }

    /// The entry the back button returned from. Written only on a return the user
    /// asked for, and spent by the layout step that the return triggers.
    private string? _backFrom;

    /// Which creation window a tool calls for. Taken once, when the page is entered, and
    /// determines what the button does for as long as pages are reused.
    private Func<string, Task>? _newHandler;
    private int _seenOpenRequests;
    private double _appliedWidth = -1;
    /// <summary>
    /// Layout for width 0 at scale 1 until the first real width arrives.
    /// </summary>
    private PaneWidths _panes = PaneLayout.For(0, 1);
    private bool _recordWasPage;
    /// The open entry, which survives a resize and a relayout; ListPane's selection
    /// does not, because the list that wrote it is no longer on screen.
    private string? _openId;

    /// Draw the side panes and choose what occupies the wide one. Every element belongs
    /// to a column of the grid, the two visibilities mirror the columns, and the whole
    /// projection is recomputed from scratch on every pass, so no state carries.
    private void BindPanes()
    {
        Sidebar.Bind();
        Rows.Bind();
        var inSettings = Vault.View == AppView.Settings;
        var organizing = Vault.View == AppView.Organize;
        Rows.Opacity = organizing ? 0.6 : 1;
        // True only on the pass that enters settings, which resets the chosen page and queues the
        // focus move.
        var openingSettings = inSettings && !_inSettings;
        _inSettings = inSettings;
        if (openingSettings) _settingsPageChosen = false;
        if (inSettings)
        {
            _inEditor = false;
            Show(_settings);
            _settings.Bind();
            if (openingSettings)
                DispatcherQueue.TryEnqueue(SettingsMenuPane.FocusSearch);
            return;
        }
        if (organizing)
        {
            _inEditor = false;
            Show(_organize);
            _organize.Bind();
            return;
        }
        if (Vault.View == AppView.Edit && Vault.Editing != null)
        {
            if (!_inEditor)
            {
                // One anchor per visit: newest-first changes the row order on every save,
                // and an anchor that followed it would score itself off screen.
                _inEditor = true;
                _editSelectionAnchor = Vault.SelectedId;
            }
            else if (!_askingDiscard && Vault.SelectedId != _editSelectionAnchor)
            {
                // The window is the navigation: a selection change gets the same guard
                // as a switch or a close, and reverts without entering the prompt.
                _ = LeaveEditorAsync();
                return;
            }
            Show(_edit);
            _edit.Bind();
            return;
        }
        // Read before _inEditor is cleared: focus is returned only when it was inside the editor
        // being left.
        var editingWasHere = _inEditor && FocusIsIn(_edit);
        _inEditor = false;
        // The edit view is forgotten only once the vault holds no draft.
        if (Vault.Editing == null) _edit.Forget();
        Microsoft.UI.Xaml.FrameworkElement pane;
        if (Vault.Selected != null) { pane = _detail; Show(_detail); _detail.Bind(); }
        else                        { pane = _empty;  Show(_empty);  _empty.Bind();  }
        if (editingWasHere)
            ReturnFocusFromEditor(pane);
    }

    /// Back to the detail's Edit button once the pane has loaded, or to the search when
    /// the pane has none.
    private void ReturnFocusFromEditor(FrameworkElement pane)
    {
        if (pane.IsLoaded)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // Another pane may have taken the host before the queued call runs; then focus is
                // left alone.
                if (DetailHost.Content != pane)
                    return;
                if (pane != _detail || !_detail.FocusEdit())
                    Rows.FocusSearch();
            });
            return;
        }
        // Not loaded yet: wait for one Loaded, unsubscribed inside the handler so it fires only
        // once.
        pane.Loaded += Returned;
        void Returned(object sender, RoutedEventArgs e)
        {
            pane.Loaded -= Returned;
            DispatcherQueue.TryEnqueue(() =>
            {
                if (DetailHost.Content != pane)
                    return;
                if (pane != _detail || !_detail.FocusEdit())
                    Rows.FocusSearch();
            });
        }
    }

    /// Whether a focused element is this subtree. The control's own visual tree is the
    /// honest answer: it holds the fields and every styled stand-in wrapped around them,
    /// and the same walk with the same kind of test tries the same fields the editor's
    /// guard asks about.
    private bool FocusIsIn(DependencyObject root)
    {
        // No XamlRoot before the page is in a tree, so nothing can be focused in it.
        if (XamlRoot == null)
            return false;
        for (var current = FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
             current != null;
             current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(current))
            if (ReferenceEquals(current, root))
                return true;
        return false;
    }

    /// Show a pane, so anything that changed size while another pane held the column is
    /// caught up the first time it appears, rather than refiguring on every visit.
    private void Show(UIElement view) { TextScaled.CatchUp(view); if (DetailHost.Content != view) DetailHost.Content  = view; }

    /// Leave the editor, guarded like a close: asks before discarding, then returns to
    /// the selection the visit began with. Reverts before the switch asks its own question:
    /// left in edit mode, the switch's guard would read its "discard?" back as "leave?".
    /// One prompt at a time; the selection it replaced goes back under it.
    private async Task LeaveEditorAsync()
    {
        // Re-entry guard: a second leave while the prompt is open does nothing; finally clears it
        // even if the dialog throws.
        if (_askingDiscard) return;
        _askingDiscard = true;
        try
        {
            if (_edit.IsDirty && !await ConfirmDiscardAsync())
            {
                // Keeping the edits puts back the selection the visit began with, undoing the
                // change that triggered the leave.
                Vault.Select(_editSelectionAnchor);
                return;
            }
            Vault.CloseEditor();
        }
        finally
        {
            _askingDiscard = false;
        }
    }

    /// Open a blank form, unless a draft is waiting on an answer: the prompt has to
    /// resolve before anything takes its place.
    private async Task RequestNewAsync(string kind)
    {
        if (!await MayReplaceEditorAsync())
            return;
        Vault.OpenNew(kind);
    }

    private async Task RequestDuplicateAsync(string id)
    {
        if (!await MayReplaceEditorAsync())
            return;
        Vault.OpenDuplicate(id);
    }

    /// Whether opening a blank form could replace a draft. Held off while a prompt is open:
    /// two menus at once, and the answer to the first can still leave the editor.
    private async Task<bool> MayReplaceEditorAsync()
    {
        if (_askingDiscard) return false;
        // No prompt unless the editor is on screen and holds unsaved changes.
        if (!_inEditor || Vault.View != AppView.Edit || !_edit.IsDirty)
            return true;
        _askingDiscard = true;
        try
        {
            return await ConfirmDiscardAsync();
        }
        finally
        {
            _askingDiscard = false;
        }
    }

    /// A list row's Edit, through the guard every other way out goes through. A row's
    /// button is not where the user is editing: handed straight to the vault, it would
    /// replace the draft, or clear it, without a word.
    private async Task RequestEditAsync(string id)
    {
        if (_askingDiscard) return;
        if (_inEditor && Vault.View == AppView.Edit)
        {
            // Edit on the entry already being edited, when it is not a new draft, keeps the draft
            // as it is.
            if (Vault.Editing?.Id == id && !Vault.IsNew) return; // the draft for this entry
            if (_edit.IsDirty)
            {
                _askingDiscard = true;
                try
                {
                    if (!await ConfirmDiscardAsync()) return;
                }
                finally
                {
                    _askingDiscard = false;
                }
            }
            _editSelectionAnchor = id; // the user's target, not the one they came from
        }
        Vault.OpenEdit(id);
    }

    /// Ask before replacing unsaved edits, naming what is being left.
    private async Task<bool> ConfirmDiscardAsync()
    {
        // An empty kind when nothing is being edited.
        var noun = ItemEdit.Noun(Vault.Editing?.Kind ?? "");
        var editing = Vault.Editing;
        var dialog = new ContentDialog
        {
            Title = $"Discard your changes to {(editing != null ? QuotedName.Of(editing) : null) ?? $"this {noun}"}?",
            Content = $"This {noun} has edits that were never saved.",
            PrimaryButtonText = "Discard",
            CloseButtonText = "Keep editing",
            DefaultButton = ContentDialogButton.Close,
        };
        return await DestructiveDialog.Destructive(AppThemePalette.Themed(dialog, XamlRoot)).ShowAsync()
               == ContentDialogResult.Primary;
    }

    /// Register a shortcut that works from anywhere on the page.
    private void AddAccelerator(VirtualKey key, VirtualKeyModifiers modifiers,
        TypedEventHandler<KeyboardAccelerator, KeyboardAcceleratorInvokedEventArgs> handler)
    {
        // Hides the shortcut text in tooltips; set on every call, so repeats change nothing.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        // ScopeOwner limits the shortcut to focus inside this page.
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers, ScopeOwner = this };
        accelerator.Invoked += handler;
        KeyboardAccelerators.Add(accelerator);
    }

    /// A page shortcut reported from elsewhere in the window. False when the key is not
    /// one of the page's.
    internal bool RunWindowShortcut(VirtualKey key)
    {
        // The same actions as the Ctrl+K, Ctrl+N and Ctrl+L accelerators.
        switch (key)
        {
            case VirtualKey.K:
                FocusSearch();
                return true;
            case VirtualKey.N:
                _ = RequestNewAsync("login");
                return true;
            case VirtualKey.L:
                Vault.Lock();
                return true;
            default:
                return false;
        }
    }

    /// Ctrl+K in this window: settings' own search where settings has one, else the vault's.
    private void FocusSearch() { if (Vault.View == AppView.Settings) SettingsMenuPane.FocusSearch(); else Rows.FocusSearch(); }

    private bool TextFocused() => FocusManager.GetFocusedElement(XamlRoot) is TextBox or PasswordBox
        or RichEditBox or AutoSuggestBox;

    /// Ctrl+B / C / T copy the shown entry's username, password or one-time code.
    private void OnCopyKey(object sender, KeyRoutedEventArgs e)
    {
        var shortcutKey = e.Key switch
        {
            VirtualKey.B => 'B',
            VirtualKey.C => 'C',
            VirtualKey.T => 'T',
            _ => '\0',
        };
        // '\0' marks keys that are not copy shortcuts; WasKeyDown skips auto-repeat, so holding
        // the key copies once.
        if (shortcutKey == '\0' || e.KeyStatus.WasKeyDown || !MainWindow.CtrlOnly())
            return;
        var (focus, hasSelection) = CopyFocus();
        // When the focused element keeps the key, it is left unhandled here so the element's own
        // handling runs.
        if (CopyShortcut.FieldKeeps(focus, shortcutKey, hasSelection))
            return;
        // Off Enter: while the keyboard is in a row, the row's selection is the search and
        // the detail bar holds the least recently shown value, hidden under the highlight.
        if (focus == ShortcutFocus.List)
            Rows.FlushSearch();
        // The entry the detail pane shows wins over the selection.
        var target = _detail.ShownEntry ?? Vault.Selected;
        if (target == null)
            return;
        // Handled only when there is an entry to copy from; otherwise the key passes on.
        e.Handled = true;
        switch (shortcutKey)
        {
            case 'B': Vault.CopyUsername(target); break;
            case 'C': Vault.CopyPassword(target); break;
            // Only T reaches here, since other keys returned above.
            default: Vault.CopyTotp(target); break;
        }
    }

    /// What the copy shortcut should yield to, and whether a selection stakes a claim.
    private (ShortcutFocus Focus, bool HasSelection) CopyFocus()
    {
        switch (FocusManager.GetFocusedElement(XamlRoot))
        {
            // The search box is a TextBox, so it must be matched before the general text-field
            // case.
            case TextBox box when ReferenceEquals(box, Rows.Search):
                return (ShortcutFocus.List, box.SelectionLength > 0);
            case TextBox or PasswordBox or RichEditBox or AutoSuggestBox:
                return (ShortcutFocus.Field, false);
            case TextBlock block:
                // Selected read-only text claims the key only when something is selected.
                return (ShortcutFocus.Text, block.SelectedText.Length > 0);
            case RichTextBlock block:
                return (ShortcutFocus.Text, block.SelectedText.Length > 0);
            default:
                return (ShortcutFocus.None, false);
        }
    }

    /// Trash for a live item: one quiet step, recoverable from Trash. Purging is the deliberate one.
    private async Task DeleteSelectedAsync()
    {
        var entry = Vault.Selected;
        if (entry == null) return;
        // An entry already in Trash is purged only after confirmation; a live entry goes to Trash
        // without a prompt.
        if (entry.IsDeleted)
        {
            if (await VaultDialogs.ConfirmPurgeAsync(XamlRoot, Vault, entry))
                await Vault.PurgeAsync(entry.Id);
            return;
        }
        await Vault.DeleteEditingAsync(entry.Id);
    }
}
