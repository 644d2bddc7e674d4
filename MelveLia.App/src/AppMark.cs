namespace MelveLia.App;

/// <summary>
/// The sizes the MelveLia app icon is rasterized to. Every surface that draws the app icon
/// lands on one of these, so the OS scales already-rendered pixels instead of resampling
/// another layer's approximation of them.
/// </summary>
public static class AppMark
{
    /// <summary>
    /// The vector source for the mark (<see cref="AppMarkKind.Mark"/>), in <c>ms-appx:///</c> form.
    /// </summary>
    public const string MarkVectorAsset = "ms-appx:///Assets/Brand/passwords-mark.svg";

    /// <summary>
    /// The logical sizes the mark is rasterized at (see <see cref="MarkNeedsVector"/> for larger surfaces).
    /// </summary>
    public static readonly IReadOnlyList<int> MarkLadder = [16, 20, 24, 32, 40, 48, 64, 96];

    /// <summary>
    /// The bitmap ladder for the app icon.
    /// </summary>
    public static readonly IReadOnlyList<int> Ladder = [16, 20, 24, 32, 40, 48, 64, 128, 256];

    /// <summary>
    /// The smallest ladder size that fully covers <paramref name="physicalPixels"/> — i.e. the
    /// sharpest available icon, never a downscale of a larger one.
    /// </summary>
    public static int NearestSize(double physicalPixels)
    {
        return NearestSize(physicalPixels, Ladder);
    }

    /// <summary>
    /// Source for an app icon of the given logical size on a monitor at the given rasterization scale.
    /// </summary>
    public static string SourceFor(double logicalSize, double rasterizationScale)
    {
        return SourceFor(logicalSize, rasterizationScale, AppMarkKind.Icon);
    }

    /// <summary>
    /// The smallest size of <paramref name="ladder"/> that fully covers <paramref name="physicalPixels"/>,
    /// or its largest size when none does.
    /// </summary>
    public static int NearestSize(double physicalPixels, IReadOnlyList<int> ladder)
    {
        // Relies on the ladder being in ascending order; otherwise the first covering size may not
        // be the smallest.
        foreach (int size in ladder)
        {
            if (size >= physicalPixels)
            {
                return size;
            }
        }

        // Reached when nothing covers the request, including NaN, since every comparison with NaN
        // is false. An empty ladder throws here.
        return ladder[^1];
    }

    /// <summary>Source for an image of the given logical size on a monitor at the given rasterization scale.</summary>
    public static string SourceFor(double logicalSize, double rasterizationScale, AppMarkKind kind)
    {
        // The mark's ladder stops at 96; every other kind gets the full ladder.
        var ladder = kind == AppMarkKind.Mark ? MarkLadder : Ladder;
        // A zero or negative scale is treated as 1.
        var scale = rasterizationScale > 0 ? rasterizationScale : 1d;
        // Physical size rounds up so the chosen bitmap is never smaller than the surface: 20
        // logical at scale 1.25 is 25 pixels, which picks 32. A non-positive logical size falls
        // back to the ladder's smallest entry.
        var physical = Math.Ceiling((logicalSize > 0 ? logicalSize : ladder[0]) * scale);

        return (kind == AppMarkKind.Mark ? MarkAssetFor(NearestSize(physical, ladder))
                : kind == AppMarkKind.Site ? SiteAssetFor(NearestSize(physical, ladder))
                : AssetFor(NearestSize(physical, ladder)))!;
    }

    /// <summary>The bitmap a raster icon is rasterized to at this ladder size.</summary>
    public static string AssetFor(int size)
    {
        return "ms-appx:///Assets/passwords-" + size + ".png";
    }

    /// <summary>The site-variant icon bitmap at this ladder size.</summary>
    public static string SiteAssetFor(int size)
    {
        return "ms-appx:///Assets/melvelia-icon-" + size + ".png";
    }

    /// <summary>The mark's rasterization at this ladder size.</summary>
    public static string MarkAssetFor(int size)
    {
        return "ms-appx:///Assets/passwords-mark-" + size + ".png";
    }

    /// <summary>
    /// Whether a surface of this logical size needs the mark drawn from its vector source rather than one
    /// of the <see cref="MarkLadder"/> bitmaps. False for anything the ladder already covers, so
    /// ordinary sizes draw the cached bitmaps.
    /// </summary>
    public static bool MarkNeedsVector(double logicalSize, double rasterizationScale)
    {
        var scale = rasterizationScale > 0 ? rasterizationScale : 1d;
        // Same rounding as SourceFor: 64 logical at scale 1.5 is 96 and stays on the bitmap, while
        // at scale 2 it is 128 and needs the vector. A non-positive logical size never does.
        return logicalSize > 0
            && Math.Ceiling(logicalSize * scale) > MarkLadder[^1];
    }
}
