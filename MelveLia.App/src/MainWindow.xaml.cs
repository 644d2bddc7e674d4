using System;
using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using MelveLia.App.Views;
using MelveLia.App.Vault;
using MelveLia.App.Views.Controls;
using MelveLia.App.Win32;
using MelveLia.Crypto;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Input;
using WinRT.Interop;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;

namespace MelveLia.App;

/// <summary>
/// The app's only window. The page it shows follows the vault's stage, and the
/// chrome that doesn't change with it (caption buttons, toast, push strip) lives
/// here once instead of in every page. Switching stages clears the Frame's back
/// stack, so no stale page stays alive behind the current one.
/// </summary>
public sealed partial class MainWindow : Window
{
    const int MinWidthDips = 720;   // keeps the Passwords heading below it
    const int MinHeightDips = 600;

    const int DefaultWidthDips = 1100;  // the launch size before anything is saved
    const int DefaultHeightDips = 700;

    const double HeadingBelowDips = 720; // below this width the Passwords heading is hidden

    readonly VaultController _vault;
    readonly PageColorBackdrop _backdrop;
    AppView? _shown;
    bool _affinityApplied; // the first activation also reapplies the icon; see OnActivated
    bool _quit;            // DestroyForQuit() has run: let the close through
    bool _updatingTitleBar;

    // The scale the minimum size was set for; a change of scale sets it again.
    double _minSizeScale;

    // A fit moves the window the way any other move does; this keeps one move
    // to one decision instead of a cascade of them.
    bool _fittingToDisplay;

    // The status text and action last shown, so the same status isn't toasted again.
    string? _shownMessage;
    NoticeAction? _shownAction;

    DispatcherQueueTimer? _placementSave;
    bool _placementSaveHooked;

    // Text scale follows the system text size. It's polled: once at activation,
    // and on a slow timer that only runs while the window is visible.
    TextScaleWatch? _textScale;
    DispatcherQueueTimer? _textScalePoll;

    bool _wasUnlocked;
    bool _generatorShowing;

    public MainWindow(VaultController vault)
    {
        _vault = vault;
        InitializeComponent();

        Title = "MelveLia";
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);

        _backdrop = new PageColorBackdrop(AppThemePalette.PageColor(AppThemeSettings.Default.Resolved()));
        // A backdrop that can't be set is logged; the window works without it.
        try
        {
            SystemBackdrop = _backdrop;
        }
        catch (Exception e)
        {
            AppThemePalette.Log($"SystemBackdrop {e.GetType().Name} {e.Message}");
        }

        NativeIcon.ApplyToWindow(this);
        ApplyElementTheme(App.ToElementTheme(AppThemeSettings.Default.Resolved()));

        TryResize();
        TryStyleTitleBar();
        Activated += OnActivated;
        AppWindow.Changed += OnAppWindowChanged;
        ChromeActions.SizeChanged += (_, _) => UpdateTitleBarPadding();
        UpdateTitleBarPadding();

        _vault.StateChanged += OnVaultStateChanged;
        _vault.Copied += OnVaultCopied;
        _vault.GeneratorRequested += OnGeneratorRequested;
        Toast.Dismissed += (_, _) => _vault.DismissStatus();

        try
        {
            _textScale = new TextScaleWatch(DispatcherQueue);
            TextScaleWatch.ScaleChanged += OnTextScaleChanged;
        }
        catch (Exception e)
        {
            AppThemePalette.Log($"TextScaleWatch {e.GetType().Name} {e.Message}");
        }

        // TextScaleWatch.ScaleChanged is static and would keep this window reachable if not
        // unhooked here.
        Closed += (_, _) =>
        {
            _vault.StateChanged -= OnVaultStateChanged;
            _vault.Copied -= OnVaultCopied;
            _vault.GeneratorRequested -= OnGeneratorRequested;
            TextScaleWatch.ScaleChanged -= OnTextScaleChanged;
            _textScalePoll?.Stop();
            _textScale?.Dispose();
        };

        AppWindow.Closing += OnAppWindowClosing;

        if (Content is { } rootContent)
        {
            // With handledEventsToo false, keys a control already handled never reach
            // OnUnclaimedKeyDown.
            rootContent.AddHandler(UIElement.KeyDownEvent,
                new KeyEventHandler(OnUnclaimedKeyDown), handledEventsToo: false);
        }

        SyncFromVault();
    }

    /// <summary>
    /// The Ctrl shortcuts no focused control claimed go to the vault page.
    /// A control that took the key has already marked it handled, and never
    /// reaches this.
    /// </summary>
    void OnUnclaimedKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Ctrl alone - not Ctrl-Shift, and not AltGr, which some keyboards
        // send as Ctrl+Alt and which must stay typeable.
        if (CtrlOnly()
            && RootFrame?.Content is VaultPage page
            && page.RunWindowShortcut(e.Key))
            e.Handled = true;
    }

    internal static bool CtrlOnly()
    {
        static bool Down(VirtualKey key) =>
            Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        // Menu is Alt. Either Windows key also disqualifies, so Win+Ctrl chords pass through.
        return Down(VirtualKey.Control) && !Down(VirtualKey.Shift)
            && !Down(VirtualKey.Menu) && !Down(VirtualKey.LeftWindows)
            && !Down(VirtualKey.RightWindows);
    }

    internal void DestroyForQuit()
    {
        // _quit is set before Close, so OnAppWindowClosing lets this close through instead of
        // hiding to the tray.
        _quit = true;
        Close();
    }

    // Bring the window forward: show and restore it, then try to take the
    // foreground, and if that fails raise it without taking input.
    internal void BringToFront()
    {
        MinimizeIfBehind();
        try
        {
            AppWindow?.Show();
            if (AppWindow?.Presenter is OverlappedPresenter presenter)
                presenter.Restore();
            // Transitions come back on after MinimizeIfBehind or HideToTray turned them off.
            Win32.WindowTransitions.Set(WindowNative.GetWindowHandle(this), true);
        }
        catch (Exception) { } // the foreground attempt below doesn't need Show to have worked

        Activate();
        try
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            ForegroundWindow.TryFocus(hwnd);
            if (!ForegroundWindow.OwnsForeground())
                // Couldn't take the foreground: at least put it on top.
                ForegroundWindow.BringToFrontWithoutFocus(hwnd);
        }
        catch (Exception) { }

        UpdateTitleBarPadding();
        // Padding is set now and again after queued work, since the insets may only settle after
        // the restore.
        DispatcherQueue.TryEnqueue(UpdateTitleBarPadding);
    }

    // A visible window that isn't in the foreground is minimized first, with
    // transitions off, so the restore that follows brings it forward.
    void MinimizeIfBehind()
    {
        try
        {
            if (AppWindow is { IsVisible: true } app
                && app.Presenter is OverlappedPresenter presenter
                && presenter.State != OverlappedPresenterState.Minimized
                // Already the foreground window: nothing to bring forward.
                && !ForegroundWindow.OwnsForeground())
            {
                Win32.WindowTransitions.Set(WindowNative.GetWindowHandle(this), false);
                presenter.Minimize();
            }
        }
        catch (Exception) { }
    }

    void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_quit) return;
        // If hiding throws, the close goes ahead, so the window is never left unable to either
        // close or hide.
        args.Cancel = true;
        try { HideToTray(); }
        catch (Exception) { args.Cancel = false; return; }
        // Hiding locks the vault when the user chose that.
        try { if (AutoLockSettings.Default.LockOnHide) App.Current.LockIfOpen(AutoLockReason.Idle); }
        catch (Exception) { }
    }

    /// <summary>
    /// Hide to the tray: save the placement first, turn transitions off, then
    /// minimize and hide the window.
    /// </summary>
    internal void HideToTray()
    {
        // The pending save is stopped, and placement is saved before Minimize, because
        // SavePlacement skips anything but a restored window.
        _placementSave?.Stop();
        SavePlacement();
        Win32.WindowTransitions.Set(WindowNative.GetWindowHandle(this), false);

        if (AppWindow.Presenter is OverlappedPresenter overlapped)
            overlapped.Minimize();
        AppWindow.Hide();
    }

    void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        // Affinity is reapplied on every activation, including deactivation.
        DisplayAffinity.Apply(this);
        if (!_affinityApplied) { _affinityApplied = true; NativeIcon.ApplyToWindow(this); }
        if (args.WindowActivationState == WindowActivationState.Deactivated)
        {
            // On deactivation, revealed secrets are hidden and nothing else runs.
            SecretsOnScreen.HideAll();
            return;
        }
        PollTextScale();
        ApplyMinimumSize();
        UpdateTitleBarPadding();
        _vault.PullOnForegroundAsync();
        App.Current.Reminders?.RequestRefresh();
        FocusPageInputAfterActivation();
    }

    /// <summary>
    /// After activation, a page that names an input gets focus there through
    /// <see cref="IActivationFocus.FocusPrimaryInput"/>, but only while the
    /// window still holds the foreground.
    /// </summary>
    void FocusPageInputAfterActivation()
    {
        if (RootFrame?.Content is not IActivationFocus page)
            return;
        // Queued so focus moves after activation finishes; the foreground is checked at that
        // point, not now.
        DispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                if (!ForegroundWindow.OwnsForeground())
                    return;
                page.FocusPrimaryInput();
            }
            catch (Exception ex) { AppThemePalette.Log($"focus: {ex.GetType().Name} {ex.Message}"); }
        });
    }

    void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // A size or presenter change may come with a new scale; when the minimum
        // size changes with it, the window is fitted to its display again.
        if (args.DidSizeChange || args.DidPresenterChange)
        {
            // ApplyMinimumSize is true only when the scale changed, so a fit runs only then.
            if (ApplyMinimumSize())
                FitToCurrentDisplay();
            UpdateTitleBarPadding();
        }

        if (args.DidSizeChange || args.DidPositionChange)
            QueuePlacementSave();
    }

    void QueuePlacementSave()
    {
        _placementSave ??= DispatcherQueue.CreateTimer();
        // One-shot: the save runs once after the interval, not on every change event.
        _placementSave.Interval = TimeSpan.FromMilliseconds(700);
        _placementSave.IsRepeating = false;
        if (!_placementSaveHooked)
        {
            _placementSaveHooked = true;
            _placementSave.Tick += (_, _) => SavePlacement();
        }
        _placementSave.Start();
    }

    // ----- Placement ----------------------------------------------------------

    void TryResize()
    {
        try
        {
            ApplyMinimumSize();

            var scale = WindowDpi.ScaleOf(this);
            if (WindowPlacement.Load() is { } saved)
            {
                if (WorkAreaFor(saved) is { } work)
                {
                    var applied = FitAndPlace(saved, work, scale);
                    // A second pass must land where the first did; log it when it doesn't.
                    if (FitAndPlace(saved, work, scale) != applied)
                        AppThemePalette.Log("placement: second pass moved it");
                    return;
                }
            }

            // With no usable saved placement, the default size is centred on the primary work
            // area; at scale 1.5 that is 1650×1050 pixels.
            var primary = DisplayArea.Primary.WorkArea;
            var centred = WindowFit.Centred(
                new(primary.X, primary.Y, primary.Width, primary.Height),
                (int)Math.Round(DefaultWidthDips * scale),
                (int)Math.Round(DefaultHeightDips * scale));
            WindowDpi.PlaceInPixels(AppWindow, new global::Windows.Graphics.RectInt32(
                centred.X, centred.Y, centred.Width, centred.Height));
        }
        catch (Exception) { } // placement is cosmetic; failure keeps the default size
    }

    // The minimum size is set in whole pixels for the window's current scale;
    // returns true when it changed.
    bool ApplyMinimumSize()
    {
        try
        {
            if (AppWindow.Presenter is not OverlappedPresenter overlapped)
                return false;
            var scale = WindowDpi.ScaleOf(this);
            // _minSizeScale starts at 0, so the first call always sets the minimum. At 1.25 it
            // becomes 900×750 pixels.
            if (Math.Abs(scale - _minSizeScale) < 0.001)
                return false;
            _minSizeScale = scale;
            overlapped.PreferredMinimumWidth = (int)Math.Round(MinWidthDips * scale);
            overlapped.PreferredMinimumHeight = (int)Math.Round(MinHeightDips * scale);
            return true;
        }
        catch (Exception) { return false; }
    }

    // Fits a saved rect onto a work area, places the window there, and returns
    // where it went.
    WindowFit.Rect FitAndPlace(WindowPlacement.Rect saved, WindowFit.Rect work, double scale)
    {
        // The width floor is the heading width, 720 DIPs, not MinWidthDips; the height floor is
        // MinHeightDips.
        var fitted = WindowFit.OnWorkArea(
            new(saved.X, saved.Y, saved.Width, saved.Height), work, WindowFrame.InvisibleBorderOf(this),
            (int)Math.Round(HeadingBelowDips * scale),
            (int)Math.Round(MinHeightDips * scale));
        WindowDpi.PlaceInPixels(
            AppWindow, new global::Windows.Graphics.RectInt32(fitted.X, fitted.Y, fitted.Width, fitted.Height));
        return fitted;
    }

    void FitToCurrentDisplay()
    {
        // Placing the window raises AppWindow.Changed, which can lead back here; this flag ends
        // that chain.
        if (_fittingToDisplay)
            return;
        try
        {
            var display = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest);
            if (display is null)
                return;
            var work = display.WorkArea;
            var frame = new WindowFit.Rect(AppWindow.Position.X, AppWindow.Position.Y,
                AppWindow.Size.Width, AppWindow.Size.Height);
            var scale = WindowDpi.ScaleOf(this);
            var fitted = WindowFit.OnWorkArea(frame, new WindowFit.Rect(
                    work.X, work.Y, work.Width, work.Height),
                WindowFrame.InvisibleBorderOf(this),
                (int)Math.Round(HeadingBelowDips * scale),
                (int)Math.Round(MinHeightDips * scale));
            // A window that already fits is not moved, which raises no further change events.
            if (fitted == frame)
                return;
            _fittingToDisplay = true;
            try
            {
                WindowDpi.PlaceInPixels(
                    AppWindow, new global::Windows.Graphics.RectInt32(fitted.X, fitted.Y, fitted.Width, fitted.Height));
            }
            finally { _fittingToDisplay = false; }
        }
        catch (Exception) { } // placement is cosmetic
    }

    /// <summary>The work area of the monitor a saved rect was on, or null when
    /// that monitor isn't there — which is what sends it to the primary instead.</summary>
    static WindowFit.Rect? WorkAreaFor(WindowPlacement.Rect rect)
    {
        try
        {
            // Fallback None gives null for a rect on no current display.
            var area = DisplayArea.GetFromRect(
                new global::Windows.Graphics.RectInt32(rect.X, rect.Y, rect.Width, rect.Height), DisplayAreaFallback.None);
            if (area is null)
                return null;
            var work = area.WorkArea;
            // Edges that only touch do not overlap: a rect ending exactly at the work area's left
            // edge is not on it.
            var overlaps =
                rect.X < work.X + work.Width && rect.Y < work.Y + work.Height
                && rect.X + rect.Width > work.X && rect.Y + rect.Height > work.Y;
            return overlaps ? new WindowFit.Rect(work.X, work.Y, work.Width, work.Height) : null;
        }
        catch (Exception) { return null; }
    }

    void SavePlacement()
    {
        try
        {
            // Only a restored window's bounds are saved; a maximized or minimized
            // one would store the wrong size. The file is left untouched then.
            if (AppWindow.Presenter is not OverlappedPresenter { State: OverlappedPresenterState.Restored })
                return;
            WindowPlacement.Save(new WindowPlacement.Rect(
                AppWindow.Position.X, AppWindow.Position.Y,
                AppWindow.Size.Width, AppWindow.Size.Height));
        }
        catch (Exception) { }
    }

    // ----- Theme --------------------------------------------------------------

    /// <summary>Applies a theme to the window's content, its page, the backdrop,
    /// the icon and the caption buttons.</summary>
    internal void ApplyElementTheme(ElementTheme theme)
    {
        var pageBrush = AppThemePalette.Brush("PageBrush");
        if (Content is FrameworkElement root)
        {
            root.RequestedTheme = theme;
            // The root panel gets the page brush as its background.
            if (root is Panel paint && pageBrush is not null)
                paint.Background = pageBrush;
        }
        // The frame and the page it shows get the theme too.
        if (RootFrame is not null)
        {
            RootFrame.RequestedTheme = theme;
            if (RootFrame.Content as FrameworkElement is { } page)
                AppThemePalette.ApplyTo(page);
        }
        // Any theme but Light, including Default, gets the dark page colour.
        _backdrop.Color = AppThemePalette.PageColor(theme == ElementTheme.Light ? AppThemeKind.Light : AppThemeKind.Dark);
        NativeIcon.ApplyToWindow(this);
        TryStyleTitleBar();
        var paintHex = pageBrush is null ? "null" : $"#{pageBrush.Color.R:X2}{pageBrush.Color.G:X2}{pageBrush.Color.B:X2}";
        AppThemePalette.Log($"window theme={theme} PageBrush={paintHex} ico={NativeIcon.IcoPath() ?? "missing"}");
    }

    void TryStyleTitleBar()
    {
        try
        {
            var bar = AppWindow.TitleBar;
            var fore = AppThemePalette.Brush("FirInkBrush")?.Color ?? Microsoft.UI.Colors.White;
            var hover = AppThemePalette.Brush("HoverBrush")?.Color ?? Microsoft.UI.Colors.Transparent;
            var pressed = AppThemePalette.Brush("ActiveBrush")?.Color ?? Microsoft.UI.Colors.Transparent;
            var inactive = AppThemePalette.Brush("TextTertiaryBrush")?.Color ?? fore;
            bar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
            bar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
            bar.ButtonForegroundColor = fore;
            bar.ButtonHoverBackgroundColor = hover;
            bar.ButtonHoverForegroundColor = fore;
            bar.ButtonPressedBackgroundColor = pressed;
            bar.ButtonPressedForegroundColor = fore;
            bar.ButtonInactiveForegroundColor = inactive;
        }
        catch (Exception) { }
    }

    void UpdateTitleBarPadding()
    {
        // Setting margins can resize ChromeActions, whose SizeChanged calls back into this method.
        if (_updatingTitleBar)
            return;
        _updatingTitleBar = true;
        try
        {
            // These fallbacks are used when the title bar's insets cannot be read.
            double leftInset = 12, rightInset = 140;
            try
            {
                var tb = AppWindow.TitleBar;
                leftInset = Math.Max(tb.LeftInset, 12);
                // The caption buttons own the top-right. Reserve at least their
                // approximate width.
                rightInset = Math.Max(tb.RightInset, 140);
            }
            catch (Exception) { }
            var actionWidth = ChromeActions.ActualWidth;
            // Before the first layout the width reads 0, so 30 is reserved instead.
            if (actionWidth < 1)
                actionWidth = 30;
            ChromeActions.Margin = new Thickness(0, 0, rightInset, 0);
            // For example, a 140 right inset with 30 of actions gives 178 of right padding.
            AppTitleBar.Padding = new Thickness(leftInset, 0, rightInset + actionWidth + 8, 0);

            // Below the heading's width the heading is hidden.
            var tight = false;
            // Size is in pixels. 1000 px at scale 1.5 is about 667 DIPs, below 720, so the heading
            // is hidden.
            try { tight = AppWindow.Size.Width / WindowDpi.ScaleOf(this) < HeadingBelowDips; }
            catch (Exception) { }
            PasswordsHeading.Visibility = tight ? Visibility.Collapsed : Visibility.Visible;
        }
        finally { _updatingTitleBar = false; }
    }

    void OnVaultStateChanged(object? sender, EventArgs e)
    {
        var unlocked = _vault.Unlocked;
        // Dialogs close only on the change from unlocked to locked.
        if (_wasUnlocked && !unlocked)
            // Locking closes any open dialog on the root's XamlRoot.
            LockClosesDialogs.HideOpen(Content?.XamlRoot);
        _wasUnlocked = unlocked;
        SyncFromVault();
    }

    void OnGeneratorRequested(object? sender, EventArgs e) => ShowGenerator(0);

    /// <summary>
    /// The dialog needs a XamlRoot; the window gets one a frame on from the
    /// navigation that hosts its page. A request that can't be shown is
    /// dropped rather than shown later out of nowhere.
    /// </summary>
    void ShowGenerator(int attempt)
    {
        var root = Content?.XamlRoot;
        if (root is null)
        {
            // The request is retried up to 40 times at low priority, then taken so it cannot
            // surface later.
            if (attempt < 40)
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => ShowGenerator(attempt + 1));
            else
                _vault.TakeGeneratorRequest();
            return;
        }
        // The request is taken first, so it is consumed even when a generator is already showing.
        if (!_vault.TakeGeneratorRequest() || _generatorShowing) return;
        // A dialog is already open: a second one on the same root would fail
        // ShowAsync, so the request is dropped.
        if (VisualTreeHelper.GetOpenPopupsForXamlRoot(root)
                .Any(p => p.Child is ContentDialog))
            return;
        _ = ShowGeneratorAsync(root);
    }

    /// <summary>
    /// Shows the generator dialog on the given root; a failure is logged.
    /// </summary>
    async System.Threading.Tasks.Task ShowGeneratorAsync(XamlRoot root)
    {
        // The flag is set before the await, so requests made while the dialog is open are dropped.
        _generatorShowing = true;
        try
        {
            await AppThemePalette.Themed(new GeneratorDialog(true), root).ShowAsync();
        }
        catch (Exception ex) { AppThemePalette.Log($"generator {ex.GetType().Name} {ex.Message}"); }
        finally { _generatorShowing = false; }
    }

    void SyncFromVault()
    {
        if (_shown != _vault.View)
        {
            try
            {
                var pageType = _vault.View switch
                {
                    AppView.Create => typeof(CreateVaultPage),
                    AppView.PasswordsOff => typeof(PasswordsOffPage),
                    AppView.Unlock => typeof(UnlockPage),
                    AppView.Import => typeof(ImportPage),
                    AppView.Edit => typeof(VaultPage),
                    AppView.Settings => typeof(VaultPage),
                    AppView.Organize => typeof(VaultPage),

                    _ => typeof(VaultPage),
                };
                // Edit/Settings/Organize share one page, which isn't navigated to again.
                if (RootFrame.Content?.GetType() != pageType)
                {
                    RootFrame.Navigate(pageType);
                    RootFrame.BackStack.Clear();
                }
                // _shown is set only when navigation did not throw, so the next sync tries again.
                _shown = _vault.View;
            }
            catch (Exception ex) { CrashReport.Show($"navigate {_vault.View}", ex); }
        }

        if (LockButton is not null)
            LockButton.Visibility = _vault.Unlocked ? Visibility.Visible : Visibility.Collapsed;
        if (TitleMark is not null && PasswordsHeading is not null)
        {
            // The heading reads Settings only when passwords are off.
            var settings = _vault.View == AppView.Settings && !App.Current.PasswordsOn;
            TitleMark.Kind = settings ? AppMarkKind.Info : AppMarkKind.Pine;
            PasswordsHeading.Text = settings ? "Settings" : "Passwords";
        }
        ShowPushProgress();
        ShowStatus();
    }

    void ShowPushProgress()
    {
        if (BusyBar is null || SyncStripPanel is null) return;
        var progress = _vault.ImportState;
        var importing = _vault.View == AppView.Import; // the import page carries its own sync strip
        var unlocked = _vault.Unlocked;
        BusyBar.Visibility = SyncStrip.ShowsHairline(_vault.Busy, progress, importing, unlocked)
            ? Visibility.Visible : Visibility.Collapsed;
        if (!SyncStrip.ShowsNarration(progress, importing, unlocked) || progress is not { } shown)
        {
            SyncStripPanel.Visibility = Visibility.Collapsed;
            return;
        }
        SyncStripPanel.Visibility = Visibility.Visible;
        SyncStripHeadline.Text = shown.Headline;
        SyncStripStatus.Text = shown.Status;
        // A step without a known fraction shows as indeterminate.
        SyncStripBar.IsIndeterminate = !shown.IsDeterminate;
        SyncStripBar.Value = shown.Fraction;
        // Stop shows only while the import can be cancelled.
        var canStop = _vault.CanCancelImport;
        SyncStripStopButton.Visibility = canStop ? Visibility.Visible : Visibility.Collapsed;
        SyncStripStopButton.IsEnabled = canStop;
    }

    void SyncStripStop_Click(object sender, RoutedEventArgs e)
    {
        SyncStripStopButton.IsEnabled = false;          // no second click while it stops
        _vault.CancelImportPush();
    }

    void PollTextScale()
    {
        if (_textScale is null)
            return;
        _textScale.Poll();
        var visible = false;
        try { visible = AppWindow?.IsVisible == true; }
        catch (Exception) { }
        if (!visible)
        {
            // A hidden window stops polling; the next activation starts it again.
            _textScalePoll?.Stop();
            return;
        }
        if (_textScalePoll is null)
        {
            _textScalePoll = DispatcherQueue.CreateTimer();
            _textScalePoll.Interval = TimeSpan.FromSeconds(2);
            _textScalePoll.Tick += (_, _) => PollTextScale();
        }
        if (!_textScalePoll.IsRunning)
            _textScalePoll.Start();
    }

    void OnTextScaleChanged(object? sender, EventArgs e)
    {
        try
        {
            // The window's content is rescaled, not the event's sender.
            if (Content is { } root)
                TextScaled.Rescale(root);
        }
        catch (Exception ex) { AppThemePalette.Log($"TextScaled.Rescale {ex.GetType().Name} {ex.Message}"); }
    }

    void OnVaultCopied(object? sender, CopyNotice notice)
    {
        // Seconds are truncated: a 29.9 s lifetime shows "29 s".
        Toast.ShowCopy(notice.What, notice.Title + " · clipboard clears in " + (int)notice.Ttl.TotalSeconds + " s", notice.Ttl);
    }

    void ShowStatus()
    {
        if (Toast is null)
            return;
        var err = _vault.Error;
        var notice = _vault.Notice;
        // An error outranks a warning, and a warning outranks a notice.
        var message = err ?? _vault.Warning ?? notice;
        if (string.IsNullOrEmpty(message))
        {
            // Hide is called once, when a shown status goes away.
            if (_shownMessage != null) { _shownMessage = null; _shownAction = null; Toast.Hide(); }
            return;
        }
        // An action rides only on a notice shown with no error.
        var action = message == notice && string.IsNullOrEmpty(err) ? _vault.NoticeAction : null;
        // The same message with the same action is not toasted twice.
        if (message == _shownMessage && action == _shownAction) return;
        _shownMessage = message; _shownAction = action;
        // An error is a failure, a warning is something the user should know
        // before it becomes one, and a notice may carry an action.
        if (!string.IsNullOrEmpty(err)) Toast.ShowError(err);
        else if (message == _vault.Warning) Toast.ShowHeld(message);
        else Toast.ShowNotice(message, action);
    }

    void Lock_Click(object sender, RoutedEventArgs e) => _vault.Lock();
}
