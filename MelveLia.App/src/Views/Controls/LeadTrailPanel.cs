using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace MelveLia.App.Views.Controls;

/// <summary>
/// A two-child panel: the first child takes the width it wants, but no more than the room left
/// after the second child has taken its own.
///
/// That keeps the second child at the right-hand end and makes the first give way to it. A
/// StackPanel cannot: measured at infinite width it hands every child more room than the panel has,
/// so a long first child never wraps and pushes the second past the edge. When the two do not fit
/// side by side, the second goes underneath the first.
/// </summary>
internal sealed class LeadTrailPanel : Panel
{
    public static readonly DependencyProperty HorizontalSpacingProperty =
        DependencyProperty.Register(
            nameof(HorizontalSpacing), typeof(double), typeof(LeadTrailPanel),
            new PropertyMetadata(0d, OnLayoutPropertyChanged));

    public static readonly DependencyProperty VerticalSpacingProperty =
        DependencyProperty.Register(
            nameof(VerticalSpacing), typeof(double), typeof(LeadTrailPanel),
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

    /// <summary>Set by MeasureOverride: Arrange must see the same shape MeasureOverride did.</summary>
    private bool _stacked;

    protected override Size MeasureOverride(Size availableSize)
    {
        // With fewer than two children there is no pair, so each child gets the whole room and the
        // panel asks for the first child's size, or zero when empty.
        if (Children.Count < 2)
        {
            foreach (var child in Children) child.Measure(availableSize);
            return Children.Count == 0 ? new Size(0, 0) : Children[0].DesiredSize;
        }

        var label = Children[0];
        var value = Children[1];

        // Both children are first measured at infinite size to learn their one-line widths.
        var unconstrained = new Size(double.PositiveInfinity, double.PositiveInfinity);
        label.Measure(unconstrained);
        value.Measure(unconstrained);

        var labelWidth = label.DesiredSize.Width;
        var valueWidth = value.DesiredSize.Width;
        var available  = availableSize.Width;

        // A second child that asks for no width, such as a collapsed one, leaves the row to the
        // first. Arrange repeats this check.
        if (valueWidth == 0)
        {
            // Nothing trails: the first child has the row to itself.
            _stacked = false;
            // This re-measure bounds the label by the real room, so it wraps within it.
            label.Measure(availableSize);
            return label.DesiredSize;
        }

        // The pair stacks when the one-line widths plus the spacing exceed the row. For example,
        // 200 + 8 + 100 = 308 > 300. An infinite row never stacks.
        _stacked = labelWidth + HorizontalSpacing + valueWidth > available;

        if (!_stacked)
        {
            // The label is offered the room left after the value and the spacing. For example, 400
            // − 8 − 100 = 292.
            label.Measure(new Size(available - HorizontalSpacing - valueWidth, availableSize.Height));

            var width  = double.IsInfinity(available) ? labelWidth + HorizontalSpacing + valueWidth : available;
            var height = Math.Max(label.DesiredSize.Height, value.DesiredSize.Height);
            return new Size(width, height);
        }

        // Stacked, each child is offered the full width and unlimited height, so each wraps on its
        // own line.
        var both = new Size(available, double.PositiveInfinity);
        label.Measure(both);
        value.Measure(both);
        // The width is the wider of the two one-line widths, but never more than the row.
        return new Size(
            Math.Min(available, Math.Max(labelWidth, valueWidth)),
            label.DesiredSize.Height + VerticalSpacing + value.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Children.Count < 2)
        {
            // Each child keeps its own measured height, not the panel's.
            foreach (var child in Children) child.Arrange(new Rect(0, 0, finalSize.Width, child.DesiredSize.Height));
            return finalSize;
        }

        var label = Children[0];
        var value = Children[1];

        if (value.DesiredSize.Width == 0)
        {
            label.Arrange(new Rect(0, 0, finalSize.Width, label.DesiredSize.Height));
            // The second child still gets an arrange pass, with an empty rect.
            value.Arrange(new Rect(0, 0, 0, 0));
        }
        else if (_stacked)
        {
            label.Arrange(new Rect(0, 0, finalSize.Width, label.DesiredSize.Height));
            value.Arrange(new Rect(
                0,
                label.DesiredSize.Height + VerticalSpacing,
                Math.Min(value.DesiredSize.Width, finalSize.Width),
                value.DesiredSize.Height));
        }
        else
        {
            var valueWidth = value.DesiredSize.Width;
            // The first child gets what the second child and the spacing leave. Max(0, …) covers a
            // second child wider than the row.
            var labelWidth = Math.Max(0, finalSize.Width - HorizontalSpacing - valueWidth);

            label.Arrange(new Rect(0, 0, labelWidth, label.DesiredSize.Height));
            // The second child is pinned to the right edge. For example, 400 − 100 = 300.
            value.Arrange(new Rect(finalSize.Width - valueWidth, 0, valueWidth, value.DesiredSize.Height));
        }

        return finalSize;
    }

    private static void OnLayoutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((LeadTrailPanel)d).InvalidateMeasure();
}
