using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace MelveLia.App.Vault;

// Locking the vault must take down what the person was looking at, not just
// warn it is over: every open dialog that was not marked to be kept is hidden.
internal static class LockClosesDialogs
{
    private static readonly ConditionalWeakTable<ContentDialog, object> Kept = new();

    // Marks a dialog that may stay open when the vault is locked.
    public static ContentDialog KeepOpen(ContentDialog dialog)
    {
        // Only the key's presence matters, so the stored value is simply the table itself. Weak
        // keys mean a mark never keeps a closed dialog alive.
        Kept.AddOrUpdate(dialog, Kept);
        return dialog;
    }

    // Hides every open dialog that was not marked kept and returns how many.
    // Each `Hide` runs that dialog's own closing handler and completes the
    // `ShowAsync` its opener awaited.
    public static int HideOpen(XamlRoot root)
    {
        // Without a root there is nothing to search, so none are counted.
        if (root is null)
        {
            return 0;
        }
        var hidden = 0;
        foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(root))
        {
            // Open popups whose child is not a `ContentDialog` are never touched.
            if (popup.Child is ContentDialog dialog && !Kept.TryGetValue(dialog, out _))
            {
                dialog.Hide();
                hidden++;
            }
        }
        return hidden;
    }
}
