using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace MelveLia.App.Views.Controls;

/// <summary>
/// Shows a concealed value in the clear over its password box, in a shield that UI Automation reads as
/// one text element. A value written into the box while it shows withdraws the peek.
/// </summary>
internal sealed class SecretPeek
{
    private readonly PasswordBox _box;
    private readonly AutomationShield _shield;
    private readonly TextBlock _text;
    private readonly Func<string>? _value;

    public SecretPeek(PasswordBox box, AutomationShield shield, TextBlock text, Func<string>? value)
    {
        _box = box;
        _shield = shield;
        _text = text;
        _value = value;
        // Any change to the box while the peek shows withdraws it, and so does unloading.
        box.PasswordChanged += (_, _) => Revoke();
        box.Unloaded += (_, _) => Revoke();
    }

    /// <summary>Raised when the peek was withdrawn by something other than its owner.</summary>
    public event EventHandler? Revoked;

    private bool _showing;

    public void Show()
    {
        // The supplied value wins over the box's own Password.
        _text.Text = _value?.Invoke() ?? _box.Password;
        _text.Visibility = Visibility.Visible;
        _shield.Visibility = Visibility.Visible;
        // Made transparent rather than collapsed, so the box keeps its place in the layout.
        _box.Opacity = 0;
        _showing = true;
    }

    public void Hide()
    {
        _text.Text = "";
        _text.Visibility = Visibility.Collapsed;
        _shield.Visibility = Visibility.Collapsed;
        _box.Opacity = 1;
        _showing = false;
    }

    /// <summary>The value shows while <paramref name="button"/> is held down.</summary>
    public void HoldWith(Button button)
    {
        // handledEventsToo is needed because a Button handles pointer presses itself. Without it
        // Show and Hide would never run.
        button.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => Show()), handledEventsToo: true);
        button.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((_, _) => Hide()), handledEventsToo: true);
        // Losing capture or leaving the button also hides, so the value never stays shown after
        // the hold ends.
        button.PointerCaptureLost += (_, _) => Hide();
        button.PointerExited += (_, _) => Hide();
    }

    private void Revoke()
    {
        // Revoked fires only when the value was showing. The owner's own Hide never raises it.
        if (!_showing) return;
        Hide();
        Revoked?.Invoke(this, EventArgs.Empty);
    }
}
