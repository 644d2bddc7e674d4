/*
 * Shows a borderless, always-on-top list of entries to auto-type into a target window, and reports
 * the user's choice through the Picked or Cancelled event. The caller builds it with the items and
 * labels, can center it with PlaceOver, and shows it with ActivateInFront. The search box filters
 * by title or subtitle. Up/Down move the selection, and Enter or a click completes it; holding
 * Ctrl sets PasswordOnly. Any key press, pointer move or press, search edit or selection change
 * restarts a 30-second idle timer, whose expiry closes the window with TimedOut set. The _picked
 * and _dismissed flags are read by the Closed handler, so closing after a pick or Dismiss raises
 * no Cancelled, while Escape, the close button and the timeout do raise it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text;
using MelveLia.App.Win32;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using WinRT.Interop;

namespace MelveLia.App.Views;

/// <summary>
/// One list row; PillVisibility is the only mutable, bindable member, and the picker sets it from
/// the current selection.
/// </summary>
public sealed class AutoTypePickItem : System.ComponentModel.INotifyPropertyChanged
{
    private Visibility _pillVisibility = Visibility.Collapsed;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Subtitle { get; init; }

    public Visibility PillVisibility
    {
        get => _pillVisibility;
        // Raises PropertyChanged only on an actual change, so MarkSelected can reassign every row
        // on each selection without notifying unchanged ones.
        set
        {
            if (_pillVisibility == value)
            {
                return;
            }

            _pillVisibility = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PillVisibility)));
        }
    }
}

/// <summary>
/// Result of a completed pick: the chosen row's Id and whether Ctrl was held at that moment.
/// </summary>
public sealed record AutoTypePick(string Id, bool PasswordOnly);

public sealed partial class AutoTypePickerWindow : Window
{
    private const int Width = 520;
    /// <summary>
    /// Idle window in milliseconds (30 s) before the picker closes itself as timed out.
    /// </summary>
    private const int IdleTimeoutMs = 30000;

    /// <summary>
    /// Full unfiltered item list; searches filter from it, and MarkSelected walks it so rows hidden
    /// by a filter also lose their pill.
    /// </summary>
    private readonly IReadOnlyList<AutoTypePickItem> _all;
    private readonly bool _preselect;
    private PageColorBackdrop? _backdrop;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _idle;
    /// <summary>
    /// Set once a pick completes; together with _dismissed it keeps the Closed handler from raising
    /// Cancelled.
    /// </summary>
    private bool _picked;
    private bool _dismissed;
    /// <summary>
    /// Last requested height in DIPs, kept so PlaceOver can reapply the size before centering; zero
    /// means TrySize failed before setting it.
    /// </summary>
    private int _height;

    public AutoTypePickerWindow(string targetTitle, string note, string sequence,
        IReadOnlyList<AutoTypePickItem> items, bool preselect)
    {
        _all = items;
        _preselect = preselect;
        InitializeComponent();
        DisplayAffinity.Apply(this);
        Title = "Auto-Type";
        AppThemePalette.ApplyTo(Root);
        Root.Background = AppThemePalette.Brush("CardBrush");
        try
        {
            // If the backdrop cannot be created, the window keeps its default backdrop, _backdrop
            // stays null, and ApplyTheme skips the backdrop color.
            SystemBackdrop = new PageColorBackdrop(AppThemePalette.PageColor(MelveLia.Crypto.AppThemeSettings.Default.Resolved()));
        }
        catch (Exception)
        {
        }
        NativeIcon.ApplyToWindow(this);
        _backdrop = SystemBackdrop as PageColorBackdrop;
        TargetRun.Text = Truncate(targetTitle, 48);
        SubText.Text = note;
        SequenceText.Text = sequence;
        TrySize(items.Count);
        // The single exit path: every close, whether by timeout, Escape, button, pick or Dismiss,
        // passes through here and stops the idle timer.
        Closed += (_, _) =>
        {
            _idle?.Stop();
            _idle = null;
            if (!_picked && !_dismissed)
            {
                Cancelled?.Invoke(this, EventArgs.Empty);
            }
        };
        Bind(items, preselect);

        // Escape has nowhere else to go — the search box owns the caret.
        Root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        var escape = new KeyboardAccelerator { Key = VirtualKey.Escape };
        escape.Invoked += (_, args) => { args.Handled = true; Close(); };
        Root.KeyboardAccelerators.Add(escape);

        // Focus goes to the search box on each activation, so typing filters at once.
        Activated += delegate { SearchBox.Focus(FocusState.Programmatic); };

        ArmIdleTimeout();
    }

    /// <summary>
    /// Reapplies palette and card brush after a theme change; the backdrop color is updated in
    /// place only when a PageColorBackdrop was installed.
    /// </summary>
    public void ApplyTheme()
    {
        AppThemePalette.ApplyTo(Root);
        Root.Background = AppThemePalette.Brush("CardBrush");
        if (_backdrop is not null)
        {
            _backdrop.Color = AppThemePalette.PageColor(MelveLia.Crypto.AppThemeSettings.Default.Resolved());
        }
    }

    public event EventHandler<AutoTypePick>? Picked;
    public event EventHandler? Cancelled;

    /// <summary>
    /// True only when the idle timer closed the window; that close still raises Cancelled.
    /// </summary>
    public bool TimedOut { get; private set; }

    /// <summary>
    /// Closes the picker without raising <see cref="Cancelled"/>.
    /// </summary>
    public void Dismiss()
    {
        _dismissed = true;
        Close();
    }

    /// <summary>
    /// Activates the picker and, if it did not end up owning the foreground, pulls it to the
    /// front with the window transition animation disabled.
    /// </summary>
    public void ActivateInFront()
    {
        Activate();
        // Queued at low priority so the check runs after activation has been processed, and
        // skipped if the picker already finished or holds the foreground.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            if (_picked || _dismissed || ForegroundWindow.OwnsForeground())
            {
                return;
            }

            try
            {
                var hwnd = WindowNative.GetWindowHandle(this);
                WindowTransitions.Set(hwnd, false);
                ForegroundWindow.RestoreIntoForeground(hwnd);
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>
    /// Centers the picker over the visible frame of <paramref name="target"/>, or over the work
    /// area of its display when that frame cannot be read.
    /// </summary>
    public void PlaceOver(IntPtr target)
    {
        try
        {
            var area = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(
                Microsoft.UI.Win32Interop.GetWindowIdFromWindow(target),
                Microsoft.UI.Windowing.DisplayAreaFallback.Nearest);
            var display = new Vault.WindowFit.Rect(area.WorkArea.X, area.WorkArea.Y,
                area.WorkArea.Width, area.WorkArea.Height);
            // A minimized, invalid or unreadable target falls back to the display's work area, so
            // the picker centers on the screen instead.
            var anchorRect = Win32.WindowFrame.VisibleBoundsOf(target) ?? display;
            // The second pass reapplies the DIP size after the first move and centers again using
            // the size read at that point.
            for (var pass = 0; pass < 2; pass++)
            {
                if (_height > 0)
                {
                    WindowDpi.ResizeInDips(this, AppWindow, Width, _height);
                }

                var size = AppWindow.Size;
                var position = Vault.WindowFit.CenteredOver(anchorRect, display, size.Width, size.Height);
                AppWindow.Move(new Windows.Graphics.PointInt32(position.X, position.Y));
            }
        }
        catch (Exception)
        {
        }
    }

    private void TrySize(int rows)
    {
        try
        {
            // Height grows 46 DIPs per row, clamped to 1–8 rows: 3 rows gives 114 + 138 + 44 =
            // 296; 0 rows counts as 1 (204); 20 rows counts as 8 (526).
            _height = 114 + Math.Clamp(rows, 1, 8) * 46 + 44;
            WindowDpi.ResizeInDips(this, AppWindow, Width, _height);

            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.SetBorderAndTitleBar(false, false);
                // Any failure while sizing or configuring the presenter is swallowed, leaving the
                // window at whatever size and chrome it already has.
                presenter.IsAlwaysOnTop = true;
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
            }
        }
        catch (Exception)
        {
        }
    }

    private void ArmIdleTimeout()
    {
        _idle = DispatcherQueue.CreateTimer();
        _idle.Interval = TimeSpan.FromMilliseconds(IdleTimeoutMs);
        _idle.IsRepeating = false;
        // One-shot tick: marks the timeout and closes, and the Closed handler then raises
        // Cancelled because nothing was picked.
        _idle.Tick += (_, _) =>
        {
            _idle?.Stop();
            TimedOut = true;
            Close();
        };

        // Registered with handledEventsToo, so keys and pointer input already handled by the list
        // or search box still restart the timer.
        Root.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, _) => Touch()), true);
        Root.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler((_, _) => Touch()), true);
        Root.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => Touch()), true);
        Touch();
    }

    /// <summary>
    /// Restarts the countdown from the full interval; after Closed clears _idle it does nothing.
    /// </summary>
    private void Touch()
    {
        if (_idle is null)
        {
            return;
        }

        _idle.Stop();
        _idle.Start();
    }

    private void Bind(IReadOnlyList<AutoTypePickItem> items, bool preselect)
    {
        EntryList.ItemsSource = items;
        // Selects the first row only when asked to and the list is non-empty; -1 leaves nothing
        // selected.
        EntryList.SelectedIndex = preselect && items.Count > 0 ? 0 : -1;
        MarkSelected();
    }

    /// <summary>
    /// Shows the pill on the selected row alone, comparing by reference against the full list.
    /// </summary>
    private void MarkSelected()
    {
        foreach (var item in _all)
        {
            item.PillVisibility = ReferenceEquals(item, EntryList.SelectedItem)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    private void List_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        Touch();
        MarkSelected();
    }

    private void Search_Changed(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
    {
        Touch();
        // An all-whitespace query counts as empty and restores the full list with the
        // constructor's preselect choice.
        var q = SearchBox.Text.Trim();
        if (q.Length == 0)
        {
            Bind(_all, _preselect);
            return;
        }

        // A non-empty filter always preselects its first match, so Enter right after typing picks
        // it; no match leaves the list empty and unselected.
        Bind(_all.Where(i => i.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                             || i.Subtitle.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList(), true);
    }

    private static bool CtrlDown()
    {
        // Reads the live Ctrl state when the pick happens, not when the key event began.
        return Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
    }

    private void List_ItemClick(object sender, Microsoft.UI.Xaml.Controls.ItemClickEventArgs e)
    {
        if (e.ClickedItem is AutoTypePickItem item)
        {
            Complete(item.Id, CtrlDown());
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Root_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }

        // With nothing selected (-1), Down goes to 0, and Up is clamped to 0 as well.
        if (e.Key is VirtualKey.Up or VirtualKey.Down && EntryList.Items.Count > 0)
        {
            e.Handled = true;
            var delta = e.Key == VirtualKey.Down ? 1 : -1;
            EntryList.SelectedIndex = Math.Clamp(EntryList.SelectedIndex + delta, 0, EntryList.Items.Count - 1);
            EntryList.ScrollIntoView(EntryList.SelectedItem);
            EntryList.Focus(FocusState.Keyboard);
            return;
        }

        if (e.Key == VirtualKey.Enter && EntryList.SelectedItem is AutoTypePickItem item)
        {
            e.Handled = true;
            Complete(item.Id, CtrlDown());
        }
    }

    private void Complete(string id, bool passwordOnly)
    {
        // Makes completion one-shot, so a click and an Enter on the same row cannot raise Picked
        // twice.
        if (_picked)
        {
            return;
        }

        // Set before Picked and Close so the Closed handler sees a completed pick and raises no
        // Cancelled.
        _picked = true;
        Picked?.Invoke(this, new AutoTypePick(id, passwordOnly));
        Close();
    }

    /// <summary>
    /// Makes a single-line label with at most max visible characters plus an ellipsis; null, empty,
    /// or only control/format characters gives "this window".
    /// </summary>
    private static string Truncate(string value, int max)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "this window";
        }

        var builder = new StringBuilder(Math.Min(value.Length, max) + 1);
        var clipped = false;
        foreach (var ch in value)
        {
            // Control and format characters (bidi overrides among them) are left out of the label.
            var category = char.GetUnicodeCategory(ch);
            if (category is System.Globalization.UnicodeCategory.Control
                or System.Globalization.UnicodeCategory.Format)
            {
                continue;
            }

            // The cap is checked only when another visible character remains, so a 48-character
            // title stays unclipped while a 49-character one becomes 48 characters plus '…'.
            if (builder.Length == max) { clipped = true; break; }
            builder.Append(ch);
        }

        if (builder.Length == 0) return "this window";
        return clipped ? builder.Append('…').ToString() : builder.ToString();
    }
}
