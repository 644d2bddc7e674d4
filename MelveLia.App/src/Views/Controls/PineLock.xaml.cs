using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace MelveLia.App.Views.Controls;

/// <summary>
/// The mark a title carries: the pine-and-lock mark, the Passwords or the MelveLia icon, or the
/// info glyph, each drawn from the bitmap that fits its size.
/// </summary>
public sealed partial class PineLock : UserControl
{
    private AppMarkKind _kind = AppMarkKind.Pine;

    public PineLock()
    {
        InitializeComponent();
        Apply();
    }

    public AppMarkKind Kind
    {
        get => _kind;
        set
        {
            if (_kind == value) return;
            _kind = value;
            Apply();
        }
    }

    /// <summary>
    /// The bitmap is picked again on every size change, so it fits the new size.
    /// </summary>
    private void PineLock_SizeChanged(object sender, SizeChangedEventArgs e) => Apply();

    private void Apply()
    {
        var info = _kind == AppMarkKind.Info;
        InfoGlyph.Visibility = info ? Visibility.Visible : Visibility.Collapsed;
        MarkImage.Visibility = info ? Visibility.Collapsed : Visibility.Visible;
        if (info)
        {
            // The glyph is 80% of the height, for example 20 → 16. Before layout it falls back to
            // 16.
            InfoGlyph.FontSize = ActualHeight > 0 ? ActualHeight * 0.8 : 16;
            return;
        }
        // Three kinds are drawn from another kind's bitmap set; every other kind is drawn as
        // itself.
        var drawn = _kind switch
        {
            AppMarkKind.Pine => AppMarkKind.Mark,
            AppMarkKind.Passwords => AppMarkKind.Icon,
            AppMarkKind.MelveLia => AppMarkKind.Site,
            _ => _kind,
        };
        // Before layout ActualWidth is 0, so the set Width is used. Off-tree the scale is taken as
        // 1.
        var size = ActualWidth > 0 ? ActualWidth : Width;
        MarkImage.Source = new BitmapImage(new Uri(AppMark.SourceFor(size, XamlRoot?.RasterizationScale ?? 1, drawn)));
    }
}
