namespace MelveLia.App.Views;

/// <summary>
/// Where a menu flyout opens, and how tall it is allowed to be. Kept apart from the flyout so the
/// arithmetic is testable without a window.
/// </summary>
public static class MenuPlacement
{
    /// <summary>
    /// The menu's top, and the height it is capped to, if any.
    /// </summary>
    public readonly record struct Placed(double Top, double? Cap);

    /// <summary>
    /// Breathing room between the button and the menu, and from either window edge once the menu
    /// has been shortened to fit whole.
    /// </summary>
    public const double Gap = 4d;

    /// <summary>
    /// Distance kept from the top and bottom window edges.
    /// </summary>
    public const double Inset = 8d;

    /// <summary>
    /// Below the button when it fits, above when it does not, and against the bottom edge
    /// otherwise. A menu taller than the room there is is pinned to the top and capped.
    /// </summary>
    public static Placed Place(
        double buttonTop, double buttonBottom, double windowHeight, double height)
    {
        var high = Inset;
        var low = windowHeight - Inset;

        // Taller than the room there is, so pin it to that room and cap it there.
        if (height > low - high)
        {
            // Never a negative cap: a 10-high window gives low 2 and high 8, so the cap is 0.
            return new Placed(high, Math.Max(0, low - high));
        }

        // Below the button is tried first.
        if (buttonBottom + Gap + height <= low)
        {
            return new Placed(buttonBottom + Gap, null);
        }

        if (buttonTop - Gap - height >= high)
        {
            return new Placed(buttonTop - Gap - height, null);
        }

        // Neither side fits, so the menu's bottom goes on the lower inset: a 600-high window and a
        // 300-high menu open at 592 - 300 = 292.
        return new Placed(low - height, null);
    }
}
