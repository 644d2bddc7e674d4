/*
 * Builds a button style based on the app's `DefaultButtonStyle` when that resource exists. If the
 * palette has a danger brush, the style takes it for background and border, with white text. The
 * style goes on the chosen button, and the same dialog is returned so calls can chain.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace MelveLia.App.Views;

/// <summary>Marks the button of a dialog that destroys something, written in the danger colour.</summary>
internal static class DestructiveDialog
{
    public static ContentDialog Destructive(ContentDialog dialog, ContentDialogButton button = ContentDialogButton.Primary)
    {
        var style = new Style(typeof(Button));
        // Basing on the default style keeps its other setters; when the resource is missing, the
        // new style stands alone.
        if (Application.Current.Resources.TryGetValue("DefaultButtonStyle", out var basis) && basis is Style based)
            style.BasedOn = based;
        if (AppThemePalette.Brush("DangerBrush") is { } danger)
        {
            style.Setters.Add(new Setter(Control.BackgroundProperty, danger));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, danger));
            style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Microsoft.UI.Colors.White)));
        }
        // Primary, and any other value such as None, styles the primary button.
        switch (button)
        {
            case ContentDialogButton.Secondary: dialog.SecondaryButtonStyle = style; break;
            case ContentDialogButton.Close: dialog.CloseButtonStyle = style; break;
            default: dialog.PrimaryButtonStyle = style; break;
        }
        return dialog;
    }
}
