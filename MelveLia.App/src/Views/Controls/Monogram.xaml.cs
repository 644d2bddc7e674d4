using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MelveLia.App.Views.Controls;

/// <summary>
/// The coloured square carrying a provider's first letter: the identity mark on a <see cref="Pill"/>
/// and on a <see cref="ConcealedFieldEditor">concealed field</see>.
///
/// It is its own control rather than an inline <c>Border</c> for the reason <see cref="DkIcon"/> is:
/// the same mark appears wherever a secret is shown, and a shape and a corner radius that differ
/// silently between two rows of it read as two rows of different things.
///
/// The letter is that of the connection's <em>label</em>, because the label is what a row is named
/// by, not of the method. Two connections of one method with different labels get two different
/// squares, which is the point — the square exists so several rows of one method can be told apart.
/// </summary>
public sealed partial class Monogram : UserControl
{
    /// <summary>
    /// The default "" gives "?" from Initial.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(Monogram),
            new PropertyMetadata("", OnTitleChanged));

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(
            nameof(Size), typeof(double), typeof(Monogram),
            new PropertyMetadata(36d, OnSizeChanged));

    public Monogram() => InitializeComponent();

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    /// <summary>
    /// The mark for <paramref name="title"/>: the first letter or digit, folded to upper case, or "?".
    ///
    /// <c>internal</c> so the tests read it without a window to hold it.
    /// </summary>
    internal static string Initial(string title)
    {
        // Null, empty and whitespace-only titles all give "?".
        if (string.IsNullOrWhiteSpace(title)) return "?";

        var trimmed = title.Trim();
        // Leading symbols and punctuation are skipped, so "(beta)" gives "B" and "#2 work" gives
        // "2".
        for (var i = 0; i < trimmed.Length; i++)
        {
            var c = trimmed[i];
            // ToUpperInvariant makes the result independent of the current culture.
            if (char.IsLetterOrDigit(c)) return char.ToUpperInvariant(c).ToString();
        }

        // A title with no letter or digit at all, such as "--", gives "?".
        return "?";
    }

    private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The named parts exist only after InitializeComponent. A change arriving before that is
        // not applied to Letter.
        if (d is Monogram m && m.Letter != null) m.Letter.Text = Initial(e.NewValue as string);
    }

    private static void OnSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Monogram m || m.Shell == null) return;

        var side = (double)e.NewValue;
        m.Shell.Width      = side;
        m.Shell.Height     = side;
        // The corner radius steps at a side of 48. For example, 36 gives 9 and 48 gives 14.
        m.Shell.CornerRadius = new CornerRadius(side >= 48 ? 14 : 9);
        // The letter is 42% of the side, rounded. For example, 36 gives 15.12, which rounds to 15,
        // and 48 gives 20.16, which rounds to 20.
        m.Letter.FontSize  = Math.Round(side * 0.42);
    }
}
