using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MelveLia.App.Views.Controls;

/// <summary>
/// The coloured capsule used for provider status and chip counts.
///
/// It is its own control rather than an inline Border because the same shape is drawn in several
/// places — a provider's visibility badge, a weak-sign-in badge, and a soft setting warning —
/// and writing the padding, the corner radius, the icon and the tint out each time is how the
/// copies drift.
///
/// <see cref="Trailing"/> is content at the trailing end; when it is set the capsule's padding
/// tightens on that side.
/// </summary>
public sealed partial class Pill : UserControl
{
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(
            nameof(Kind), typeof(PillKind), typeof(Pill),
            new PropertyMetadata(PillKind.Ok, OnKindChanged));

    /// <summary>
    /// An empty icon collapses the glyph.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(
            nameof(Icon), typeof(string), typeof(Pill),
            new PropertyMetadata("", OnIconChanged));

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(Pill),
            new PropertyMetadata("", OnTextChanged));

    public static readonly DependencyProperty TrailingProperty =
        DependencyProperty.Register(
            nameof(Trailing), typeof(UIElement), typeof(Pill),
            new PropertyMetadata(null, OnTrailingChanged));

    public Pill() => InitializeComponent();

    public UIElement? Trailing
    {
        get => (UIElement?)GetValue(TrailingProperty);
        set => SetValue(TrailingProperty, value);
    }

    private static void OnTrailingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The named parts exist only after InitializeComponent. A change arriving before that is
        // not applied.
        if (d is not Pill pill || pill.TrailingSlot == null) return;

        var element = e.NewValue as UIElement;
        pill.TrailingSlot.Content    = element;
        // A null trailing element is collapsed, so it takes no room in the capsule.
        pill.TrailingSlot.Visibility = element == null ? Visibility.Collapsed : Visibility.Visible;

        // ClearValue hands the padding back to the style instead of writing a default here. The
        // capsule's normal padding then lives in one place.
        if (element == null) { pill.Shell.ClearValue(Border.PaddingProperty); return; }

        // The trailing content sits close to the capsule's end.
        pill.Shell.Padding = new Thickness(8, 0, 2, 0);
    }

    /// <summary>
    /// How the pill reads. The brush comes from the theme rather than from the pill itself.
    /// </summary>
    public PillKind Kind
    {
        get => (PillKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public string Icon
    {
        get => (string)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    private static void OnKindChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is Pill pill) pill.ApplyKind((PillKind)e.NewValue);
    }

    private static void OnIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Pill pill || pill.IconGlyph == null) return;

        // A null icon becomes "", which collapses the glyph.
        var icon = e.NewValue as string ?? "";
        pill.IconGlyph.Icon = icon;
        pill.IconGlyph.Visibility = icon.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is Pill pill && pill.Label != null) pill.Label.Text = e.NewValue as string ?? "";
    }

    private void ApplyKind(PillKind kind)
    {
        // ApplyKind does nothing until the named parts exist.
        if (Shell == null) return;

        string style;
        string token;
        switch (kind)
        {
            case PillKind.Weak: (style, token) = ("PillWeak", "DangerBrush"); break;
            case PillKind.Warn: (style, token) = ("PillWarn", "WarningBrush"); break;
            case PillKind.Neutral: (style, token) = ("PillNeutral", "TextSecondaryBrush"); break;
            // Ok, and any value not listed above, fall through to the Ok style and brush.
            default:           (style, token) = ("PillOk", "PineBrush"); break;
        }

        // The style changes only when the resource exists and is a Style. Otherwise the current
        // one stays.
        if (Application.Current.Resources[style] is Style s) Shell.Style = s;

        // The foreground is set directly from the theme palette.
        if (AppThemePalette.Brush(token) is { } brush)
        {
            Label.Foreground     = brush;
            IconGlyph.Foreground = brush;
        }
    }
}
