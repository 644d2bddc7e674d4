/*
 * Picks the empty detail pane's message from the vault's item count, current filter and filtered
 * entries, and shows the New menu button only for an empty vault outside the bin; the message and
 * button change only when Bind runs.
 */
using MelveLia.App.Vault;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace MelveLia.App.Views.Panes;

public sealed partial class EmptyDetailView : UserControl
{
    private VaultController Vault => App.Current.Vault;

    public EmptyDetailView()
    {
        InitializeComponent();
        NewButton.Flyout = NewItemMenu.Build(FlyoutPlacementMode.Bottom);
    }

    public void Bind()
    {
        bool noEntries = Vault.Items.Count == 0;
        bool bin = Vault.Filter.Kind == VaultFilterKind.Bin;
        // For example, with items present, Bin filter on and nothing filtered, the message says
        // the bin is empty.
        MessageText.Text = noEntries && !bin ? "Nothing in the vault yet."
            : Vault.FilteredEntries.Count > 0 ? "Pick an item"
            : bin ? "Nothing is in the recycle bin."
            : "Nothing matches this filter.";
        NewButton.Visibility = noEntries && !bin ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    }
}
