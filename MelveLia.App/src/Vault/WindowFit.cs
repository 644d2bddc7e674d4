using System;

namespace MelveLia.App.Vault;

/// <summary>
/// Deciding where a window's saved shape lands on a display.
///
/// The decision is kept apart from the reading so it can be exercised without
/// a monitor.
/// </summary>
public static class WindowFit
{
    /// <summary>
    /// A window inside <paramref name="work"/> with the content size
    /// <paramref name="saved"/> describes, shrunk to fit the work area if it must
    /// and moved so that its content is on it, with <paramref name="border"/>
    /// added back around it.
    /// </summary>
    public static Rect OnWorkArea(Rect saved, Rect work, Frame border,
                                  int minWidth, int minHeight)
    {
        // The saved rect is the outer window. Fitting works on the content, and the border is
        // added back at the end, so the border may hang past the work area.
        var content = Deflate(saved, border);
        // Max(1, …) keeps the minimum content positive when the border is wider than the window's
        // minimum, e.g. minWidth 10 with borders 8 and 8.
        var minContent = new Rect(0, 0,
                                         Math.Max(1, minWidth - border.Left - border.Right),
                                         Math.Max(1, minHeight - border.Top - border.Bottom));

        // A size the display could hold: never smaller than the window's own minimum, unless
        // the display is smaller than that, in which case the display.
        int width = Math.Clamp(content.Width, Math.Min(minContent.Width, work.Width), work.Width);
        int height = Math.Clamp(content.Height, Math.Min(minContent.Height, work.Height), work.Height);

        // Onto the display.
        int left = Math.Clamp(content.X, work.X, work.X + work.Width - width);
        // The width never exceeds work.Width, so the upper bound is never below the lower one and
        // Clamp cannot throw. Example: a 2000-wide content on a 1920-wide area becomes 1920 wide
        // with left pinned to work.X.
        int top = Math.Clamp(content.Y, work.Y, work.Y + work.Height - height);

        // Inflate exactly undoes Deflate, so a saved rect that already fits comes back unchanged.
        return Inflate(new Rect(left, top, width, height), border);
    }

    /// <summary>
    /// The rect with the border taken off.
    /// </summary>
    private static Rect Deflate(Rect rect, Frame border)
        => new(rect.X + border.Left, rect.Y + border.Top,
                       rect.Width - border.Left - border.Right,
                       rect.Height - border.Top - border.Bottom);

    private static Rect Inflate(Rect rect, Frame border)
        => new(rect.X - border.Left, rect.Y - border.Top,
                       rect.Width + border.Left + border.Right,
                       rect.Height + border.Top + border.Bottom);

    /// <summary>
    /// A width by height window centred on <paramref name="work"/>. Width and height
    /// are clamped to the work area rather than relying on the caller passing
    /// already-clamped values.
    /// </summary>
    public static Rect Centred(Rect work, int width, int height)
    {
        width = Math.Min(width, work.Width);
        height = Math.Min(height, work.Height);

        // Integer division puts an odd pixel on the right and bottom. For example, 1920 minus 1001
        // leaves 919, so the left margin is 459.
        var x = work.X + (work.Width - width) / 2;
        var y = work.Y + (work.Height - height) / 2;

        return new Rect(x, y, width, height);
    }

    /// <summary>
    /// A width by height window centred over <paramref name="target"/>, moved
    /// into <paramref name="work"/>.
    /// </summary>
    public static Rect CenteredOver(Rect target, Rect work, int width, int height)
    {
        var left = target.X + (target.Width - width) / 2;
        var top = target.Y + (target.Height - height) / 2;

        // The size is not clamped here. A window wider than the work area gets its left edge
        // pinned to work.X, because Max wins over Min, and it runs past the right edge.
        left = Math.Max(work.X, Math.Min(left, work.X + work.Width - width));
        top = Math.Max(work.Y, Math.Min(top, work.Y + work.Height - height));

        return new Rect(left, top, width, height);
    }

    /// <summary>
    /// A rect: its origin and its extents.
    /// </summary>
    public readonly record struct Rect(int X, int Y, int Width, int Height);

    /// <summary>
    /// The border that separates an outer rect from the content it holds.
    /// </summary>
    public readonly record struct Frame(int Left, int Top, int Right, int Bottom);
}
