using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace MelveLia.App;

// Same colour as the page behind it: a desktop acrylic controller with full tint and luminosity
// opacity. The configuration's IsInputActive is refreshed from the default configuration whenever
// that changes.
internal sealed class PageColorBackdrop : SystemBackdrop
{
    private DesktopAcrylicController? _controller;
    private SystemBackdropConfiguration? _config;
    private Color _color;

    public PageColorBackdrop(Color color) => _color = color;

    public Color Color
    {
        get => _color;
        set
        {
            _color = value;
            // Before a target connects there is no controller; the stored colour is applied when
            // one is created.
            if (_controller is not null)
            {
                _controller.TintColor = value;
                // Kept equal to the tint so the same colour shows when the acrylic itself is not
                // drawn.
                _controller.FallbackColor = value;
            }
        }
    }

    protected override void OnTargetConnected(Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop connectedTarget,
        Microsoft.UI.Xaml.XamlRoot xamlRoot)
    {
        base.OnTargetConnected(connectedTarget, xamlRoot);
        try
        {
            _config = GetDefaultSystemBackdropConfiguration(connectedTarget, xamlRoot);
            _controller = new DesktopAcrylicController
            {
                TintColor = _color,
                FallbackColor = _color,
                // One colour, not a colour wash over the acrylic: the wallpaper would bleed through.
                TintOpacity = 1.0f,
                LuminosityOpacity = 1.0f
            };
            _controller.SetSystemBackdropConfiguration(_config);
            _controller.AddSystemBackdropTarget(connectedTarget);
        }
        catch (Exception ex)
        {
            // Logged rather than thrown, so a failed setup does not reach the caller.
            AppThemePalette.Log("backdrop connect " + ex);
        }
    }

    protected override void OnTargetDisconnected(Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop disconnectedTarget)
    {
        try
        {
            _controller?.RemoveSystemBackdropTarget(disconnectedTarget);
            _controller?.Dispose();
        }
        catch (Exception) { } // disconnect path: the window is going away either way
        // Cleared even when removal or disposal threw, so a later connect starts afresh and
        // configuration changes are ignored until then.
        _controller = null;
        _config = null;
        base.OnTargetDisconnected(disconnectedTarget);
    }

    protected override void OnDefaultSystemBackdropConfigurationChanged(
        Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop target,
        Microsoft.UI.Xaml.XamlRoot xamlRoot)
    {
        if (_config is null)
            return;
        try
        {
            var fresh = GetDefaultSystemBackdropConfiguration(target, xamlRoot);
            // Only IsInputActive is copied into the configuration the controller already holds;
            // the fresh object is never handed to it.
            _config.IsInputActive = fresh.IsInputActive;
        }
        catch (Exception) { }
    }
}
