using MelveLia.Crypto;
using MelveLia.App.Views;
using Microsoft.Win32;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace MelveLia.App;

/// <summary>
/// Repoints MelveLia's named brushes at the app's resolved variant. XAML
/// <c>ThemeResource</c> consumers therefore follow the app choice while every
/// existing brush keeps its key.
/// </summary>
internal static class AppThemePalette
{
    /// <summary>Where the palette logs what it applied. File-only on purpose.</summary>
    public static string LogPath { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelveLia", "theme.log");

    // The brand colours per variant, loaded once on first use.
    static readonly Lazy<IReadOnlyDictionary<string, (byte r, byte g, byte b)>> BrandLight =
        new(() => BrandTokens.Load(true));
    /// <summary>
    /// Lazy defaults to thread-safe, one load per process. A later token change needs a restart to
    /// show.
    /// </summary>
    static readonly Lazy<IReadOnlyDictionary<string, (byte r, byte g, byte b)>> BrandDark =
        new(() => BrandTokens.Load(false));

    internal static IReadOnlyDictionary<string, (byte r, byte g, byte b)> Brand(AppThemeKind kind) =>
        kind == AppThemeKind.Light ? BrandLight.Value : BrandDark.Value;

    public static void Apply(AppThemeKind kind, ResourceDictionary? dict = null, string where = "Apply")
    {
        // With no dictionary given, the application's own Resources are painted.
        dict ??= Microsoft.UI.Xaml.Application.Current.Resources;

        // PineLeafBrush is the brand green and doubles as a text/glyph color, so it gets a tone per variant.
        if (kind == AppThemeKind.Light) Set(dict, "PineLeafBrush", 47, 143, 102);
        else Set(dict, "PineLeafBrush", 127, 215, 173);

        var brand = Brand(kind);
        var painted = 0;
        // Ids missing from the variant are skipped and not counted. For example, "brand=40/42" in
        // the log means two ids were not found.
        foreach (var (key, id) in BrandTokens.Map)
        {
            if (!brand.TryGetValue(id, out var c)) continue;
            Set(dict, key, c.r, c.g, c.b);
            painted++;
        }
        var light = kind == AppThemeKind.Light;
        // The copies come after the brand loop because they read brushes it just painted. Copy
        // does nothing when the source is missing.
        Copy(dict, "ToastBrush", light ? "FirInkBrush" : "CardRaisedBrush");
        Copy(dict, "ToastBorderBrush", light ? "FirInkBrush" : "HairlineStrongBrush");
        // Toast keys always read the dark set, whichever variant is active.
        foreach (var (key, id) in BrandTokens.ToastMap)
            if (BrandDark.Value.TryGetValue(id, out var t)) Set(dict, key, t.r, t.g, t.b);

        // EdgeDisabled follows EdgeBrush; kept as its own brush because switch tracks and disabled controls bind it.
        Copy(dict, "EdgeDisabledBrush", "EdgeBrush");
        // Runs last because it aliases brushes painted above.
        ApplyFieldLook(dict);

        var page = PageColor(kind);
        Log($"{where} {kind} PageBrush=#{page.R:X2}{page.G:X2}{page.B:X2} live={Describe(dict, "PageBrush")} brand={painted}/{BrandTokens.Map.Count} PineSoftBrush={Describe(dict, "PineSoftBrush")}");
    }

    /// <summary>The ground colour itself, for code that cannot read a brush resource.</summary>
    public static Windows.UI.Color PageColor(AppThemeKind kind)
    {
        var brand = Brand(kind);
        // Both variants read the same id. A missing id gives opaque black.
        if (!brand.TryGetValue("DkAppPage", out var c))
            return Windows.UI.Color.FromArgb(255, 0, 0, 0);
        return Windows.UI.Color.FromArgb(255, c.r, c.g, c.b);
    }

    /// <summary>
    /// Stamps a dialog with the resolved app theme so its chrome follows the choice.
    ///
    /// Returns the dialog so call sites read <c>new ContentDialog{...}.Themed(root)</c>.
    /// </summary>
    public static T Themed<T>(this T dialog, XamlRoot? root) where T : ContentDialog
    {
        // Throws on a null dialog. A null root leaves the dialog's current XamlRoot alone.
        ArgumentNullException.ThrowIfNull(dialog);
        if (root is not null) dialog.XamlRoot = root;
        dialog.RequestedTheme = AppThemeSettings.Default.Resolved() == AppThemeKind.Light
            ? ElementTheme.Light : ElementTheme.Dark;
        // Under High Contrast a dialog gets the system window-text edge.
        if (HighContrastOn())
        {
            dialog.BorderThickness = new Thickness(2);
            dialog.BorderBrush = new SolidColorBrush(new Windows.UI.ViewManagement.UISettings()
                .UIElementColor(Windows.UI.ViewManagement.UIElementType.WindowText));
        }
        return dialog;
    }

    /// <summary>Menu flyout chrome edge: the theme's hairline, or the system window-text edge under High Contrast.</summary>
    public static Brush MenuEdgeBrush()
    {
        if (!HighContrastOn())
            return Brush("HairlineBrush")!;
        return new SolidColorBrush(new Windows.UI.ViewManagement.UISettings()
            .UIElementColor(Windows.UI.ViewManagement.UIElementType.WindowText));
    }

    /// <summary>Fills the active resource scope with generated field tokens.</summary>
    static void ApplyFieldLook(ResourceDictionary dict)
    {
        // Under High Contrast the field tokens are left alone so system colours stay in charge.
        if (HighContrastOn()) return;
        var transparent = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        foreach (var (key, source) in FieldLook.Brushes)
            dict[key] = source == "Transparent" ? transparent : dict[source];
        foreach (var (key, px) in FieldLook.Thicknesses)
            dict[key] = new Thickness(px);
        foreach (var (key, source) in FieldLook.OffSwitchBrushes)
            dict[key] = dict[source];
        foreach (var (key, source, alpha) in FieldLook.OffSwitchColors)
            if (dict[source] is SolidColorBrush b)
                dict[key] = Windows.UI.Color.FromArgb(
                    (byte)Math.Round(255 * alpha), b.Color.R, b.Color.G, b.Color.B);
    }

    /// <summary>Field focus accent: the theme's Pine, or the system highlight colour under High Contrast.</summary>
    public static Brush FieldFocusBrush()
    {
        if (!HighContrastOn())
            return Brush("PineBrush")!;
        return new SolidColorBrush(new Windows.UI.ViewManagement.UISettings()
            .UIElementColor(Windows.UI.ViewManagement.UIElementType.Highlight));
    }

    /// <summary>Whether Windows High Contrast mode is live (accessibility chrome outranks theme choice).</summary>
    internal static bool HighContrastOn()
    {
        // If the settings API throws, High Contrast counts as off.
        try { return new Windows.UI.ViewManagement.AccessibilitySettings().HighContrast; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Aligns the requested theme and the ground brush on one element, for surfaces
    /// that attach after the app has started.
    /// </summary>
    public static void ApplyTo(FrameworkElement element)
    {
        var kind = AppThemeSettings.Default.Resolved();
        element.RequestedTheme = kind == AppThemeKind.Light ? ElementTheme.Light : ElementTheme.Dark;
        // Without a solid PageBrush only the theme is set. Elements that are neither Control nor
        // Panel get the theme only.
        if (Brush("PageBrush") is not SolidColorBrush ground) return;
        switch (element)
        {
            case Control control: control.Background = ground; break;
            case Panel panel: panel.Background = ground; break;
        }
    }

    /// <summary>Resolves a brush through the active app resources.</summary>
    public static SolidColorBrush? Brush(string key)
    {
        // Null when the key is missing, not a solid brush, or the lookup throws.
        try { return Microsoft.UI.Xaml.Application.Current.Resources[key] as SolidColorBrush; }
        catch (Exception) { return null; }
    }

    /// <summary>Append a line to the theme log.</summary>
    public static void Log(string message)
    {
        // The third argument, 1,048,576, is 1 MiB.
        try { RollingLog.Append(LogPath, DateTimeOffset.Now.ToString("o") + " " + message, 1_048_576L); }
        catch { /* logging never throws */ }
    }

    static void Copy(ResourceDictionary d, string key, string from)
    {
        // Copies the colour, not the brush, so a later change to the source does not follow. A
        // missing or non-solid source leaves the key untouched.
        if (d.TryGetValue(from, out var v) && v is SolidColorBrush s) Set(d, key, s.Color.R, s.Color.G, s.Color.B);
    }

    static void Set(ResourceDictionary d, string key, byte r, byte g, byte b)
    {
        // Recolour the existing brush where there is one; otherwise add a new one.
        var c = Windows.UI.Color.FromArgb(255, r, g, b);
        try
        {
            // Recolouring in place keeps every consumer that already holds this brush in step.
            if (d[key] is SolidColorBrush existing) { existing.Color = c; return; }
        }
        catch (Exception) { /* Absent: add below */ }
        d[key] = new SolidColorBrush(c);
    }

    static string Describe(ResourceDictionary d, string key)
    {
        // The log shows "missing" for a non-solid value, or the exception's type name if the
        // lookup throws.
        try { return d[key] is SolidColorBrush b ? $"#{b.Color.R:X2}{b.Color.G:X2}{b.Color.B:X2}" : "missing"; }
        catch (Exception ex) { return ex.GetType().Name; }
    }
}
