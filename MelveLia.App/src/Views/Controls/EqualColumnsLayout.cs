using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;




namespace MelveLia.App.Views.Controls;

// Lays its children out as equal columns that share the width when the
// children fit side by side, and as equal rows that span the width when
// they don't. "Don't fit" is measured by the widest child, so every child
// in either arrangement gets the same footprint.
//
// Panel order is the reading order (first child first), which keeps
// keyboard focus and screen readers in visual order along a row or down a
// column. Vertical alignment within a cell is left to the child's own
// VerticalAlignment.
public sealed class EqualColumnsLayout : NonVirtualizingLayout
{
    public double Spacing { get; set; }

    /// <summary>
    /// A width of 1000 or infinity always fits. The half-pixel allowance absorbs layout rounding.
    /// For example, three 100-wide children with spacing 8 need 316, which still fits in 315.6. A
    /// count of zero would give minus the spacing, so both callers return before getting here.
    /// </summary>
    public static bool FitsInRow(int count, double itemWidth, double spacing, double available) =>
        double.IsInfinity(available)
        || count * itemWidth + (count - 1) * spacing <= available + 0.5;

    protected override Size MeasureOverride(NonVirtualizingLayoutContext context, Size availableSize)
    {
        int count = context.Children.Count;

        if (count == 0)
            return new Size(0, 0);

        (double width, double height) = Largest(context);

        if (FitsInRow(count, width, Spacing, availableSize.Width))
            return new Size(count * width + (count - 1) * Spacing, height);

        // Stacked rows report at least the widest child, and otherwise the whole available width.
        return new Size(Math.Max(width, availableSize.Width), count * height + (count - 1) * Spacing);
    }

    protected override Size ArrangeOverride(NonVirtualizingLayoutContext context, Size finalSize)
    {
        int count = context.Children.Count;

        if (count == 0)
            return finalSize;

        (double width, double height) = Largest(context);

        if (FitsInRow(count, width, Spacing, finalSize.Width))
        {
            // Cells split the final width, so they can be wider than the widest child. For
            // example, 300 wide with three children and spacing 10 gives cells of 93.33. The clamp
            // below stops a negative width when the spacing alone exceeds the width.
            double cell = (finalSize.Width - (count - 1) * Spacing) / count;
            double left = 0;

            foreach (UIElement child in context.Children)
            {
                child.Arrange(new Rect(left, 0, Math.Max(0, cell), finalSize.Height));
                left += cell + Spacing;
            }
        }
        else
        {
            double top = 0;

            foreach (UIElement child in context.Children)
            {
                // Rows take the tallest child's height, not the final height, so extra height
                // stays unused below the last row.
                child.Arrange(new Rect(0, top, finalSize.Width, height));
                top += height + Spacing;
            }
        }

        return finalSize;
    }

    private static (double Width, double Height) Largest(NonVirtualizingLayoutContext context)
    {
        double width = 0;
        double height = 0;

        foreach (UIElement child in context.Children)
        {
            // Each child is measured with no limit, so DesiredSize is its natural size. Because
            // Arrange also calls this, the children are measured again during every arrange.
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            width = Math.Max(width, child.DesiredSize.Width);
            height = Math.Max(height, child.DesiredSize.Height);
        }

        return (width, height);
    }
}
