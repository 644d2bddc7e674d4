namespace MelveLia.App;

/// <summary>The size of a mark drawn beside text, and its gap to that text.</summary>
public static class TitleMarkLayout
{
    /// <summary>The gap after a mark of this size, 0.4 of its side.</summary>
    public static double Gap(double markSize) => Math.Round(markSize * 0.4);

    /// <summary>
    /// The side of a mark authored at <paramref name="side"/>, grown by the text scale as measured by a line
    /// that follows it (<paramref name="scaledHeight"/>) against one that does not (<paramref name="plainHeight"/>).
    /// </summary>
    public static double MarkSide(double side, double scaledHeight, double plainHeight) =>
        plainHeight > 0 && scaledHeight > plainHeight ? Math.Round(side * scaledHeight / plainHeight) : side;
}
