using System;
using MelveLia.App.Views.Controls;
using MelveLia.Crypto;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace MelveLia.App.Views.Panes;

// A boxless settings line: label and an optional caption on the left, and on the right either
// a picker chip or the toggle that the same kind of setting would use. The caption steals the
// room a wide control wants, so once the two stop fitting side by side the control drops under
// the text and lines up at its left edge; it comes back up only when there would be real slack beside it.
[ContentProperty(Name = nameof(Action))]
public sealed partial class SettingsRow : UserControl
{
    // The width the control wanted while it sat beside the text; once it is below, its measured
    // width no longer says how much room it would need to go back up.
    double _actionWidth;

    // Tokens of the callbacks registered on the current caption, so they can be removed when it is replaced.
    long _statusVisibilityToken;
    long _statusTextToken;

    Chooser _chooser;
    DispatcherQueueTimer _flash;

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title),
        typeof(string), typeof(SettingsRow), new PropertyMetadata("", OnTitleChanged));

    public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(nameof(Description),
        typeof(string), typeof(SettingsRow), new PropertyMetadata("", OnDescriptionChanged));

    public static readonly DependencyProperty ActionProperty = DependencyProperty.Register(nameof(Action),
        typeof(object), typeof(SettingsRow), new PropertyMetadata(null, OnActionChanged));

    public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(nameof(Status),
        typeof(UIElement), typeof(SettingsRow), new PropertyMetadata(null, OnStatusChanged));

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value),
        typeof(UIElement), typeof(SettingsRow), new PropertyMetadata(null, OnValueChanged));

    public static readonly DependencyProperty ActionBelowProperty = DependencyProperty.Register(nameof(ActionBelow),
        typeof(bool), typeof(SettingsRow), new PropertyMetadata(false, OnActionBelowChanged));

    public SettingsRow()
    {
        InitializeComponent();
        // Sets the starting layout. Action is still null here, so the control host is collapsed
        // and the text spans both columns.
        SetStacked(false);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public object Action
    {
        get => GetValue(ActionProperty);
        set => SetValue(ActionProperty, value);
    }

    public UIElement Status
    {
        get => (UIElement)GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    public UIElement Value
    {
        get => (UIElement)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public bool ActionBelow
    {
        get => (bool)GetValue(ActionBelowProperty);
        set => SetValue(ActionBelowProperty, value);
    }

    void Row_SizeChanged(object sender, SizeChangedEventArgs e) => Reflow(e.NewSize.Width);
    /// <summary>
    /// The row's own width has not changed here, so its current width is used while the control's
    /// new desired width is picked up.
    /// </summary>
    void Action_SizeChanged(object sender, SizeChangedEventArgs e) => Reflow(ActualWidth);

    void Reflow(double available)
    {
        if (ActionBelow)
            return; // the caller chose where the control goes, and the layout never changes it

        // The grid row is the only record of the current side; SetStacked is what changes it.
        var stacked = Grid.GetRow(ActionHost) == 1;
        // This must run before ShouldStack so that a control just measured beside the text is
        // judged by its new width.
        _actionWidth = SettingsRowLayout.RememberedActionWidth(_actionWidth, ActionHost.DesiredSize.Width, stacked);
        var next = SettingsRowLayout.ShouldStack(available, RowGrid.ColumnDefinitions[0].MinWidth,
            RowGrid.ColumnSpacing, _actionWidth, stacked);
        if (next != stacked)
            SetStacked(next);
    }

    void SetStacked(bool stacked)
    {
        if (stacked)
        {
            Grid.SetRow(ActionHost, 1);
            Grid.SetColumn(ActionHost, 0);
            Grid.SetColumnSpan(ActionHost, 2);
            Grid.SetColumnSpan(TextPanel, 2);
            ActionHost.Margin = new Thickness(0, 10, 0, 0);

            // At the left under the text at the width it wants; a control placed below on purpose stretches.
            ActionHost.HorizontalAlignment = ActionBelow ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
        }
        else
        {
            Grid.SetRow(ActionHost, 0);
            Grid.SetColumn(ActionHost, 1);
            Grid.SetColumnSpan(ActionHost, 1);

            // A row with nothing wanting the width lets the text start again, or it would
            // keep truncating for a control that is no longer there.
            Grid.SetColumnSpan(TextPanel, Action is null ? 2 : 1);
            ActionHost.Margin = new Thickness(0);
            ActionHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        }

        ActionHost.Visibility = Action is null ? Visibility.Collapsed : Visibility.Visible;
    }

    // The caption is shown only while it is visible and, for a text caption, not empty; it is
    // watched so that the row follows later changes to either.
    static void OnStatusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not SettingsRow row || row.StatusHost is null)
            return;

        // The previous caption goes unwatched, or its later changes would still
        // decide whether this row shows its caption.
        row.UnwatchStatus(e.OldValue as UIElement);
        row.StatusHost.Content = e.NewValue;
        if (e.NewValue is UIElement element)
        {
            row._statusVisibilityToken = element.RegisterPropertyChangedCallback(
                UIElement.VisibilityProperty, (_, _) => row.ShowStatus());
            if (element is TextBlock text)
                row._statusTextToken = text.RegisterPropertyChangedCallback(
                    TextBlock.TextProperty, (_, _) => row.ShowStatus());
        }

        row.ShowStatus();
    }

    // Removes the callbacks this row registered on a caption that is being replaced.
    void UnwatchStatus(UIElement old)
    {
        if (old is null)
            return;

        // Only one pair of tokens is kept, which holds because only the current caption is ever
        // watched. The text token is used only when the old caption is a TextBlock.
        old.UnregisterPropertyChangedCallback(UIElement.VisibilityProperty, _statusVisibilityToken);
        if (old is TextBlock text)
            text.UnregisterPropertyChangedCallback(TextBlock.TextProperty, _statusTextToken);
    }

    void ShowStatus()
    {
        var element = Status;
        // A null caption, a hidden one, or a TextBlock with no text keeps the host collapsed.
        var shown = element is { Visibility: Visibility.Visible } && element is not TextBlock { Text.Length: 0 };
        StatusHost.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
    }

    static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not SettingsRow row || row.ValueHost is null)
            return;

        row.ValueHost.Content = e.NewValue;
        // A null value collapses its host so it takes no room in the row.
        row.ValueHost.Visibility = e.NewValue is null ? Visibility.Collapsed : Visibility.Visible;
    }

    static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SettingsRow row && row.TitleText is not null)
            row.TitleText.Text = e.NewValue as string ?? "";
    }

    static void OnDescriptionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not SettingsRow row || row.DescriptionText is null)
            return;

        var text = e.NewValue as string ?? "";
        row.DescriptionText.Text = ShortcutText.NoBreak(text);
        // Visibility follows the text as given, before NoBreak is applied.
        row.DescriptionText.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    static void OnActionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not SettingsRow row || row.ActionHost is null)
            return;

        row.ActionHost.Content = e.NewValue;
        // Any other kind of control clears the chip, so hover and tap fall back to doing nothing.
        row._chooser = e.NewValue as Chooser;
        if (row._chooser is not null)
            row._chooser.InRow = true;

        // A new control has no width of its own yet; the old one's would put it on the wrong side.
        row._actionWidth = 0;
        // A control placed below on purpose goes there at once. Any other control starts beside
        // the text, and Reflow moves it once it has a measured width.
        row.SetStacked(row.ActionBelow);
    }

    static void OnActionBelowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not SettingsRow row || row.ActionHost is null)
            return;

        // The width recorded before the switch no longer applies, so the next measurement beside
        // the text sets it again.
        row._actionWidth = 0;
        row.SetStacked((bool)e.NewValue);
    }

    // A row holding a chip acts as the chip: hovering the row lights the chip, and tapping
    // anywhere else on the row opens it.
    void Row_PointerEntered(object sender, PointerRoutedEventArgs e) => SetHot(true);
    void Row_PointerExited(object sender, PointerRoutedEventArgs e) => SetHot(false);

    void SetHot(bool hot)
    {
        // A row without a chip, or with a disabled one, shows no hover.
        if (_chooser is null || !_chooser.IsEnabled)
            return;

        // The fill sits behind the chip, so the chip's own surface still shows.
        HoverFill.Background = hot ? AppThemePalette.Brush("HoverBrush") : null;
        _chooser.SetHot(hot);
    }

    void Row_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // A tap on the chip itself is left to the chip; opening it here as well would act on the
        // same tap twice.
        if (_chooser is null || Within(e.OriginalSource as DependencyObject, _chooser))
            return;

        // Marking the tap handled keeps parents of the row from acting on it too.
        e.Handled = true;
        _chooser.Open();
    }

    static bool Within(DependencyObject element, DependencyObject ancestor)
    {
        // A source that is null or not a DependencyObject never matches, so the tap opens the
        // chip.
        for (var node = element; node is not null; node = VisualTreeHelper.GetParent(node))
            if (ReferenceEquals(node, ancestor))
                return true;

        return false;
    }

    // Briefly highlights the row, then clears the highlight again.
    public void Flash()
    {
        if (!Application.Current.Resources.TryGetValue("ActiveBrush", out var brush))
            return;

        RowGrid.Background = brush as Brush;
        // Stopping the previous timer keeps its tick from clearing a newer flash early.
        _flash?.Stop();
        _flash = DispatcherQueue.CreateTimer();
        _flash.Interval = TimeSpan.FromMilliseconds(1600);
        _flash.IsRepeating = false;
        // Clearing the value, rather than setting null, lets the background fall back to whatever
        // the template or style gives it.
        _flash.Tick += (_, _) => RowGrid.ClearValue(Grid.BackgroundProperty);
        _flash.Start();
    }
}

/// <summary>
/// Pure width arithmetic for SettingsRow, kept apart from the controls.
/// </summary>
public static class SettingsRowLayout
{
    // How much width to give back before the control goes back up, so the layout does not
    // flip back and forth at the threshold.
    public const double Regain = 24;

    // An unmeasured control measures zero width, and a zero recorded now would still be zero next
    // layout pass; only a measurement taken while the control sits beside the text stands for
    // what it wants.
    public static double RememberedActionWidth(double remembered, double measured, bool isStacked) =>
        !isStacked && measured > 0 ? measured : remembered;

    // The width left after the leading column and the spacing; a width that is not known yet
    // passes through unchanged.
    public static double AfterLeadingColumn(double available, double leadingWidth, double columnSpacing) =>
        available <= 0 ? available : available - leadingWidth - columnSpacing;

    public static bool ShouldStack(double available, double textFloor, double columnSpacing, double actionWidth,
        bool wasStacked)
    {
        // A zero width here means nothing had been measured, not that the gap is zero wide, and
        // an unknown width stays where it was.
        if (available <= 0 || actionWidth <= 0)
            return wasStacked;

        // The narrowest row that still fits the text beside the control.
        var needed = textFloor + columnSpacing + actionWidth;
        // Hysteresis: with a text floor of 200, spacing 12 and a control 150 wide, needed is 362.
        // Beside the text, the control stays up while 363 or more is available and drops at 362 or
        // less. Once below, it comes back only at 386, so a width between 362 and 386 keeps
        // whichever side it is already on.
        return wasStacked ? available < needed + Regain : available <= needed;
    }
}
