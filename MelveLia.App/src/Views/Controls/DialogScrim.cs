using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Linq;

namespace MelveLia.App.Views.Controls;

/// <summary>
/// Dismiss a dialog by clicking its backdrop. Attach to the page's scrim and every guard flows
/// through ContentDialog.Hide() unchanged, so none of them can be bypassed from here.
/// </summary>
public static class DialogScrim
{
  /// <summary>
  /// Off by default; only an element set to true dismisses.
  /// </summary>
  public static readonly DependencyProperty CancelsProperty =
    DependencyProperty.RegisterAttached(
      "Cancels",
      typeof(bool),
      typeof(DialogScrim),
      new PropertyMetadata(false, OnCancelsChanged));

  /// <summary>True if tapping this element dismisses the dialog hosting it.</summary>
  public static bool GetCancels(UIElement element) => (bool)element.GetValue(CancelsProperty);

  public static void SetCancels(UIElement element, bool value) => element.SetValue(CancelsProperty, value);

  private static void OnCancelsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
  {
    if (d is not UIElement element)
    {
      return;
    }

    // Removing first means setting true twice attaches one handler, and false detaches it.
    element.Tapped -= OnTapped;
    if ((bool)e.NewValue)
    {
      element.Tapped += OnTapped;
    }
  }

  private static void OnTapped(object? sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
  {
    // With no dialog found the tap is left unhandled.
    if (sender is not UIElement element || OpenDialog(element) is not ContentDialog dialog)
    {
      return;
    }

    // Handled = true swallows the tap, so dismissal cannot reach the page beneath the dialog.
    e.Handled = true;
    dialog.Hide();
  }

  /// <summary>
  /// The innermost dialog among the scrim's ancestors, else the first dialog open in a popup
  /// under the scrim's XamlRoot. ContentDialog opens as a popup under the XamlRoot, which is
  /// never an ancestor of the scrim, so the popup search covers that case.
  /// </summary>
  private static ContentDialog? OpenDialog(UIElement scrim)
  {
    // The walk starts at the scrim itself.
    for (DependencyObject? node = scrim; node is not null; node = VisualTreeHelper.GetParent(node))
    {
      if (node is ContentDialog dialog)
      {
        return dialog;
      }
    }

    var root = scrim.XamlRoot;
    if (root is null)
    {
      return null;
    }

    // With several dialog popups open, the first one returned is hidden.
    return VisualTreeHelper.GetOpenPopupsForXamlRoot(root)
      .Select(p => p.Child)
      .OfType<ContentDialog>()
      .FirstOrDefault();
  }
}
