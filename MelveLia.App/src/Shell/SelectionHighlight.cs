using MelveLia.Crypto;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace MelveLia.App;

/// <summary>Selected text in every text box takes the brand's pine instead of Windows' accent colour.</summary>
internal static class SelectionHighlight
{
    private const string Key = "TextControlSelectionHighlightColor";

    public static void Install()
    {
        var colors = AppThemePalette.Brand(AppThemeSettings.Default.Resolved());
        if (!colors.TryGetValue("DkPinePrimary", out var pine)) return;
        Application.Current.Resources[Key] = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, pine.r, pine.g, pine.b));
    }
}
