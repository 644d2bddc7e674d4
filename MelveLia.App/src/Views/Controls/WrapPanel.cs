using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace MelveLia.App.Views.Controls;

/// <summary>
/// A panel that flows its children left to right and wraps them onto new rows, keeping a uniform
/// gap between them. Row breaks land on whole children, so a child is never split across a wrap
/// the way a text run is.
/// </summary>
internal sealed partial class WrapPanel : Panel
{
    /// <summary>Gap between children on a row, in pixels.</summary>
    public static readonly DependencyProperty HorizontalSpacingProperty =
        DependencyProperty.Register(nameof(HorizontalSpacing), typeof(double), typeof(WrapPanel),
            new PropertyMetadata(0d, OnLayoutPropertyChanged));

    /// <summary>Gap between rows, in pixels.</summary>
    public static readonly DependencyProperty VerticalSpacingProperty =
        DependencyProperty.Register(nameof(VerticalSpacing), typeof(double), typeof(WrapPanel),
            new PropertyMetadata(0d, OnLayoutPropertyChanged));

    /// <summary>Gap between children on a row, in pixels.</summary>
    public double HorizontalSpacing
    {
        get => (double)GetValue(HorizontalSpacingProperty);
        set => SetValue(HorizontalSpacingProperty, value);
    }

    /// <summary>Gap between rows, in pixels.</summary>
    public double VerticalSpacing
    {
        get => (double)GetValue(VerticalSpacingProperty);
        set => SetValue(VerticalSpacingProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Every child is measured with unbounded height so a wide one can push onto its own row;
        // the panel adopts the width it then needs, capped at what it was offered.
        var width = double.IsInfinity(availableSize.Width) ? double.MaxValue : availableSize.Width;
        var childConstraint = new Size(width, double.PositiveInfinity);

        double rowWidth = 0, rowHeight = 0;
        double usedWidth = 0, usedHeight = 0;

        foreach (var child in Children)
        {
            child.Measure(childConstraint);
            var desired = child.DesiredSize;

            var candidate = rowWidth == 0 ? desired.Width : rowWidth + HorizontalSpacing + desired.Width;
            // A child wider than the row still goes on an empty row rather than wrapping, so every
            // row holds at least one child.
            if (rowWidth > 0 && candidate > width)
            {
                usedWidth = System.Math.Max(usedWidth, rowWidth);
                usedHeight += rowHeight + (usedHeight > 0 ? VerticalSpacing : 0);
                rowWidth = desired.Width;
                rowHeight = desired.Height;
            }
            else
            {
                rowWidth = candidate;
                rowHeight = System.Math.Max(rowHeight, desired.Height);
            }
        }

        // Closes the last open row; with no children both sums stay 0 and the panel asks for no
        // space.
        usedWidth = System.Math.Max(usedWidth, rowWidth);
        usedHeight += rowHeight + (usedHeight > 0 ? VerticalSpacing : 0);

        return new Size(double.IsInfinity(availableSize.Width) ? usedWidth : System.Math.Min(usedWidth, availableSize.Width),
                        usedHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0, y = 0, rowHeight = 0;

        foreach (var child in Children)
        {
            var desired = child.DesiredSize;

            var candidate = x == 0 ? desired.Width : x + HorizontalSpacing + desired.Width;
            // This repeats the wrap test from MeasureOverride on the measured sizes, so rows break
            // at the same children when finalSize.Width matches the measured width.
            if (x > 0 && candidate > finalSize.Width)
            {
                x = 0;
                y += rowHeight + VerticalSpacing;
                rowHeight = 0;
                candidate = desired.Width;
            }

            // candidate is the child's right edge: with x at 100, a spacing of 8 and a width of
            // 50, candidate is 158 and the child starts at 108.
            child.Arrange(new Rect(candidate - desired.Width, y, desired.Width, desired.Height));
            x = candidate;
            rowHeight = System.Math.Max(rowHeight, desired.Height);
        }

        return finalSize;
    }

    /// <summary>
    /// Spacing changes move row breaks and so the desired size, hence a new measure rather than
    /// only an arrange.
    /// </summary>
    private static void OnLayoutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((WrapPanel)d).InvalidateMeasure();
}
