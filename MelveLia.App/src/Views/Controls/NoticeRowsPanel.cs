using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace MelveLia.App.Views.Controls;

/// <summary>
/// A row of notices: the words first, the controls after them — side by side while there is room,
/// and the controls underneath when the window is too narrow for both.
///
/// <para><b>Why not a StackPanel.</b> A StackPanel offers its children infinite width, so a wrapping
/// <see cref="TextBlock"/> reports its whole string as one line and never wraps — and the button
/// forces the panel to the width of <em>that</em>.</para>
/// </summary>
internal sealed class NoticeRowsPanel : Panel
{
    public static readonly DependencyProperty SpacingProperty =
        DependencyProperty.Register(
            nameof(Spacing), typeof(double), typeof(NoticeRowsPanel),
            new PropertyMetadata(0d, (d, _) => ((NoticeRowsPanel)d).InvalidateMeasure()));

    public double Spacing
    {
        get => (double)GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    /// <summary>The notice's two <em>renders</em>, named where the panel is built.</summary>
    public TextBlock? Message        { get; set; }
    public TextBlock? MessageAtMaxLines { get; set; }

    /// <summary>
    /// Set by MeasureOverride: Arrange must place the controls under the words rather than beside them.
    /// </summary>
    internal bool ControlsUnder { get; private set; }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Children.Count == 0) return new Size(0, 0);

        var words = Children[0];

        // Controls are measured at infinite size, so widths hold each one's natural width.
        var widths = ControlWidths(measure: true, out var controlsHeight);
        var spacing = Spacing;
        var controlsWidth = NoticeRows.ControlsWidth(widths, spacing);

        // The words are first offered the width the controls leave beside them.
        var height = double.PositiveInfinity;
        words.Measure(new Size(NoticeRows.WordsBeside(availableSize.Width, widths, spacing), height));

        // Whether the controls go under is decided from the heights of the message's two renders.
        ControlsUnder = Message != null && MessageAtMaxLines != null &&
            NoticeRows.ControlsUnder(Message.DesiredSize.Height, MessageAtMaxLines.DesiredSize.Height, widths, spacing);

        if (!ControlsUnder)
        {
            // Spacing is added only when the controls have some width.
            var width = words.DesiredSize.Width + (controlsWidth > 0 ? spacing + controlsWidth : 0);
            return new Size(width, Math.Max(words.DesiredSize.Height, controlsHeight));
        }

        // Under: the words take the whole width, the controls sit below them.
        words.Measure(new Size(availableSize.Width, height));
        // Example: words 40 high and controls 32 give 40 + RowGap + 32.
        return new Size(Math.Max(words.DesiredSize.Width, controlsWidth), words.DesiredSize.Height + NoticeRows.RowGap + controlsHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Children.Count == 0) return finalSize;

        var words = Children[0];

        // Arrange reuses the desired sizes and the ControlsUnder decision from the last measure.
        var widths = ControlWidths(measure: false, out var controlsHeight);
        var spacing = Spacing;
        var lefts = NoticeRows.ControlLefts(finalSize.Width, widths, spacing);

        var wordsHeight = words.DesiredSize.Height;
        double top;
        if (ControlsUnder)
        {
            words.Arrange(new Rect(0, 0, finalSize.Width, wordsHeight));
            top = wordsHeight + NoticeRows.RowGap;
        }
        else
        {
            // Beside the controls, the words are centred vertically in the row.
            words.Arrange(new Rect(0, (finalSize.Height - wordsHeight) / 2, NoticeRows.WordsBeside(finalSize.Width, widths, spacing), wordsHeight));
            top = 0;
            // Beside the words, the controls centre on the whole row height.
            controlsHeight = finalSize.Height;
        }

        // Each control is centred vertically in the strip.
        for (var i = 1; i < Children.Count; i++)
        {
            var control = Children[i];
            var size    = control.DesiredSize;

            control.Arrange(new Rect(lefts[i - 1], top + (controlsHeight - size.Height) / 2, size.Width, size.Height));
        }

        return finalSize;
    }

    /// <summary>
    /// The controls' widths and the strip's height. The controls are measured only on a measure pass.
    /// </summary>
    private double[] ControlWidths(bool measure, out double rowHeight)
    {
        // One width per control after the words; with only the words, the array is empty.
        var widths = new double[Children.Count - 1];
        rowHeight  = 0;

        for (var i = 1; i < Children.Count; i++)
        {
            var control = Children[i];
            if (measure) control.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            widths[i - 1] = control.DesiredSize.Width;
            rowHeight     = Math.Max(rowHeight, control.DesiredSize.Height);
        }

        return widths;
    }
}
