using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace MelveLia.App.Views.Controls;

/// <summary>
/// The MelveLia lockup at a given type size, drawn from the vector asset rather than raster
/// exports so it is sharp at any size or scale.
/// </summary>
public sealed partial class Wordmark : UserControl
{
    /// <summary>Design units per em of the lettering.</summary>
    private const double UnitsPerEm = 2000.0;
    /// <summary>Cap height of the lettering, in design units.</summary>
    private const double CapHeight = 1400.0;

    /// <summary>Glyph render height in device-independent pixels.</summary>
    public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
        nameof(Size),
        typeof(double),
        typeof(Wordmark),
        new PropertyMetadata(15d, OnSizeChanged));

    /// <summary>The bounds the light lockup's ink spans, read from its own viewBox so a regenerated
    /// asset cannot drift out of step with the sizing. Defaults to the known box.</summary>
    private static readonly Lazy<(double Top, double Height)> InkBox = new(ReadInkBox);

    public Wordmark()
    {
        InitializeComponent();

        // A theme switch swaps the artwork. Sizing does not depend on the theme.
        ActualThemeChanged += (_, _) => ApplySource();
        ApplySource();
        ApplySize();
    }

    /// <summary>The lockup's glyph height in device-independent pixels.</summary>
    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    private static void OnSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is Wordmark wordmark)
        {
            wordmark.ApplySize();
        }
    }

    private void ApplySize()
    {
        // Size can change before the named parts exist. The constructor sizes again after
        // InitializeComponent.
        if (Lockup is null)
        {
            return;
        }

        // The image cannot crop, so sizing is done explicitly: glyphs render at `Size` per em, the
        // image is as tall as the ink, and the margins shift the box relative to the cap height.
        var (inkTop, inkHeight) = InkBox.Value;
        // At Size 15 with the known box: scale 0.0075, height 1962 × 0.0075 ≈ 14.7, top margin
        // (−1487 + 1400) × 0.0075 ≈ −0.65, bottom margin −475 × 0.0075 ≈ −3.56.
        var scale = Size / UnitsPerEm;
        var inkBottom = inkTop + inkHeight;

        Lockup.Height = inkHeight * scale;
        Lockup.Margin = new Thickness(0, (inkTop + CapHeight) * scale, 0, -inkBottom * scale);
    }

    private void ApplySource()
    {
        if (Lockup is null)
        {
            return;
        }

        // The dark theme takes the dark artwork, every other theme the light one.
        var asset = ActualTheme == ElementTheme.Dark ? "melvelia-dark.svg" : "melvelia-light.svg";

        try
        {
            Lockup.Source = new SvgImageSource(new System.Uri($"ms-appx:///Assets/Brand/{asset}"));
        }
        catch (System.Exception)
        {
            // Missing or unparsable asset: leave the previous source rather than faulting.
        }
    }

    /// <summary>Read the ink bounds from the light asset's own <c>viewBox</c> so a regenerated
    /// asset cannot drift out of step with the sizing.</summary>
    private static (double Top, double Height) ReadInkBox()
    {
        try
        {
            var svg = File.ReadAllText(Path.Combine(
                AppContext.BaseDirectory, "Assets", "Brand", "melvelia-light.svg"));

            // A viewBox is "minX minY width height", so groups 2 and 4 hold the top and the
            // height. The pattern needs single spaces; any other layout falls back.
            var match = Regex.Match(svg, @"viewBox=""([-\d.]+) ([-\d.]+) ([-\d.]+) ([-\d.]+)""");
            if (match.Success)
            {
                var top = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                var height = double.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);
                // A zero or negative height falls back rather than collapsing the image.
                if (height > 0)
                {
                    return (top, height);
                }
            }
        }
        catch (System.Exception)
        {
            // Fall through to the known box rather than failing the page.
        }

        // The known box, used when the file cannot be read or parsed.
        return (-1487d, 1962d);
    }
}
