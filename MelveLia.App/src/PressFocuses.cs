using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace MelveLia.App;

/// <summary>
/// Hands focus to a target control when the element that carries this attached property is pressed.
/// The press is marked handled only when the target actually took focus.
/// </summary>
public static class PressFocuses
{
    public static readonly DependencyProperty TargetProperty =
        DependencyProperty.RegisterAttached("Target", typeof(Control), typeof(PressFocuses),
            new PropertyMetadata(null, OnTargetChanged));

    public static Control? GetTarget(UIElement element) => (Control?)element.GetValue(TargetProperty);
    public static void SetTarget(UIElement element, Control? value) => element.SetValue(TargetProperty, value);

    private static void OnTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // On anything that is not a UIElement the value is stored but no press is ever watched.
        if (d is not UIElement element) return;
        // Subscribed once at most, and only while a target is set.
        element.PointerPressed -= OnPressed;
        if (e.NewValue is not null)
            element.PointerPressed += OnPressed;
    }

    private static void OnPressed(object sender, PointerRoutedEventArgs e)
    {
        // The sender is the element carrying the property, so the target is read at press time and
        // a later retarget takes effect.
        if (sender is not UIElement element) return;
        // A target that is disabled, or cleared since, leaves the press unhandled and focus where
        // it was.
        if (GetTarget(element) is not { IsEnabled: true } target) return;
        // The handled flag is withheld until the target actually has focus, so a refused focus
        // leaves the press to whatever else handles it.
        if (target.Focus(FocusState.Pointer))
            e.Handled = true;
    }
}
