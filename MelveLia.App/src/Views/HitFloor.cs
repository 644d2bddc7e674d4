using Microsoft.UI.Xaml.Data;

namespace MelveLia.App.Views;

/// <summary>
/// How far a button must be grown, in each direction, so that it has at least the pointer's
/// worth of target. Fitts' law cares about the area a pointer must come to rest in, not the
/// pixels of control inside it, and on a touch screen the finger's contact patch is several
/// times the width of a mouse cursor. Growing the hit rectangle without growing the control
/// keeps the mouse layout intact while opening the target the pointer actually inhabits.
/// </summary>
public static class HitFloor
{
    /// <summary>The smallest dimension a pointer occupies, in device-independent pixels.</summary>
    public const double Pointer = 32;

    /// <summary>
    /// The per-side growth for a control whose natural length along an axis is
    /// <paramref name="drawn"/>. Zero at or above the floor: controls already large enough
    /// are left untouched, so this never shrinks anything.
    /// </summary>
    public static double Growth(double drawn)
    {
        if (double.IsNaN(drawn) || double.IsInfinity(drawn) || drawn >= Pointer) return 0;
        // Half the shortfall goes to each side, so a 20-pixel control grows 6 above and 6 below,
        // spanning 32.
        return (Pointer - drawn) / 2;
    }
}

/// <summary>
/// Turns a control's natural height into the negative margin that gives it a
/// <see cref="HitFloor.Pointer"/> sized target.
/// </summary>
public sealed class HitFloorMargin : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Null, an integer or any other non-double becomes NaN, which gives zero growth instead of
        // an exception.
        var height = value is double d ? d : double.NaN;
        var grow = HitFloor.Growth(height);
        // Only top and bottom grow, because the input is a height.
        return new Microsoft.UI.Xaml.Thickness(0, -grow, 0, -grow);
    }

    /// <summary>
    /// This conversion only runs one way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        throw new NotSupportedException();
}
