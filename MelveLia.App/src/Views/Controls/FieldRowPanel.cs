/*
 * Lays out five children by position: a lead, a status, a note, a detail and a probe, with any
 * further children neither measured nor arranged. Measure measures the lead, note and probe at
 * unlimited size and passes the probe's width with the note's width to FieldRowLayout.Wraps to
 * choose between the note beside the status and the note under the detail. It then sizes the
 * status and detail to the room right of the lead. It stores that choice and the first-row height
 * in fields that Arrange reads, so Arrange relies on the preceding Measure. With fewer than five
 * children the panel asks for no space and stretches every child over the whole final rectangle.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;




namespace MelveLia.App.Views.Controls;

/// <summary>
/// One row of an entry's detail: a lead on the left, a status beside it with
/// a note at the right end, and a detail below the status. Once the note no
/// longer fits beside the status it moves under the detail. Two standard
/// panels are not enough: Grid shares a width across a column instead of
/// handing the spares to the column that takes room in exchange, and
/// StackPanel gives each child its whole available height.
/// </summary>
internal sealed class FieldRowPanel : Panel
{
    /// <summary>
    /// Both spacings feed the wrap choice and the row heights, so a change invalidates measure, not
    /// just arrange.
    /// </summary>
    public static readonly DependencyProperty HorizontalSpacingProperty =
        DependencyProperty.Register(nameof(HorizontalSpacing), typeof(double), typeof(FieldRowPanel),
            new PropertyMetadata(0d, OnLayoutPropertyChanged));

    public static readonly DependencyProperty VerticalSpacingProperty =
        DependencyProperty.Register(nameof(VerticalSpacing), typeof(double), typeof(FieldRowPanel),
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

    /// <summary>
    /// Written by MeasureOverride and read by ArrangeOverride; until a measure with five or more
    /// children runs, they hold their defaults.
    /// </summary>
    private bool _wraps;
    private double _first;

    protected override Size MeasureOverride(Size availableSize)
    {
        // Children are still measured here so each has a desired size before the full-size arrange
        // below.
        if (Children.Count < 5)
        {
            foreach (UIElement child in Children)
                child.Measure(availableSize);

            return new Size(0, 0);
        }

        UIElement lead = Children[0];
        UIElement trailing = Children[1];
        UIElement note = Children[2];
        UIElement detail = Children[3];
        UIElement probe = Children[4];

        Size unbounded = new(double.PositiveInfinity, double.PositiveInfinity);

        // Unlimited measures give natural one-line widths; once the note wraps, it is measured
        // again at the bounded width.
        lead.Measure(unbounded);
        note.Measure(unbounded);
        probe.Measure(unbounded);

        double width = availableSize.Width;
        double leftColumn = lead.DesiredSize.Width + HorizontalSpacing;
        // Room to the right of the lead. Example: width 300, lead 80, spacing 8 gives leftColumn
        // 88 and wrapWidth 212.
        double wrapWidth = double.IsInfinity(width) ? double.PositiveInfinity : Math.Max(0, width - leftColumn);

        double noteWidth = note.DesiredSize.Width;
        // A zero-width note takes no spacing, so the status can reach the right edge.
        double rightColumn = noteWidth > 0 ? HorizontalSpacing + noteWidth : 0;
        _wraps = FieldRowLayout.Wraps(wrapWidth, probe.DesiredSize.Width, HorizontalSpacing, noteWidth);

        // When the note wraps the status takes the whole width.
        double middleWidth;

        if (_wraps)
        {
            middleWidth = wrapWidth;
            note.Measure(new Size(wrapWidth, double.PositiveInfinity));
        }
        else
        {
            // With unlimited width the status takes the probe's width; otherwise, with a 50-wide
            // note, 212 - (8 + 50) gives 154.
            middleWidth = double.IsInfinity(wrapWidth)
                ? probe.DesiredSize.Width
                : Math.Max(0, wrapWidth - rightColumn);
        }

        trailing.Measure(new Size(middleWidth, double.PositiveInfinity));
        detail.Measure(new Size(wrapWidth, double.PositiveInfinity));

        // The first row is as tall as the tallest of the lead, the status and, when it sits beside
        // them, the note.
        double status = Math.Max(lead.DesiredSize.Height, trailing.DesiredSize.Height);

        if (!_wraps)
            status = Math.Max(status, note.DesiredSize.Height);

        _first = status;

        // Example: first row 20, detail 16, spacing 4 gives 40; an empty detail adds nothing, not
        // even spacing.
        double total = status + Below(detail) + (_wraps ? Below(note) : 0);
        // Only with unlimited width does the panel report the sum of its columns; otherwise it
        // claims the whole width.
        double columns = double.IsInfinity(width) ? leftColumn + middleWidth + rightColumn : width;

        return new Size(columns, total);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Children.Count < 5)
        {
            foreach (UIElement child in Children)
                child.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));

            return finalSize;
        }

        UIElement lead = Children[0];
        UIElement trailing = Children[1];
        UIElement note = Children[2];
        UIElement detail = Children[3];
        UIElement probe = Children[4];

        double leftColumn = lead.DesiredSize.Width + HorizontalSpacing;
        double wrapWidth = Math.Max(0, finalSize.Width - leftColumn);
        // Widths come from finalSize, not from the measure pass; clamping keeps the note from
        // reaching left past the lead column.
        double noteWidth = Math.Min(note.DesiredSize.Width, wrapWidth);

        lead.Arrange(new Rect(0, 0, lead.DesiredSize.Width, _first));

        if (_wraps)
        {
            trailing.Arrange(new Rect(leftColumn, 0, wrapWidth, _first));

            double bottom = ArrangeBelow(detail, leftColumn, _first, wrapWidth);
            // The note starts under the detail, or under the first row when the detail has no
            // height.
            ArrangeBelow(note, leftColumn, bottom, noteWidth);
        }
        else
        {
            double rightColumn = noteWidth > 0 ? HorizontalSpacing + noteWidth : 0;

            trailing.Arrange(new Rect(leftColumn, 0, Math.Max(0, wrapWidth - rightColumn), _first));
            // The note is aligned to the panel's right edge rather than placed after the status.
            note.Arrange(new Rect(finalSize.Width - noteWidth, 0, noteWidth, _first));
            ArrangeBelow(detail, leftColumn, _first, wrapWidth);
        }

        // Invisible at every size
        probe.Arrange(new Rect(leftColumn, 0, 0, 0));

        return finalSize;
    }

    private double Below(UIElement child) =>
        child.DesiredSize.Height > 0 ? VerticalSpacing + child.DesiredSize.Height : 0;

    private double ArrangeBelow(UIElement child, double left, double top, double width)
    {
        // An empty child gets a zero rectangle and the top comes back unchanged, so no spacing gap
        // is left for it.
        if (child.DesiredSize.Height <= 0)
        {
            child.Arrange(new Rect(left, top, 0, 0));
            return top;
        }

        double y = top + VerticalSpacing;
        child.Arrange(new Rect(left, y, width, child.DesiredSize.Height));

        return y + child.DesiredSize.Height;
    }

    private static void OnLayoutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((FieldRowPanel)d).InvalidateMeasure();
}
