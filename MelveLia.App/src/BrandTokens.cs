/*
 * Reads a brand palette, a XAML resource file of Color elements from the app's Assets/Brand
 * folder, into a dictionary from each x:Key to its red, green and blue bytes, choosing the dark or
 * light file by the flag. Hex and Rgb turn one looked-up token into "#rrggbb" text or a packed
 * integer, and both give null for a token the palette lacks. Map and ToastMap pair app resource
 * names with the brand keys they take their colour from. A palette that cannot be read or parsed
 * loads as empty, so every later lookup yields null rather than throwing.
 */
using System.Globalization;
using System.Xml.Linq;

namespace MelveLia.App;

/// <summary>
/// Brand colours, parsed in one place, and the mapping from the app's resource names to the
/// brand tokens they take their colour from.
/// </summary>
internal static class BrandTokens
{
    /// <summary>
    /// x:Key lives in this namespace, so an unqualified "Key" attribute lookup would find nothing.
    /// </summary>
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

    public static readonly IReadOnlyList<(string Resource, string BrandKey)> Map =
    [
        ("PineBrush", "DkPinePrimary"),
        ("PineHoverBrush", "DkPinePrimaryStrong"),
        ("PineSoftBrush", "DkPineSoftTint"),
        ("OnPrimaryBrush", "DkPineOnPrimary"),
        ("FirInkBrush", "DkAppInk"),
        ("TextSecondaryBrush", "DkAppInk2"),
        ("TextTertiaryBrush", "DkAppInk3"),
        ("HairlineBrush", "DkAppHair"),
        ("HairlineStrongBrush", "DkAppHair2"),
        ("EdgeBrush", "DkAppEdge"),
        ("PageBrush", "DkAppPage"),
        ("SidebarBrush", "DkAppSidebar"),
        ("CardBrush", "DkAppCard"),
        ("CardRaisedBrush", "DkAppCardRaised"),
        ("HoverBrush", "DkAppHover"),
        ("DangerBrush", "DkSignalError"),
        ("DangerContainerBrush", "DkSignalErrorContainer"),
        ("WarningBrush", "DkSignalWarning"),
        ("WarningContainerBrush", "DkSignalWarningContainer"),
        ("InfoBrush", "DkSignalInfo"),
        ("ActiveBrush", "DkPineSelected"),
    ];

    /// <summary>The brand tokens behind the toast's own brushes.</summary>
    public static readonly IReadOnlyList<(string Resource, string BrandKey)> ToastMap =
    [
        ("ToastTextBrush", "DkAppInk"),
        ("ToastMetaBrush", "DkAppInk2"),
        ("ToastActionBrush", "DkPinePrimary"),
        ("ToastTrackBrush", "DkAppHair2"),
    ];

    /// <summary>"#RRGGBB" for a brand token, or null.</summary>
    public static string? Hex(IReadOnlyDictionary<string, (byte R, byte G, byte B)> colors, string token)
    {
        if (!colors.TryGetValue(token, out var c))
        {
            return null;
        }

        // Lowercase two-digit hex per channel: (0x1A, 0x2B, 0x3C) becomes "#1a2b3c".
        return $"#{c.R:x2}{c.G:x2}{c.B:x2}";
    }

    /// <summary>0x00RRGGBB for a brand token, or null.</summary>
    public static uint? Rgb(IReadOnlyDictionary<string, (byte R, byte G, byte B)> colors, string token)
    {
        if (!colors.TryGetValue(token, out var c))
        {
            return null;
        }

        // Red lands in bits 16-23, green in 8-15, blue in 0-7: R=0x12, G=0x34, B=0x56 gives
        // 0x00123456.
        return (uint)c.R << 16 | (uint)c.G << 8 | c.B;
    }

    /// <summary>The brand file for the dark or the light theme.</summary>
    public static string FileName(bool light)
    {
        return light ? "MelveLiaBrand.Light.xaml" : "MelveLiaBrand.Dark.xaml";
    }

    /// <summary>Parse Assets/Brand/MelveLiaBrand.Dark.xaml or the Light one.</summary>
    public static IReadOnlyDictionary<string, (byte R, byte G, byte B)> Load(bool light)
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Brand", FileName(light));
            return Parse(File.ReadAllText(path));
        }
        catch (System.Exception)
        {
            // A missing file, unreadable text or malformed XML all end here.
            return new Dictionary<string, (byte R, byte G, byte B)>();
        }
    }

    public static IReadOnlyDictionary<string, (byte R, byte G, byte B)> Parse(string xaml)
    {
        var map = new Dictionary<string, (byte R, byte G, byte B)>(StringComparer.Ordinal);
        // Only direct children of the root are scanned; nested elements are never reached.
        foreach (var el in XDocument.Parse(xaml).Root!.Elements())
        {
            if (el.Name.LocalName != "Color")
            {
                continue;
            }

            var key = el.Attribute(X + "Key")?.Value;
            if (key is null)
            {
                continue;
            }

            // "#AARRGGBB", opaque only. Nothing in the brand palette is translucent.
            var s = el.Value.Trim();
            // Nine characters means '#' plus eight hex digits; "#FF1A2B3C" passes, while
            // "#801A2B3C" (not opaque) and "#1A2B3C" (too short) are skipped.
            if (s.Length != 9
                || s[0] != '#'
                || !uint.TryParse(s.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)
                || v >> 24 != 0xFF)
            {
                continue;
            }

            // Keys compare ordinally, so case matters, and a later duplicate key overwrites the
            // earlier one.
            map[key] = ((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }

        return map;
    }
}
