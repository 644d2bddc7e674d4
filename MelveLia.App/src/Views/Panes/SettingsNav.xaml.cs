/*
 * Builds a settings navigation pane in code. It holds a grouped menu of toggle-button rows, one
 * per settings page, and a search result list that takes the menu's place while the search box has
 * text. The constructor creates every row once. Render then reapplies visibility, checked state,
 * labels and value lines from a snapshot, and stores the visibility predicate and passwords flag
 * that later searches reuse. Clicking a menu row raises Navigate with only a page id, while
 * opening a search hit clears the search and raises Navigate with the hit's key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace MelveLia.App.Views.Panes;

public sealed partial class SettingsNav : UserControl
{
    /// <summary>
    /// Keyed by page id with ordinal comparison. Build fills it and Render indexes it directly, so
    /// a page in SettingsMenu.Pages without an entry would make Render throw KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Only non-Danger zones get a title here; the Danger zone gets a hairline border instead,
    /// which Render never hides.
    /// </summary>
    private readonly Dictionary<SettingsZone, TextBlock> _zoneTitles = new();
    private readonly StackPanel _menu = new() { Spacing = 2 };
    private readonly StackPanel _results = new() { Spacing = 2, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Until the first Render this predicate accepts every page id, so a search typed earlier is
    /// filtered by nothing.
    /// </summary>
    private Func<string, bool> _shows = _ => true;
    private bool _passwordsOn = true;

    /// <summary>The page replaced; the search hit when the click opened a field
    /// directly so the page can reveal and scroll to it.</summary>
    public event EventHandler<SettingsNavigation>? Navigate;

    public SettingsNav()
    {
        // InitializeComponent must come first, since SearchBox and Entries are named XAML elements
        // used below.
        InitializeComponent();
        // Runs before Build, whose rows look up SettingsNavItemStyle in these same Resources.
        TextScaled.ScaleStyles(Resources, "SettingsNavItemStyle");
        Build();
        // Both panels stay in Entries for the pane's lifetime; searching only flips their
        // Visibility.
        Entries.Children.Add(_menu);
        Entries.Children.Add(_results);
    }

    /// <summary>Convenience: open with the search field focused.</summary>
    public void FocusSearch()
    {
        if (!SearchBox.Focus(FocusState.Programmatic))
        {
            // The pane is still loading its XAML — focus once it is in the tree.
            DispatcherQueue.TryEnqueue(() => SearchBox.Focus(FocusState.Programmatic));
        }
        // SelectAll runs at once, even when focus itself was deferred.
        SearchBox.SelectAll();
    }

    public void Render(string currentPage, SettingsSnapshot snapshot, bool developer)
    {
        // The closure captures this snapshot and flag; ShowResults and Search_KeyDown keep using
        // it until the next Render replaces it.
        _shows = id => SettingsMenu.Shows(SettingsMenu.Page(id), developer, AccountRowWords.OffersDisconnect(
            snapshot.Connected, snapshot.SignedOut), snapshot.PasswordsOn, snapshot.PasswordsAvailable);
        _passwordsOn = snapshot.PasswordsOn;
        OpenSiteButton.Visibility = snapshot.PasswordsOn ? Visibility.Collapsed : Visibility.Visible;
        foreach (SettingsPage page in SettingsMenu.Pages)
        {
            Entry entry = _entries[page.Id];
            bool shown = _shows(page.Id);
            entry.Button.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            // Only the current page ends up checked; this line also unchecks any row ticked by an
            // earlier click.
            entry.Button.IsChecked = page.Id == currentPage;
            string label = SettingsMenu.Label(page, snapshot.PasswordsOn);
            entry.Name.Text = label;
            AutomationProperties.SetName(entry.Button, label);
            string value = SettingsMenu.Value(page.Id, snapshot);
            entry.Value.Text = value;
            // An empty value collapses the second line, so the row shows just its name.
            entry.Value.Visibility = value.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Rows whose value needs attention switch to the warning brush; the rest use the
            // tertiary brush.
            entry.Value.Foreground = Brush(SettingsMenu.NeedsAttention(page.Id, snapshot)
                ? "WarningBrush" : "TextTertiaryBrush");
            AutomationProperties.SetHelpText(entry.Button, value);
        }
        foreach ((SettingsZone zone, TextBlock title) in _zoneTitles)
        {
            // A zone title stays visible while at least one of its pages passes the predicate.
            bool any = SettingsMenu.Pages.Any(p => p.Zone == zone && _shows(p.Id));
            title.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        }
        // Re-running the search keeps an open result list in step with the new snapshot and
        // predicate.
        if (SearchBox.Text.Length > 0) ShowResults();
    }

    private void Build()
    {
        // Distinct keeps first-seen order, so zones appear in the order their first page appears
        // in Pages.
        foreach (SettingsZone zone in SettingsMenu.Pages.Select(p => p.Zone).Distinct())
        {
            if (zone == SettingsZone.Danger)
            {
                _menu.Children.Add(new Border
                {
                    Height = 1,
                    Margin = new Thickness(10, 12, 10, 6),
                    Background = Brush("HairlineBrush")
                });
            }
            else
            {
                TextBlock title = new()
                {
                    Text = SettingsMenu.ZoneTitle(zone).ToUpperInvariant(),
                    Margin = new Thickness(10, 14, 10, 6),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                // The group title rides the one place a group title is styled.
                if (Application.Current.Resources.TryGetValue("FieldLabelStyle", out object? s) &&
                    s is Style style) title.Style = style;
                title.Width = double.NaN; // stretch — the menu's own measure passes the real width
                _zoneTitles[zone] = title;
                _menu.Children.Add(title);
            }
            // Pages are grouped under their zone's title, in the order they have in Pages.
            foreach (SettingsPage page in SettingsMenu.Pages.Where(p => p.Zone == zone))
            {
                Entry entry = MakeEntry(page);
                _entries[page.Id] = entry;
                _menu.Children.Add(entry.Button);
            }
        }
    }

    private Entry MakeEntry(SettingsPage page)
    {
        bool danger = page.Zone == SettingsZone.Danger;
        TextBlock name = new()
        {
            Text = page.Label,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Brush(danger ? "DangerBrush" : "FirInkBrush")
        };
        TextBlock value = new()
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Visibility = Visibility.Collapsed
        };
        ToggleButton button = new()
        {
            Tag = page.Id,
            Content = Row(page.Icon, danger, name, value)
        };
        // The style comes from this control's own Resources; if the key is missing the default
        // ToggleButton look stays.
        if (Resources.TryGetValue("SettingsNavItemStyle", out object? s) && s is Style item) button.Style = item;
        AutomationProperties.SetName(button, page.Label);
        // SettingsMenuButton: the tick follows the current page and nobody else —
        // a click always selects, so the checked state never needs clearing.
        button.Click += (_, _) =>
        {
            // A ToggleButton flips its checked state on click, so without this, clicking the
            // current page again would untick it.
            button.IsChecked = true;
            // A null key tells the page there is no field to reveal.
            Navigate?.Invoke(this, new SettingsNavigation(page.Id, null));
        };
        return new Entry(button, name, value);
    }

    private static Grid Row(string glyph, bool danger, TextBlock name, TextBlock second)
    {
        // SettingsMenuRow: a decorative glyph as wide as the art and a label in
        // the columns after it — never folded into the picture.
        Grid grid = new() { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        MelveLia.App.Views.Controls.DkIcon icon = new()
        {
            Icon = glyph,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0)
        };
        if (danger) icon.Foreground = Brush("DangerBrush");
        // Raw view hides the glyph from the control and content views, so assistive tools read
        // only the row's name.
        AutomationProperties.SetAccessibilityView(icon, AccessibilityView.Raw);
        grid.Children.Add(icon);
        StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(name);
        text.Children.Add(second);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        // Emptying the box restores the menu; old result rows stay in _results until the next
        // ShowResults clears them.
        if (SearchBox.Text.Length == 0)
        {
            _results.Visibility = Visibility.Collapsed;
            _menu.Visibility = Visibility.Visible;
        }
        else ShowResults();
    }

    private void Search_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape is handled only while there is text, so an Escape in an empty box still reaches
        // the pane's parents.
        if (e.Key == Windows.System.VirtualKey.Escape && SearchBox.Text.Length > 0)
        {
            e.Handled = true;
            // Clearing the text raises Search_Changed, which brings the menu back.
            SearchBox.Text = "";
        }
        else if (e.Key == Windows.System.VirtualKey.Enter &&
            SettingsMenu.Search(SearchBox.Text, _shows, _passwordsOn) is [var first, ..])
        {
            e.Handled = true;
            Open(first);
        }
    }

    private void ShowResults()
    {
        _menu.Visibility = Visibility.Collapsed;
        _results.Visibility = Visibility.Visible;
        // Result rows are rebuilt from scratch on every text change and on every Render while
        // searching.
        _results.Children.Clear();
        IReadOnlyList<SettingsSearchRow> hits = SettingsMenu.Search(SearchBox.Text, _shows, _passwordsOn);
        TextBlock count = new()
        {
            Text = hits.Count == 0
                ? $"No setting matches “{SearchBox.Text.Trim()}”."
                : $"{hits.Count} SETTING{(hits.Count == 1 ? "" : "S")}",
            Margin = new Thickness(10, 14, 10, 6),
            TextWrapping = TextWrapping.Wrap
        };
        // The no-match message takes the meta style, while a count takes the same label style as
        // the zone titles.
        if (Application.Current.Resources.TryGetValue(hits.Count == 0 ? "MetaTextStyle" : "FieldLabelStyle",
            out object? s) && s is Style style) count.Style = style;
        count.Width = double.NaN;
        _results.Children.Add(count);
        foreach (SettingsSearchRow hit in hits)
        {
            SettingsPage page = SettingsMenu.Page(hit.PageId);
            TextBlock name = new()
            {
                Text = hit.Name,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush(page.Zone == SettingsZone.Danger ? "DangerBrush" : "FirInkBrush")
            };
            TextBlock where = new()
            {
                Text = SettingsMenu.Label(page, _passwordsOn),
                FontSize = 12,
                Foreground = Brush("TextTertiaryBrush")
            };
            // Result rows carry no Tag and are never checked by Render; they exist only until the
            // list is rebuilt.
            ToggleButton row = new() { Content = Row(page.Icon, page.Zone == SettingsZone.Danger, name, where) };
            if (Resources.TryGetValue("SettingsNavItemStyle", out object? rs) && rs is Style item)
                row.Style = item;
            // A hit named X on a page labelled Y is announced as "X, in Y".
            AutomationProperties.SetName(row, hit.Name + ", in " + SettingsMenu.Label(page, _passwordsOn));
            row.Click += (_, _) => Open(hit);
            _results.Children.Add(row);
        }
    }

    private void Open(SettingsSearchRow hit)
    {
        // Clearing the text returns the pane to its menu through Search_Changed.
        SearchBox.Text = "";
        // The hit's key lets the page reveal and scroll to that field.
        Navigate?.Invoke(this, new SettingsNavigation(hit.PageId, hit.Key));
    }

    /// <summary>
    /// A missing key or a non-brush resource yields null, which leaves the target's Foreground
    /// null.
    /// </summary>
    private static Brush? Brush(string key) =>
        Application.Current.Resources.TryGetValue(key, out object? b) ? b as Brush : null;

    private void OpenSite_Click(object sender, RoutedEventArgs e)
    {
        BrowserLauncher.TryLaunchSite(null);
        // Reminders may be null, in which case no refresh happens.
        App.Current.Reminders?.RefreshNow();
    }

    /// <summary>
    /// Holds the three parts of a menu row that Render updates on every call.
    /// </summary>
    private sealed record Entry(ToggleButton Button, TextBlock Name, TextBlock Value);
}
