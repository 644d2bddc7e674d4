namespace MelveLia.App.Views;

/// <summary>
/// One row on a page: a fixed-width label beside a value that takes what is left, or the value
/// stacked under the label when the two do not fit side by side.
/// </summary>
public static class LabelValueLayout
{
    /// <summary>
    /// Stack once both columns' worth, at the row's full available width, cannot sit side by side.
    /// </summary>
    public static bool Stacks(double labelWidth, double spacing, double valueNatural, double available)
    {
        // An unbounded width never stacks, and the 0.01 slack keeps an exact fit beside the label:
        // 100 + 8 + 92 against 200 stays side by side.
        return !double.IsInfinity(available) && labelWidth + spacing + valueNatural > available + 0.01;
    }
}
