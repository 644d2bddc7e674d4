/*
 * Drives two separate cards, each with its own timer and stopwatch, polled every 250 ms. The main
 * card shows a notice, a warning or an error. Only a notice runs out: after six seconds it
 * dismisses itself and raises `Dismissed`. The copy card counts its bar down over the given time,
 * then hides without raising `Dismissed`. Showing or hiding one card never touches the other
 * card's timer.
 */
using System;
using System.Diagnostics;
using MelveLia.App.Vault;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MelveLia.App.Views.Controls;

/// <summary>
/// The window's toasts: a notice that may carry an action and goes by itself, a warning that stays, and
/// an error in the danger colour that stays until dismissed; above them a copy with its clipboard countdown,
/// which the status beside it leaves running.
/// </summary>
public sealed partial class ToastHost : UserControl
{
    private static readonly TimeSpan NoticeTime = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(250);

    private readonly DispatcherQueueTimer _timer, _copyTimer;
    private readonly Stopwatch _shown = new(), _copyShown = new();
    private TimeSpan _copyTtl;
    private NoticeAction? _action;

    public ToastHost()
    {
        InitializeComponent();
        // The timers come from the control's `DispatcherQueue`, so their ticks run on the UI
        // thread and may touch the cards directly.
        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = Tick;
        _timer.Tick += (_, _) => OnTick();
        _copyTimer = DispatcherQueue.CreateTimer();
        _copyTimer.Interval = Tick;
        _copyTimer.Tick += (_, _) => OnCopyTick();
    }

    /// <summary>The user closed the toast, took its action, or a notice ran out.</summary>
    public event EventHandler? Dismissed;

    public void ShowCopy(string what, string detail, TimeSpan ttl)
    {
        Paint(CopyCard, CopyText, CopyDetailText, "ToastTextBrush");
        CopyText.Text = what;
        CopyDetailText.Text = detail;
        CountdownBar.Value = 1;
        CopyCard.Visibility = Visibility.Visible;
        _copyTtl = ttl;
        // A new copy restarts the countdown from a full bar, even while an earlier one is still
        // running.
        _copyShown.Restart();
        _copyTimer.Start();
    }

    public void ShowNotice(string message, NoticeAction? action) =>
        Show(message, "ToastTextBrush", action, goesBy: true);

    public void ShowHeld(string message) => Show(message, "WarningBrush", null, goesBy: false);

    public void ShowError(string message) => Show(message, "DangerBrush", null, goesBy: false);

    public void Hide()
    {
        _timer.Stop();
        _action = null;
        Card.Visibility = Visibility.Collapsed;
    }

    private void Show(string message, string textBrush, NoticeAction? action, bool goesBy)
    {
        Paint(Card, MessageText, DetailText, textBrush);
        MessageText.Text = message;
        _action = action;
        // With no action, the button's content becomes null and the button is collapsed.
        ActionButton.Content = action?.Label;
        ActionButton.Visibility = action is null ? Visibility.Collapsed : Visibility.Visible;
        Card.Visibility = Visibility.Visible;

        // The old timer is stopped first, so a warning or error that replaces a notice is not
        // dismissed by the notice's clock.
        _timer.Stop();
        if (!goesBy) return;
        _shown.Restart();
        _timer.Start();
    }

    // The toast's own brushes (AppThemePalette) where the palette has set them.
    private void Paint(Border card, TextBlock message, TextBlock detail, string textBrush)
    {
        if (AppThemePalette.Brush("ToastBrush") is { } ground) card.Background = ground;
        if (AppThemePalette.Brush("ToastBorderBrush") is { } edge) card.BorderBrush = edge;
        if (AppThemePalette.Brush(textBrush) is { } text) message.Foreground = text;
        if (AppThemePalette.Brush("ToastMetaBrush") is { } meta) detail.Foreground = meta;
        if (AppThemePalette.Brush("ToastActionBrush") is { } act) ActionButton.Foreground = act;
    }

    private void OnTick()
    {
        // Elapsed time is measured by the stopwatch and only checked on ticks, so a notice goes up
        // to about one 250 ms tick after six seconds.
        var left = NoticeTime - _shown.Elapsed;
        if (left > TimeSpan.Zero) return;
        Dismiss();
    }

    private void OnCopyTick()
    {
        var left = _copyTtl - _copyShown.Elapsed;
        // Gives the fraction of time left. For example, ttl 10 s and 2.5 s elapsed leave 7.5 s, so
        // the bar is at 0.75. `Math.Max` stops the bar below zero once time has run out.
        CountdownBar.Value = Math.Max(0, left / _copyTtl);
        // The copy card hides quietly; `Dismissed` belongs only to the main card.
        if (left <= TimeSpan.Zero) HideCopy();
    }

    private void HideCopy()
    {
        _copyTimer.Stop();
        CopyCard.Visibility = Visibility.Collapsed;
    }

    private void Dismiss()
    {
        Hide();
        Dismissed?.Invoke(this, EventArgs.Empty);
    }

    private async void Action_Click(object sender, RoutedEventArgs e)
    {
        // The action is read before `Dismiss`, because `Hide` clears `_action`.
        var action = _action;
        Dismiss();
        if (action is null) return;
        // This is an async void handler, so an exception left here would go unhandled on the
        // dispatcher; it is logged instead.
        try { await action.Run(); }
        catch (Exception ex) { AppThemePalette.Log($"toast action {ex.GetType().Name} {ex.Message}"); }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Dismiss();

    private void CloseCopy_Click(object sender, RoutedEventArgs e) => HideCopy();
}
