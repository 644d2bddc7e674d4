using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MelveLia.App;

// While a bordered field holds focus, its frame takes the accent brush and the
// border doubles in width. When focus leaves, the frame returns to the edge
// brush at single width. The behaviour is attached to the field's Border, so
// every edit field that sets it behaves the same way.
//
// Padding is reduced by the amount the border grows, so the content does not
// shift.
public static class FieldFrame
{
    public static readonly DependencyProperty FieldProperty =
        DependencyProperty.RegisterAttached("Field", typeof(Control), typeof(FieldFrame),
            new PropertyMetadata(null, OnFieldChanged));

    private static readonly DependencyProperty CardProperty =
        DependencyProperty.RegisterAttached("Card", typeof(Border), typeof(FieldFrame),
            new PropertyMetadata(null));

    public static Control? GetField(Border card) => (Control?)card.GetValue(FieldProperty);
    public static void SetField(Border card, Control? value) => card.SetValue(FieldProperty, value);

    private static void OnFieldChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Border card)
            return;

        if (e.OldValue is Control old)
        {
            // Detach the previous field first so it stops restyling this card.
            old.GotFocus -= OnFocusChanged;
            old.LostFocus -= OnFocusChanged;
            old.ClearValue(CardProperty);
        }
        if (e.NewValue is Control control)
        {
            // The card is stored on the field so the one shared static handler can find which
            // border to restyle.
            control.SetValue(CardProperty, card);
            control.GotFocus += OnFocusChanged;
            control.LostFocus += OnFocusChanged;
        }
    }

    private static void OnFocusChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not Control control ||
            control.GetValue(CardProperty) is not Border card)
            return;
        // One handler serves both events, so the focus state decides the look.
        Show(card, focused: control.FocusState != FocusState.Unfocused);
    }

    private static void Show(Border card, bool focused)
    {
        double target = focused ? 2 : 1;
        // Deltas come from the current left width, so a repeat GotFocus at width 2 gives 0 and
        // returns before padding shrinks twice. Example: 1 to 2 gives delta 1, left padding 12
        // becomes 11.
        double delta = target - card.BorderThickness.Left;
        if (delta == 0)
            return;

        // The frame grows outward; the content may not.
        Thickness padding = card.Padding;
        card.Padding = new Thickness(
            padding.Left - delta, padding.Top, padding.Right - delta, padding.Bottom);
        card.BorderThickness = new Thickness(target);
        card.BorderBrush = focused
            ? AppThemePalette.FieldFocusBrush()
            : AppThemePalette.Brush("EdgeBrush");
    }
}
