using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace MelveLia.App.Views.Controls;

/// <summary>
/// A two-child panel: a label and the value it describes, kept side by side until they will not fit.
///
/// A StackPanel cannot do this — it measures each child at infinite width, so its TextBlock reports
/// the whole string as one long, unwrapped line and the value simply overflows the window. This
/// measures the label first, then offers the remaining width to the value so it wraps within it.
///
/// The layout decision is LabelValueLayout's: the panel is here only to hand each control a width
/// and read back the size it asked for.
/// </summary>
internal sealed class LabelValuePanel : Panel
{
    public static readonly DependencyProperty HorizontalSpacingProperty =
        DependencyProperty.Register(
            nameof(HorizontalSpacing), typeof(double), typeof(LabelValuePanel),
            new PropertyMetadata(0d, OnLayoutPropertyChanged));

    public static readonly DependencyProperty VerticalSpacingProperty =
        DependencyProperty.Register(
            nameof(VerticalSpacing), typeof(double), typeof(LabelValuePanel),
            new PropertyMetadata(0d, OnLayoutPropertyChanged));

    public double HorizontalSpacing
    {
        get => (double)GetValue(HorizontalSpacingProperty);
        set => SetValue(HorizontalSpacingProperty, value);
    }

    public double VerticalSpacing
    {
        get => (double)GetValue(VerticalSpacingProperty);
        set => SetValue(VerticalSpacingProperty, value);
    }

    /// <summary>Set by MeasureOverride: Arrange must place the value below rather than beside.</summary>
    private bool _stacked;

    protected override Size MeasureOverride(Size availableSize)
    {
        // With fewer than two children there is no pair to lay out, so each child gets the whole
        // room and the panel asks for the first child's size, or zero when empty. _stacked is left
        // as it was.
        if (Children.Count < 2)
        {
            foreach (var child in Children) child.Measure(availableSize);
            return Children.Count == 0 ? new Size(0, 0) : Children[0].DesiredSize;
        }

        var label = Children[0];
        var value = Children[1];

        // The label is measured against the panel's own room; the value first unconstrained, to
        // learn the width it would take on one line.
        label.Measure(availableSize);
        // Measuring at infinite size gives the value's width on a single line, which is what the
        // stacking decision needs.
        value.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        var labelWidth = label.DesiredSize.Width;
        var valueWidth = value.DesiredSize.Width;
        var available  = availableSize.Width;

        // The decision uses the widths just measured. Arrange reads _stacked, so it always follows
        // the latest measure.
        _stacked = LabelValueLayout.Stacks(labelWidth, HorizontalSpacing, valueWidth, available);

        if (!_stacked)
        {
            // In a finite row the value is offered what is left after the label and the spacing.
            // For example, 400 − 120 − 8 = 272. In an infinite row it keeps its one-line width.
            var valueWidthOffered =
                double.IsInfinity(available) ? valueWidth : available - labelWidth - HorizontalSpacing;

            // This second measure replaces the unconstrained one, so DesiredSize now carries the
            // wrapped height at the offered width.
            value.Measure(new Size(valueWidthOffered, availableSize.Height));

            // In a finite row the panel takes the full width. In an infinite row it takes the sum
            // instead, for example 120 + 8 + 200 = 328.
            var width  = double.IsInfinity(available) ? labelWidth + HorizontalSpacing + valueWidth : available;
            var height = Math.Max(label.DesiredSize.Height, value.DesiredSize.Height);
            return new Size(width, height);
        }

        // Stacked: the value gets the full width below the label.
        value.Measure(new Size(available, double.PositiveInfinity));
        // The height is the label's, plus the spacing, plus the value's height when wrapped at the
        // full width.
        return new Size(available, label.DesiredSize.Height + VerticalSpacing + value.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Children.Count < 2)
        {
            foreach (var child in Children) child.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
            return finalSize;
        }

        var label = Children[0];
        var value = Children[1];
        var labelWidth = label.DesiredSize.Width;

        if (_stacked)
        {
            // The label keeps its measured width and height. The value goes below it at the full
            // width.
            label.Arrange(new Rect(0, 0, labelWidth, label.DesiredSize.Height));
            value.Arrange(new Rect(
                0,
                label.DesiredSize.Height + VerticalSpacing,
                finalSize.Width,
                value.DesiredSize.Height));
            return finalSize;
        }

        // Side by side: both children get the full height of the row.
        label.Arrange(new Rect(0, 0, labelWidth, finalSize.Height));
        var valueLeft = labelWidth + HorizontalSpacing;
        // The value starts after the label and the spacing. Max(0, …) keeps its width from going
        // negative when the row is narrower than the label. For example, 100 − 128 gives 0.
        value.Arrange(new Rect(valueLeft, 0, Math.Max(0, finalSize.Width - valueLeft), finalSize.Height));
        return finalSize;
    }

    /// <summary>
    /// The spacing changes how much room the value is offered, so it has to invalidate the layout.
    /// </summary>
    private static void OnLayoutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((LabelValuePanel)d).InvalidateMeasure();
}
