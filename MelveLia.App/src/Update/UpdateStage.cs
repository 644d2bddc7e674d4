namespace MelveLia.App.Update;

/// <summary>The legs of one update, in the order they run.</summary>
public enum UpdateStage
{
    /// <summary>
    /// Declaration order is run order. Each band in UpdateStageProgress starts where the previous
    /// stage's band ends.
    /// </summary>
    Download,
    Verify,
    Extract,
    Apply,
}

/// <summary>One progress bar across the whole update: each stage fills its own band of it.</summary>
public static class UpdateStageProgress
{
    /// <summary>Where a stage's band ends and where it starts (End, Start), as fractions of the bar.</summary>
    public static (double End, double Start) Band(UpdateStage stage) => stage switch
    {
        UpdateStage.Download => (0.80, 0.00),
        UpdateStage.Verify => (0.85, 0.80),
        UpdateStage.Extract => (0.97, 0.85),
        _ => (1.00, 0.97),
    };

    /// <summary>The bar's fill for <paramref name="fraction"/> of the way through a stage.</summary>
    public static double Overall(UpdateStage stage, double fraction)
    {
        var (end, start) = Band(stage);
        // For example, halfway through Verify gives 0.80 + 0.05 × 0.5 = 0.825. The clamp keeps a
        // stage from spilling into a neighbour's band.
        return start + (end - start) * Math.Clamp(fraction, 0, 1);
    }
}
