/*
 * Builds the vault sidebar in code: one button row per filter, then an Organize row and two action
 * rows, each a grid of icon, label and count. The rows are made once in the constructor. Bind
 * refreshes the counts and the highlighted filter from the vault controller, and SetCompact hides
 * labels and counts for the narrow rail. Clicking a filter row applies that filter while keeping
 * the current search query.
 */
using System;
using System.Collections.Generic;
using MelveLia.App.Vault;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace MelveLia.App.Views.Panes;

/// <summary>
/// The vault's left column: the lists the vault can be filtered to, each with its count, and the
/// ways into Organize, Import and Settings. As a rail it shows only the icons.
/// </summary>
public sealed partial class SidebarPane : UserControl
{
    /// <summary>
    /// The order here is the order the rows appear in; each filter is paired with its icon glyph.
    /// </summary>
    private static readonly (VaultFilter Filter, string Glyph)[] Filters =
    [
        (VaultFilter.All, "\uE8A9"),
        (VaultFilter.Favorites, "\uE734"),
        (new VaultFilter(VaultFilterKind.Totp, null, ""), "\uE916"),
        (new VaultFilter(VaultFilterKind.Weak, null, ""), "\uE7BA"),
        (new VaultFilter(VaultFilterKind.Reused, null, ""), "\uE8C8"),
        (new VaultFilter(VaultFilterKind.Breached, null, ""), "\uE730"),
        (new VaultFilter(VaultFilterKind.Expired, null, ""), "\uE823"),
        (VaultFilter.Bin, "\uE74D"),
    ];

    /// <summary>
    /// Kept so Bind and SetCompact can reach each row's label and count after construction.
    /// </summary>
    private readonly List<(VaultFilter Filter, Button Row, TextBlock Label, TextBlock Count)> _filters = [];
    private readonly (Button Row, TextBlock Label, TextBlock Count) _organize;
    private readonly List<TextBlock> _actionLabels = [];
    /// <summary>
    /// Remembered so Bind does not show the Organize count again while in rail mode.
    /// </summary>
    private bool _compact;

    private VaultController Vault => App.Current.Vault;

    public SidebarPane()
    {
        InitializeComponent();
        foreach (var (filter, glyph) in Filters)
        {
            var (row, label, count) = Row(glyph, filter.Title);
            // The search text currently in use is carried into the new filter, so switching lists
            // keeps the query.
            row.Click += (_, _) => Vault.ApplyFilter(filter.WithQuery(Vault.Filter.Query));
            FilterList.Children.Add(row);
            _filters.Add((filter, row, label, count));
        }
        _organize = Row("\uE8CB", "Organize");
        _organize.Row.Click += (_, _) => Vault.OpenOrganize();
        ActionList.Children.Add(_organize.Row);
        AddAction("\uE8B5", "Import", () => Vault.OpenImport());
        AddAction("\uE713", "Settings", () => Vault.OpenSettings());
    }

    /// <summary>Icons only, for a narrow window.</summary>
    public void SetCompact(bool compact)
    {
        _compact = compact;
        var shown = compact ? Visibility.Collapsed : Visibility.Visible;
        // Action rows' counts are not touched here; AddAction collapses them for good.
        foreach (var (_, _, label, count) in _filters) { label.Visibility = shown; count.Visibility = shown; }
        _organize.Label.Visibility = shown;
        _organize.Count.Visibility = shown;
        foreach (var label in _actionLabels) label.Visibility = shown;
    }

    public void Bind()
    {
        var current = Vault.Filter;
        foreach (var (filter, row, _, count) in _filters)
        {
            count.Text = Vault.CountIn(filter).ToString();
            // Only the filter kind is compared, and no row is highlighted while Settings or
            // Organize fills the main view.
            var on = filter.Kind == current.Kind && Vault.View is not (AppView.Settings or AppView.Organize);
            // Without an ActiveBrush resource the row falls back to its style's background.
            if (on && AppThemePalette.Brush("ActiveBrush") is { } active) row.Background = active;
            else row.ClearValue(BackgroundProperty);
        }
        var suggestions = Vault.OrganizeSuggestions;
        _organize.Count.Text = suggestions > 0 ? suggestions.ToString() : "";
        // Zero suggestions shows nothing: empty text and a collapsed count.
        _organize.Count.Visibility = suggestions > 0 && !_compact ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AddAction(string glyph, string name, Action run)
    {
        var (row, label, count) = Row(glyph, name);
        count.Visibility = Visibility.Collapsed;
        row.Click += (_, _) => run();
        ActionList.Children.Add(row);
        _actionLabels.Add(label);
    }

    private static (Button Row, TextBlock Label, TextBlock Count) Row(string glyph, string name)
    {
        var label = new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var count = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Style = (Style)Application.Current.Resources["MetaTextStyle"] };
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Icon and count take their own width; the label takes the rest and trims with an
        // ellipsis.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new FontIcon { Glyph = glyph, FontSize = 16 });
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        Grid.SetColumn(count, 2);
        grid.Children.Add(count);
        var row = new Button { Content = grid, Style = (Style)Application.Current.Resources["NavItemButtonStyle"] };
        // Name and tooltip are set on the button itself, so the row stays named when its label is
        // hidden in rail mode.
        AutomationProperties.SetName(row, name);
        ToolTipService.SetToolTip(row, name);
        return (row, label, count);
    }
}
