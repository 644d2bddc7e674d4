using Windows.UI.ViewManagement;

namespace MelveLia.App;

// Shared animation timings for the whole app.
internal static class Motion
{
    /// <summary>
    /// These durations are fixed values that never check AnimationsEnabled, so callers must skip or
    /// shorten animations themselves.
    /// </summary>
    public static readonly TimeSpan Fade = TimeSpan.FromMilliseconds(150);
    public static readonly TimeSpan Move = TimeSpan.FromMilliseconds(250);

    // cubic-bezier(0.32, 0.72, 0, 1). Front-loaded rather than symmetric, so the thing
    // being shown already looks like it's arrived by frame two.
    public static readonly (double X1, double Y1, double X2, double Y2) Curve = (0.32, 0.72, 0, 1);

    // Distance an entrance travels as it settles.
    public const double Rise = 12;

    // Read at use rather than cached - the user can flip the system setting while the
    // app is running.
    //
    // If the system settings cannot be read, animations are treated as enabled.
    public static bool AnimationsEnabled
    {
        get
        {
            // The bare catch covers any failure creating or querying UISettings, not one specific
            // exception type.
            try
            {
                return new UISettings().AnimationsEnabled;
            }
            catch
            {
                return true;
            }
        }
    }
}
