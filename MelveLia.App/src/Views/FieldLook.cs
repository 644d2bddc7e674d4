namespace MelveLia.App.Views;

/// <summary>
/// The WinUI field and switch resources the app repoints at its own brushes (AppThemePalette.ApplyFieldLook):
/// text boxes take the card ground, the edge and a pine focus; an off switch takes the edge and the ink.
/// </summary>
public static class FieldLook
{
    /// <summary>Field brush key and the app brush it takes ("Transparent" for none).</summary>
    public static readonly (string Key, string Source)[] Brushes =
    [
        ("TextControlBackground", "CardBrush"),
        ("TextControlBackgroundPointerOver", "CardBrush"),
        ("TextControlBackgroundFocused", "CardBrush"),
        ("TextControlBorderBrush", "EdgeBrush"),
        ("TextControlBorderBrushPointerOver", "HairlineStrongBrush"),
        ("TextControlBorderBrushFocused", "PineBrush"),
        ("TextControlBorderBrushDisabled", "EdgeDisabledBrush"),
        ("TextControlElevationBorderBrush", "Transparent"),
        ("TextControlElevationBorderFocusedBrush", "PineBrush"),
    ];

    /// <summary>Field border thicknesses in pixels.</summary>
    public static readonly (string Key, double Px)[] Thicknesses =
    [
        ("TextControlBorderThemeThickness", 1),
        ("TextControlBorderThemeThicknessFocused", 2),
    ];

    /// <summary>Brushes of a switch that is off.</summary>
    public static readonly (string Key, string Source)[] OffSwitchBrushes =
    [
        ("ToggleSwitchStrokeOff", "EdgeBrush"),
        ("ToggleSwitchStrokeOffPointerOver", "HairlineStrongBrush"),
        ("ToggleSwitchKnobFillOff", "TextSecondaryBrush"),
        ("ToggleSwitchKnobFillOffPointerOver", "FirInkBrush"),
    ];

    /// <summary>The off switch's track fills: an app brush's colour at a fraction of full opacity.</summary>
    public static readonly (string Key, string Source, double Alpha)[] OffSwitchColors =
    [
        ("ControlAltFillColorSecondary", "FirInkBrush", 0.04),
        ("ControlAltFillColorTertiary", "FirInkBrush", 0.08),
        ("ControlAltFillColorQuaternary", "FirInkBrush", 0.12),
    ];
}
