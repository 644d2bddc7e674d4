/*
 * Renders the selected item as rows built in code inside `FieldsPanel`. `Bind` passes
 * `Vault.Selected` to `Show`. `Show` skips the work when the entry and its one-time code are
 * unchanged, unless a redraw is forced. Reveal state is a set of labels that survives redraws of
 * the same item and is cleared when the item's id changes. A reveal, or a hide request from
 * `SecretsOnScreen`, redraws the whole item. Copy, Edit, favorite and Restore all go through the
 * `VaultController`.
 */
using System;
using System.Collections.Generic;
using MelveLia.App.Vault;
using MelveLia.Crypto;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace MelveLia.App.Views.Panes;

/// <summary>
/// The selected item, read-only: its fields as label and value, a concealed one hidden until revealed,
/// each with its copy; Edit, the favorite mark, and Restore for an item in the recycle bin.
/// </summary>
public sealed partial class EntryDetailView : UserControl
{
    /// <summary>
    /// Keyed by the row's label, not by a field key, so two concealed rows with the same label are
    /// revealed together.
    /// </summary>
    private readonly HashSet<string> _revealed = [];
    private string? _code;

    private VaultController Vault => App.Current.Vault;

    public EntryDetailView()
    {
        InitializeComponent();
        // What was revealed comes down when the window loses focus and on a lock.
        Loaded += (_, _) => SecretsOnScreen.HideRequested += OnHideRequested;
        // The handler is attached only while loaded, so an unloaded view takes no hide requests
        // and is not kept alive by the event.
        Unloaded += (_, _) => SecretsOnScreen.HideRequested -= OnHideRequested;
    }

    /// <summary>The item the view shows.</summary>
    public LoginEntry? ShownEntry { get; private set; }

    public void Bind() => Show(Vault.Selected, redraw: false);

    private void Show(LoginEntry? entry, bool redraw)
    {
        // The one-time code moves on by itself, so a new code redraws the item too.
        var code = entry is { IsLogin: true } ? Totp.Preview(entry.TotpSecret, DateTimeOffset.UtcNow.ToUnixTimeSeconds())?.Code : null;
        // A one-time code that has moved on makes `code` differ, so a `Bind` with the same entry
        // still redraws to show the new code.
        if (entry == ShownEntry && code == _code && !redraw) return;
        // A redraw of the same item keeps what was revealed; moving to another item conceals
        // everything again.
        if (entry?.Id != ShownEntry?.Id) _revealed.Clear();
        ShownEntry = entry;
        _code = code;
        // The rows are cleared even when there is no entry, so no values of the previous item stay
        // on screen.
        FieldsPanel.Children.Clear();
        if (entry is null) return;

        TitleText.Text = entry.ListLabel();
        SubtitleText.Text = ItemKindView.Subtitle(entry);
        FavoriteButton.IsChecked = entry.IsFavorite;
        FavoriteButton.Visibility = entry.IsDeleted ? Visibility.Collapsed : Visibility.Visible;
        EditButton.Visibility = entry.IsDeleted ? Visibility.Collapsed : Visibility.Visible;
        RestoreButton.Visibility = entry.IsDeleted ? Visibility.Visible : Visibility.Collapsed;

        if (entry.IsLogin)
        {
            AddRow("Username", entry.Username, false, () => Vault.CopyUsername(entry));
            AddRow("Password", entry.Password, true, () => Vault.CopyPassword(entry));
            AddRow("Website", entry.Url, false, () => Vault.CopyItemField(entry, "Website", entry.Url));
            // A null code becomes empty, and `AddRow` drops empty values, so a login without a
            // valid secret shows no code row.
            AddRow("One-time code", code ?? "", false, () => Vault.CopyTotp(entry));
        }
        // Logins use the fixed rows above; other kinds take their fields from their `ItemKinds`
        // definition, or none if the kind is unknown.
        foreach (var field in entry.IsLogin ? [] : ItemKinds.Find(entry.Kind)?.Fields ?? [])
        {
            var value = entry.Field(field.Key);
            AddRow(field.Label, value, field.Concealed, () => Vault.CopyItemField(entry, field.Label, value));
        }
        foreach (var field in entry.CustomFields ?? FieldList.Empty)
            AddRow(field.Name, field.Value, field.Concealed, () => Vault.CopyItemField(entry, field.Name, field.Value));
        AddRow("Notes", entry.Notes, false, () => Vault.CopyNotes(entry));
        // The folder row appears only for a non-blank folder and has no copy button.
        if (!string.IsNullOrWhiteSpace(entry.Folder))
            AddRow("Folder", VaultFilter.FolderName(entry.Folder), false, null);
    }

    /// <summary>Puts the keyboard on Edit; false when the view has none to offer.</summary>
    public bool FocusEdit() =>
        EditButton.Visibility == Visibility.Visible && EditButton.Focus(FocusState.Programmatic);

    private void AddRow(string label, string value, bool concealed, Action? copy)
    {
        // Blank values make no row at all, so empty fields never show.
        if (string.IsNullOrWhiteSpace(value)) return;
        // The id is captured now, so a later reveal is recorded for the item this row was built
        // for.
        var id = ShownEntry!.Id;
        // A plain field always shows; a concealed one shows only while its label is in
        // `_revealed`.
        var shown = !concealed || _revealed.Contains(label);
        var text = new TextBlock
        {
            Text = shown ? value : PasswordEdit.Mask,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = shown,
        };
        if (concealed) text.FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["MonoFontFamily"];
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Top };
        if (concealed)
        {
            var reveal = new Button { Content = shown ? "Hide" : "Reveal" };
            AutomationProperties.SetName(reveal, (shown ? "Hide " : "Reveal ") + label);
            reveal.Click += (_, _) =>
            {
                // `Remove` returns false when the label was hidden, so this toggles the reveal.
                // The vault is told only about a reveal, not about a hide.
                if (!_revealed.Remove(label)) { _revealed.Add(label); Vault.NoteRevealed(id); }
                // Rows are not updated in place; the whole item is rebuilt with the new reveal
                // state.
                Rebind();
            };
            buttons.Children.Add(reveal);
        }
        if (copy is not null)
        {
            var copyButton = new Button { Content = new FontIcon { Glyph = "\uE8C8", FontSize = 14 } };
            AutomationProperties.SetName(copyButton, "Copy " + label);
            ToolTipService.SetToolTip(copyButton, "Copy " + label);
            copyButton.Click += (_, _) => copy();
            buttons.Children.Add(copyButton);
        }
        // The star column lets the value wrap, while the auto column keeps the buttons at their
        // own width.
        var values = new Grid { ColumnSpacing = 8 };
        values.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        values.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        values.Children.Add(text);
        Grid.SetColumn(buttons, 1);
        values.Children.Add(buttons);
        var row = new StackPanel { Spacing = 4 };
        row.Children.Add(new TextBlock { Text = label, Style = (Style)Application.Current.Resources["FieldLabelStyle"] });
        row.Children.Add(values);
        FieldsPanel.Children.Add(row);
    }

    // A reveal redraws the same item.
    private void Rebind() => Show(ShownEntry, redraw: true);

    private void OnHideRequested(object? sender, EventArgs e)
    {
        // Nothing is redrawn when no value is revealed.
        if (_revealed.Count == 0) return;
        _revealed.Clear();
        Rebind();
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (ShownEntry is { } entry) Vault.OpenEdit(entry.Id);
    }

    private async void Favorite_Click(object sender, RoutedEventArgs e)
    {
        // By the time of the click the toggle has already flipped, so `IsChecked` is the new
        // favorite state.
        if (ShownEntry is { } entry) await Vault.SetFavoriteAsync(entry.Id, FavoriteButton.IsChecked == true);
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (ShownEntry is { } entry) await Vault.RestoreAsync(entry.Id);
    }
}
