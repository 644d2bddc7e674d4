namespace MelveLia.App.Views;

/// <summary>
/// Which arrangement an information row will take, as pure arithmetic. The row's wrapping is bound
/// to the rendered width, which can only be known after the words have drawn at some width, and
/// feeding a drawn height back in to choose a width is a loop. That is why this is not decided
/// inside NoticeLine: the words beside the controls are wrapped at the width this returns, which is
/// a function of the controls alone and stops changing the moment they do.
/// </summary>
public static class NoticeRows
{
    /// <summary>
    /// How many lines of words there are allowed to be before they will not sit beside the controls.
    /// </summary>
    public const int BesideMaxLines = 3;

    /// <summary>
    /// The gap between rows when they stack.
    /// </summary>
    public const double RowGap = 2;

    /// <summary>
    /// Half a pixel of slack, so rounding in a measured height does not move the controls under the
    /// words.
    /// </summary>
    private const double SameHeight = 0.5;

    /// <summary>
    /// What the controls need on their row: each one's own width, and the width of the gaps between
    /// them. Empty is 0.
    /// </summary>
    public static double ControlsWidth(IReadOnlyList<double> widths, double gap)
    {
        // Slots with no width take no column, so neither their width nor a gap belongs to them.
        var kept = 0d;
        var count = 0;
        foreach (var width in widths)
        {
            // Zero, negative and NaN widths all fail this test, so none of them takes a column or
            // a gap.
            if (width > 0)
            {
                kept += width;
                count++;
            }
        }

        // The gaps fall only between kept controls: widths 32, 0 and 40 with a gap of 8 give 32 +
        // 40 + 8 = 80.
        return count == 0 ? 0 : kept + (gap * (count - 1));
    }

    /// <summary>
    /// The width the words get when they share the row, which is every width but the controls'.
    /// </summary>
    public static double WordsBeside(double available, IReadOnlyList<double> widths, double gap)
    {
        var needed = ControlsWidth(widths, gap);
        // With no controls the words get the whole row. Otherwise one more gap separates the words
        // from the controls: 300 - 8 - 80 = 212. The result is never negative.
        return needed <= 0 ? Math.Max(0, available) : Math.Max(0, available - gap - needed);
    }

    /// <summary>
    /// Whether the controls go under the words: there are controls, and the words beside them run
    /// taller than <see cref="BesideMaxLines"/> lines would.
    /// </summary>
    public static bool ControlsUnder(
        double wordsHeight, double wordsAtMaxLines, IReadOnlyList<double> widths, double gap)
    {
        // An unmeasured or infinite height never moves the controls under the words, and neither
        // does a row with no controls.
        return ControlsWidth(widths, gap) > 0
               && double.IsFinite(wordsHeight)
               && double.IsFinite(wordsAtMaxLines)
               && wordsHeight > wordsAtMaxLines + SameHeight;
    }

    /// <summary>
    /// Where each control starts once they all stand on the right, <paramref name="gap"/> apart.
    /// A slot with no width takes no gap either, rather than leaving a hole in the row.
    /// </summary>
    public static double[] ControlLefts(double lineWidth, IReadOnlyList<double> widths, double gap)
    {
        var lefts = new double[widths.Count];
        // The controls are right-aligned. A line of 300 with widths 32, 0 and 40 and a gap of 8
        // gives lefts of 220, 260 and 260.
        var left = lineWidth - ControlsWidth(widths, gap);
        for (var i = 0; i < widths.Count; i++)
        {
            lefts[i] = left;
            // A zero-width slot shares the next control's left without pushing it along.
            if (widths[i] > 0)
            {
                left += widths[i] + gap;
            }
        }

        return lefts;
    }
}
