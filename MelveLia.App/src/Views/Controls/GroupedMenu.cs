/*
 * Builds popup menus as a column of rounded, shadowed cards, one card per group of commands,
 * hosted in a Flyout. Callers add groups with Group, then either take a flyout of their own from
 * Build or rent one from a static pool shared by every instance and keyed by app window. Fill
 * rebuilds the content for each use and records which row takes focus on open. Each flyout's
 * Opened, Closed, Opening and Closing handlers share the state on its Carrier and fade the content
 * in and out. ShowChooser depends on Fill having run first, because it caps the ScrollViewer that
 * Fill stored.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using WinRT;

namespace MelveLia.App.Views.Controls;

internal sealed class GroupedMenu
{
    public const double Gap = 6;
    public const double MinMenuWidth = 216;
    public const double MaxMenuWidth = 320;
    public const double RowHeight = 36;
    public const double CardRadius = 16;
    public const double CardInset = 4;
    public const double CardEdge = 1;
    public const double IconSize = 16;
    public const double IconToLabel = 12;
    public const double FromButton = 4;
    public const double WindowInset = 8;
    public const double PlacementGap = 4;

    /// <summary>
    /// Groups in the order they were added; empty groups are never stored.
    /// </summary>
    private readonly List<IReadOnlyList<MenuCommand>> _groups = [];

    public static readonly TimeSpan Fade = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// Holds every rented (not owned) carrier created so far, shared by all GroupedMenu instances;
    /// Rent picks from here before making a new one.
    /// </summary>
    private static readonly List<Carrier> Carriers = [];

    /// <summary>
    /// Window is the app window id the flyout is bound to; Shown turns true on the first open;
    /// InUse lasts from Rent until Closed; Focus is the row to focus on open; Closed is a callback
    /// that runs once, on the next close.
    /// </summary>
    private sealed class Carrier(Flyout flyout, bool owned)
    {
        public Flyout Flyout { get; } = flyout;
        public bool Owned { get; } = owned;
        public ulong? Window { get; set; }
        public bool Shown { get; set; }
        public bool InUse { get; set; }
        public Button? Focus { get; set; }
        public Action? Closed { get; set; }
    }

    private sealed class MenuStack : StackPanel
    {
        public string? ChooserName { get; init; }

        protected override AutomationPeer OnCreateAutomationPeer() => new MenuStackPeer(this);
    }

    /// <summary>
    /// A chooser menu reports itself as a radio group; any other menu reports as a menu.
    /// </summary>
    private sealed class MenuStackPeer(MenuStack owner) : FrameworkElementAutomationPeer(owner)
    {
        private readonly MenuStack _owner = owner;

        protected override AutomationControlType GetAutomationControlTypeCore()
            => _owner.ChooserName is not null ? AutomationControlType.Group : AutomationControlType.Menu;

        protected override string GetClassNameCore()
            => _owner.ChooserName is not null ? "RadioGroup" : "Menu";

        protected override bool IsControlElementCore() => true;
    }

    public IReadOnlyList<IReadOnlyList<MenuCommand>> Groups => _groups;

    public GroupedMenu Group(params MenuCommand[] commands)
    {
        // OfType drops null entries, so Group(a, null, b) stores [a, b], and a call with no
        // non-null commands adds no group.
        var group = commands.OfType<MenuCommand>().ToList();
        if (group.Count > 0)
        {
            _groups.Add(group);
        }

        return this;
    }

    /// <summary>
    /// Materialises the sequence and goes through the array overload, so the same null filtering
    /// applies.
    /// </summary>
    public GroupedMenu Group(IEnumerable<MenuCommand> commands) => Group(commands.ToArray());

    /// <summary>One card of its own, never rented out to another use.</summary>
    public Flyout Build(
        FlyoutPlacementMode placement = FlyoutPlacementMode.BottomEdgeAlignedLeft,
        string? chooser = null)
    {
        // An owned carrier stays out of the pool, and its Closed handler keeps its content and
        // never clears InUse.
        var carrier = NewCarrier(owned: true);
        Fill(carrier, placement, chooser);
        return carrier.Flyout;
    }

    /// <summary>Rents a card kept for the window the target sits in.</summary>
    public Flyout BuildFor(
        FrameworkElement target,
        FlyoutPlacementMode placement = FlyoutPlacementMode.BottomEdgeAlignedLeft,
        string? chooser = null,
        Action? closed = null)
    {
        // WindowOf yields null when the target has no XamlRoot or island environment.
        return Rent(WindowOf(target.XamlRoot), placement, chooser, closed);
    }

    /// <summary>
    /// The card belongs to the window rather than its button.
    /// </summary>
    public Flyout BuildFor(Window window, FlyoutPlacementMode placement, Action? closed = null)
    {
        return Rent(window.AppWindow.Id.Value, placement, null, closed);
    }

    private Flyout Rent(
        ulong? window,
        FlyoutPlacementMode placement,
        string? chooser,
        Action? closed)
    {
        // A carrier in use is not free, and neither is one bound to another
        // window.
        var carrier = Carriers.FirstOrDefault(c =>
                          !c.Owned && !c.InUse && (c.Window.HasValue ? c.Window == window : !c.Shown))
                      ?? NewCarrier(owned: false);
        // Binds a carrier that has no window yet; a carrier that is already bound only matched if
        // its window equals this one.
        carrier.Window ??= window;
        carrier.InUse = true;
        // Replaces any earlier callback; the Closed handler clears it before invoking, so each
        // callback fires at most once.
        carrier.Closed = closed;
        Fill(carrier, placement, chooser);
        return carrier.Flyout;
    }

    private static ulong? WindowOf(XamlRoot? root)
    {
        return root?.ContentIslandEnvironment?.AppWindowId.Value;
    }

    private static Carrier NewCarrier(bool owned)
    {
        // Built-in open and close animations are off because FadeInAndOut runs its own opacity
        // fade; the popup may extend past the window's root bounds.
        var flyout = new Flyout
        {
            FlyoutPresenterStyle = (Style)Microsoft.UI.Xaml.Application.Current.Resources["GroupedMenuPresenterStyle"],
            AreOpenCloseAnimationsEnabled = false,
            ShouldConstrainToRootBounds = false,
        };

        var carrier = new Carrier(flyout, owned);

        flyout.Opened += (_, _) =>
        {
            carrier.Shown = true;
            // Binds the carrier to the window it first opened in, if Rent had no window to give
            // it.
            carrier.Window ??= WindowOf(flyout.XamlRoot);
            FocusFirst(carrier.Focus);
            Win32.ClosedPopupWindows.NoteShowing();
        };

        flyout.Closed += (_, _) =>
        {
            Win32.ClosedPopupWindows.NoteShowing();
            // Takes and clears the callback first, so one passed to a later Rent while this one
            // runs is not wiped.
            var closed = carrier.Closed;
            carrier.Closed = null;

            // A rented carrier drops its rows and focus target and frees itself for Rent; the
            // callback runs last, after the carrier is already free to rent again.
            if (!carrier.Owned)
            {
                flyout.Content = null;
                carrier.Focus = null;
                carrier.InUse = false;
            }

            ShrinkClosedPopupsSoon();
            closed?.Invoke();
        };

        FadeInAndOut(flyout);
        if (!owned)
        {
            Carriers.Add(carrier);
        }
        return carrier;
    }

    /// <summary>
    /// One timer for the process, created on the first thread that has a dispatcher queue.
    /// </summary>
    private static DispatcherQueueTimer? _shrink;

    /// <summary>
    /// Debounces the call: each close restarts a 250 ms one-shot timer, so a burst of closes leads
    /// to a single Shrink 250 ms after the last one. On a thread without a dispatcher queue it does
    /// nothing.
    /// </summary>
    private static void ShrinkClosedPopupsSoon()
    {
        if (_shrink is null)
        {
            var queue = DispatcherQueue.GetForCurrentThread();
            if (queue is null)
            {
                return;
            }

            _shrink = queue.CreateTimer();
            _shrink.Interval = TimeSpan.FromMilliseconds(250);
            _shrink.IsRepeating = false;
            _shrink.Tick += (_, _) => Win32.ClosedPopupWindows.Shrink();
        }

        _shrink.Stop();
        _shrink.Start();
    }

    /// <summary>Builds the presenter's content for one use of its carrier.</summary>
    private void Fill(Carrier carrier, FlyoutPlacementMode placement, string? chooser)
    {
        var flyout = carrier.Flyout;
        // Tab cycles inside the menu, and the arrow keys move focus between rows.
        var rows = new MenuStack
        {
            ChooserName = chooser,
            Spacing = Gap,
            MinWidth = MinMenuWidth,
            MaxWidth = MaxMenuWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 0),
            XYFocusKeyboardNavigation = XYFocusKeyboardNavigationMode.Enabled,
            TabFocusNavigation = KeyboardNavigationMode.Cycle,
        };

        // Replaces any previous content, so a reused carrier shows only the latest menu.
        flyout.Content = rows;
        flyout.Placement = placement;
        if (chooser is not null)
        {
            AutomationProperties.SetName(rows, chooser);
        }

        Button? first = null;
        Button? firstChecked = null;
        ScrollViewer? scroller = null;
        foreach (var group in _groups)
        {
            var stack = new StackPanel();
            foreach (var command in group)
            {
                var row = Row(command, flyout);
                stack.Children.Add(row);
                // Keeps the earliest enabled row across all groups; for rows that are disabled,
                // enabled, enabled, the second row is kept.
                first ??= command.Enabled ? row : null;
                // Keeps the earliest row that is both enabled and checked.
                firstChecked ??= command is { Enabled: true, Checked: true } ? row : null;
            }

            ClipToCard(stack);
            FrameworkElement element = stack;
            // Chooser groups scroll vertically so that ShowChooser can cap their height.
            if (chooser is not null)
            {
                scroller = new ScrollViewer
                {
                    Content = stack,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                };
                element = scroller;
            }

            // The Z translation of 32 gives the ThemeShadow a depth to cast from.
            rows.Children.Add(new Border
            {
                Background = AppThemePalette.Brush("CardRaisedBrush"),
                BorderBrush = AppThemePalette.MenuEdgeBrush(),
                BorderThickness = new Thickness(CardEdge),
                CornerRadius = new CornerRadius(CardRadius),
                Padding = new Thickness(0, CardInset, 0, CardInset),
                Child = element,
                Shadow = new ThemeShadow(),
                Translation = new System.Numerics.Vector3(0, 0, 32),
            });
        }

        // A chooser focuses its checked option, or else the first enabled row; a plain menu
        // focuses the first enabled row. If no row is enabled this is null and FocusFirst does
        // nothing.
        carrier.Focus = chooser is not null ? firstChecked ?? first : first;
        // Only the last group's scroller is kept; it is null for a plain menu, a case that
        // ShowChooser checks for.
        _scroller = scroller;
    }

    private ScrollViewer? _scroller;

    /// <summary>
    /// Opens the flyout beside the target's right edge. It asks MenuPlacement for the scaled row
    /// height times the total number of commands, plus a margin. With an unscaled row height of 36
    /// and 5 commands, the request is 180 + 10 = 190. If Place returns a cap, the scroller shrinks
    /// to that cap minus 10, but never below one row. The vertical position is converted back to
    /// the target's own coordinates. A target without a XamlRoot is shown with the placement alone.
    /// </summary>
    public void ShowChooser(Flyout flyout, FrameworkElement target)
    {
        var options = new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        if (target.XamlRoot is { } root)
        {
            var at = target.TransformToVisual(null).TransformPoint(new Point(0, 0));
            var natural = TextScaled.Scale(RowHeight) * _groups.Sum(g => g.Count);
            const double lost = 10;
            var placed = MenuPlacement.Place(at.Y, at.Y + target.ActualHeight, root.Size.Height, natural + lost);
            if (placed.Cap is { } height && _scroller is not null)
            {
                _scroller.MaxHeight = Math.Max(TextScaled.Scale(RowHeight), height - lost);
            }

            options.Position = new Point(target.ActualWidth, placed.Top - at.Y);
        }

        flyout.ShowAt(target, options);
    }

    /// <summary>
    /// Focuses at once when the row is already in a live tree and takes focus. Otherwise it waits
    /// for one Loaded event and unsubscribes, so later reloads do not pull focus back.
    /// </summary>
    private static void FocusFirst(Button? row)
    {
        if (row is null || (row.XamlRoot is not null && row.Focus(FocusState.Programmatic)))
        {
            return;
        }

        row.Loaded += Focus;
        return;

        void Focus(object sender, RoutedEventArgs args)
        {
            row.Loaded -= Focus;
            row.Focus(FocusState.Programmatic);
        }
    }

    private static Button Row(MenuCommand command, Flyout flyout)
    {
        // Disabled wins over danger: a disabled danger command gets the tertiary brush for both
        // label and icon.
        var label = command is { Enabled: false } ? "TextTertiaryBrush"
                    : command is { Danger: true } ? "DangerBrush"
                    : "FirInkBrush";
        var icon = command is { Enabled: false } ? "TextTertiaryBrush"
                    : command is { Danger: true } ? "DangerBrush"
                    : "PineBrush";
        // With no icon, column 0 stays empty and no column spacing is added, so the label starts
        // at the left edge.
        var hasIcon = command.Icon != "";
        var content = new Grid { ColumnSpacing = hasIcon ? IconToLabel : 0 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        if (hasIcon)
        {
            content.Children.Add(new DkIcon
            {
                Icon = command.Icon,
                IsOn = command.IconOn,
                Size = IconSize,
                Foreground = AppThemePalette.Brush(icon),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }

        var text = new TextBlock
        {
            Text = command.Label,
            Foreground = AppThemePalette.Brush(label),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(text, 1);
        content.Children.Add(text);

        // Checked wins over trailing text, so a checked row that also has trailing text shows only
        // the check mark.
        FrameworkElement? trail = command switch
        {
            { Checked: true } => new DkIcon { Icon = "Check", Size = IconSize },
            _ when !string.IsNullOrEmpty(command.Trailing) =>
                new TextBlock { Text = command.Trailing!, TextWrapping = TextWrapping.Wrap },
            _ => null,
        };
        if (trail is not null)
        {
            trail.Margin = new Thickness(24, 0, 0, 0);
            trail.VerticalAlignment = VerticalAlignment.Center;
            var tint = AppThemePalette.Brush(command.Enabled ? "TextSecondaryBrush" : "TextTertiaryBrush");
            switch (trail)
            {
                case DkIcon mark:
                    mark.Foreground = tint;
                    break;
                case TextBlock words:
                    words.Foreground = tint;
                    break;
            }
            Grid.SetColumn(trail, 2);
            content.Children.Add(trail);
        }

        // Choice commands become radio-style rows; all other commands become menu items.
        var row = command.Choice
            ? new ChoiceRow { IsChecked = command.Checked }
            : (Button)new MenuRow();

        row.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["GroupedMenuRowStyle"];
        row.Content = content;
        row.IsEnabled = command.Enabled;
        // Uses the same scaled row height that ShowChooser assumes when it estimates the menu's
        // height.
        row.MinHeight = TextScaled.Scale(RowHeight);
        AutomationProperties.SetName(row, command.Label);
        // Trailing text is exposed as an accelerator key only when it is actually shown, that is
        // when the row is not checked.
        if (command.Checked)
        {
            AutomationProperties.SetItemStatus(row, "Current");
        }
        else if (!string.IsNullOrEmpty(command.Trailing))
        {
            AutomationProperties.SetAcceleratorKey(row, command.Trailing);
        }

        if (command.AutomationId is { Length: > 0 } id)
        {
            AutomationProperties.SetAutomationId(row, id);
        }

        // Hides first, which starts the fade-out, and then runs the command.
        row.Click += (_, _) =>
        {
            flyout.Hide();
            command.Invoke();
        };
        return row;
    }

    /// <summary>
    /// Rebuilds the clip on every size change. The clip reaches CardInset above and below the rows
    /// to cover the border's padding. Its radius is 16 − 1 = 15, so it fits inside the one-pixel
    /// edge.
    /// </summary>
    private static void ClipToCard(FrameworkElement rows)
    {
        rows.SizeChanged += (_, _) =>
        {
            var visual = ElementCompositionPreview.GetElementVisual(rows);
            var compositor = visual.Compositor;
            var rect = compositor.CreateRoundedRectangleGeometry();
            rect.Offset = new System.Numerics.Vector2(0, (float)-CardInset);
            rect.Size = new System.Numerics.Vector2((float)rows.ActualWidth, (float)(rows.ActualHeight + CardInset * 2));
            rect.CornerRadius = new System.Numerics.Vector2((float)(CardRadius - CardEdge));
            visual.Clip = compositor.CreateGeometricClip(rect);
        };
    }

    // The card fades in where it opens and fades to nothing where it closes.
    private static void FadeInAndOut(Flyout flyout)
    {
        // Flags captured per flyout and shared by both handlers; Opening resets them for each
        // showing.
        var letClose = false;
        var fadingOut = false;

        flyout.Opening += (_, _) =>
        {
            letClose = false;
            fadingOut = false;
            if (flyout.Content is not { } target)
            {
                return;
            }

            // Starts the new content fully transparent and fades it to opaque.
            target.Opacity = 0;
            Animate(target, 1, null);
        };

        flyout.Closing += (_, e) =>
        {
            if (letClose || flyout.Content is not { } target)
            {
                return;
            }

            // The first Closing is cancelled and starts a fade to 0. Closings that arrive during
            // the fade are also cancelled, without restarting it. When the fade ends, letClose
            // lets the Hide call close the flyout for real.
            e.Cancel = true;
            if (fadingOut)
            {
                return;
            }

            fadingOut = true;
            Animate(target, 0, () =>
            {
                letClose = true;
                flyout.Hide();
            });
        };
    }

    /// <summary>
    /// Runs a Fade-length opacity storyboard; done, if given, runs when it completes.
    /// </summary>
    private static void Animate(UIElement target, double to, Action? done)
    {
        var animation = new DoubleAnimation { To = to, Duration = Fade };
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, "Opacity");
        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        if (done is not null)
        {
            storyboard.Completed += (_, _) => done();
        }

        storyboard.Begin();
    }

}
