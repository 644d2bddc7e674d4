/*
 * Builds a dialog with the passphrase twice and a hidden error line. Each Export click checks the
 * two boxes and keeps the dialog open while they fail. The method returns the first box's
 * passphrase once the dialog closes through Export, and null for Cancel or any other close.
 */
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using MediaBrush = Microsoft.UI.Xaml.Media.Brush;
using MediaSolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;

namespace MelveLia.App.Views;

/// <summary>The question asked before a .kdbx export: the passphrase the new file is encrypted with.</summary>
internal static class ExportDialogs
{
    /// <summary>
    /// The passphrase typed twice, or null when the reader cancelled. It protects only the exported
    /// file; the vault's own passphrase is not asked for and not used.
    /// </summary>
    public static async Task<string?> AskForPassphraseAsync(XamlRoot root, string contents, string fileName)
    {
        var first = new PasswordBox { Header = "Passphrase for the file" };
        var again = new PasswordBox { Header = "Type it again" };
        // The error colour falls back to Firebrick when `DangerBrush` is missing or is not a
        // brush.
        var error = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Foreground = Application.Current.Resources.TryGetValue("DangerBrush", out var brush) && brush is MediaBrush danger
                ? danger : new MediaSolidColorBrush(Colors.Firebrick),
        };
        var panel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = $"{fileName} will hold {contents}, encrypted with the passphrase you choose here. "
                        + "Anyone who has the file and this passphrase can read every password in it.",
                    TextWrapping = TextWrapping.Wrap,
                },
                first,
                again,
                error,
            },
        };
        var dialog = AppThemePalette.Themed(new ContentDialog
        {
            Title = "Encrypt the export",
            Content = new ScrollViewer { Content = panel },
            PrimaryButtonText = "Export",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        }, root);
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // An empty first box is checked first, so two empty boxes read "Choose a passphrase."
            // An empty error text means both checks passed.
            error.Text = first.Password.Length == 0 ? "Choose a passphrase."
                : first.Password != again.Password ? "The two passphrases are not the same." : "";
            error.Visibility = error.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Cancelling the click keeps the dialog open, so `ShowAsync` returns Primary only
            // after a valid passphrase.
            args.Cancel = error.Text.Length > 0;
        };
        // The boxes still hold their values after the dialog closes, so the password is read from
        // them here.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? first.Password : null;
    }
}
