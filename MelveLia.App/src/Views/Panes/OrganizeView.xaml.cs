using MelveLia.App.Vault;
using MelveLia.App.Views.Controls;
using MelveLia.Crypto;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;

namespace MelveLia.App.Views.Panes;

/// <summary>Organize: duplicates and related accounts, folder suggestions and title secrets,
/// offered one group at a time with the decision left in the user's hands.</summary>
public sealed partial class OrganizeView : UserControl
{
    private VaultController Vault => App.Current.Vault;

    private readonly (string Tab, ToggleButton Button, StackPanel Panel)[] _tabs;
    /// <summary>
    /// The tab and position, among cards that have a Skip button, of the card just accepted. It is
    /// read once the batch has finished.
    /// </summary>
    private (string Tab, int Index)? _focusAfterAccept;
    /// <summary>
    /// Set by Undo and read when the next Bind finishes.
    /// </summary>
    private bool _focusAfterUndo;

    // A tab is rebuilt only when its report is a different object from the one it was
    // built from: a scan constructs new report objects precisely when something changed.
    private readonly Dictionary<string, object> _builtFrom = new(StringComparer.Ordinal);
    /// <summary>
    /// The latest report for each tab, set on every Bind.
    /// </summary>
    private readonly Dictionary<string, object> _reports = new(StringComparer.Ordinal);

    private string _tab = "duplicates";
    /// <summary>
    /// The vertical offset each tab was left at.
    /// </summary>
    private readonly Dictionary<string, double> _scrolled = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _summaries = new(StringComparer.Ordinal);

    // Tab -> the cards it holds, in order.
    private readonly Dictionary<string, List<CardView>> _cards = new(StringComparer.Ordinal);
    // Tab -> its Accept all buttons, so the enable state is refreshed as choices are toggled.
    private readonly Dictionary<string, List<(Button Button, string Section, List<CardView> Cards)>> _acceptAll =
        new(StringComparer.Ordinal);
    // Duplicate group key -> the id of the copy picked to keep.
    private readonly Dictionary<string, string> _picks = new(StringComparer.Ordinal);

    // One card of the view: its element, its drawn statement, its body, its buttons and
    // the plans behind them.
    private sealed class CardView
    {
        public required string Key { get; init; }
        public required Border Root { get; init; }
        public required FrameworkElement Body { get; init; }
        public required TextBlock Status { get; init; }
        public required StackPanel Changes { get; init; }
        public Button? Accept { get; init; }
        public Button? Skip { get; init; }
        public FrameworkElement? Skipped { get; set; }
        public Button? Unskip { get; set; }
        public Func<OrganizeBatch>? Plan { get; init; }
        /// <summary>
        /// Duplicate cards replace this, so they cannot be accepted until the copy to keep is
        /// known.
        /// </summary>
        public Func<bool> Ready { get; set; } = () => true;
        // The fixed part of the Accept label, with the number placed into it when some of
        // the lines are ticked rather than all of them.
        public string AcceptText { get; init; } = "";
        /// <summary>
        /// The tick keys of lines that can be ticked. An empty list means the card takes every
        /// line.
        /// </summary>
        public IReadOnlyList<string> Ticks { get; init; } = [];
        /// <summary>
        /// A redraw action for each line id, run by Show with a new preview.
        /// </summary>
        public Dictionary<string, Action<OrganizeLine>> Lines { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// The row of Accept and Skip, hidden while the card is skipped.
        /// </summary>
        public FrameworkElement Active { get; init; }
        public required StackPanel Outer { get; init; }
        // The card's heading and subheading, which every button's accessible name ends with.
        public required string Named { get; init; }
    }

    public OrganizeView()
    {
        InitializeComponent();
        _tabs = [
            ("duplicates", DuplicatesTab, DuplicateSections),
            ("folders", FoldersTab, FolderSections),
            ("titles", TitlesTab, TitleSections),
            ("kinds", KindsTab, KindSections),
            ("junk", JunkTab, JunkSections),
            ("unused", UnusedTab, UnusedSections),
            ("websites", WebsitesTab, WebsiteSections),
        ];
        IntroText.Text =
            "Suggestions for tidying your vault, worked out on this PC. Nothing changes until you accept one, and each accept can be undone until MelveLia locks.";
        UndoButton.Content = "Undo last batch";
        // No report exists yet, so this only selects the tab. Building waits for Bind.
        ShowTab(_tab);
    }

    /// <summary>
    /// Each Bind refreshes summaries, tab labels and reports, builds only the current tab if its
    /// report changed, and then redraws every card built so far.
    /// </summary>
    public void Bind()
    {
        var report = Vault.Duplicates;
        var folders = Vault.FolderSuggestions;
        var titles = Vault.TitleFixes;
        var kinds = Vault.KindFixes;
        var junk = Vault.Junk;
        var unused = Vault.Unused;
        var websites = Vault.WebsiteFields;
        var counts = Vault.OrganizeCounts;

        _summaries["duplicates"] = OrganizePreview.Summary(report);
        _summaries["folders"] = OrganizePreview.FolderSummary(folders);
        _summaries["titles"] = OrganizePreview.TitleSummary(titles, Vault.TitleNearMisses.Count);
        _summaries["kinds"] = OrganizePreview.KindSummary(kinds);
        _summaries["junk"] = OrganizePreview.JunkSummary(junk);
        _summaries["unused"] = OrganizePreview.UnusedSummary(unused, Vault.UnusedThreshold);
        _summaries["websites"] = OrganizePreview.WebsitesSummary(websites);
        // Only the current tab's summary is shown. ShowTab shows the others from _summaries.
        SummaryText.Text = _summaries[_tab];

        DuplicatesTab.Content = OrganizePreview.TabLabel("Duplicates", counts.Duplicates);
        FoldersTab.Content = OrganizePreview.TabLabel("Folders", counts.Folders);
        TitlesTab.Content = OrganizePreview.TabLabel("Titles", counts.Titles);
        KindsTab.Content = OrganizePreview.TabLabel("Wrong type", counts.Kinds);
        JunkTab.Content = OrganizePreview.TabLabel("Junk", counts.Junk);
        UnusedTab.Content = OrganizePreview.TabLabel("Unused", counts.Unused);
        WebsitesTab.Content = OrganizePreview.TabLabel("Websites", counts.Websites);

        // Each tab is built when it is shown, and again only when its report has changed.
        _reports["duplicates"] = report;
        _reports["folders"] = folders;
        _reports["titles"] = titles;
        _reports["kinds"] = kinds;
        _reports["junk"] = junk;
        _reports["unused"] = unused;
        _reports["websites"] = websites;

        ShowWebsitesTab();
        BuildIfStale(_tab);

        // Cards in hidden tabs are redrawn too, because skips and ticks may have changed.
        foreach (var card in _cards.Values.SelectMany(c => c)) Refresh(card);

        if (Vault.LastOrganizeBatch is { } last)
        {
            UndoText.Text = OrganizePlan.LastChange(last.Summary);
            UndoBar.Visibility = Visibility.Visible;
        }
        else
        {
            UndoBar.Visibility = Visibility.Collapsed;
        }
        UndoButton.IsEnabled = !Vault.Busy;
        RefreshAcceptAll();
        // Focus is restored last, after any rebuild has replaced the cards.
        RestoreFocus();
    }

    private void BuildIfStale(string tab)
    {
        // Rebuilding a tab replaces its cards, which drops keyboard focus and any open
        // state, so it is rebuilt only when its report object is a different instance
        // from the one already on screen.
        if (!_reports.TryGetValue(tab, out var report))
        {
            // Before the first Bind, no tab has a report.
            return;
        }
        // Both values are typed object, so == compares references, which is what the rebuild rule
        // needs.
        if (_builtFrom.TryGetValue(tab, out var seen) && seen == report)
        {
            return;
        }
        _builtFrom[tab] = report;

        // A tab with no case here builds nothing.
        switch (tab)
        {
            case "duplicates": BuildDuplicates((DuplicateReport)report); break;
            case "folders": BuildFolders((FolderReport)report); break;
            case "titles": BuildTitles((IReadOnlyList<TitleFix>)report); break;
            case "kinds": BuildKinds((IReadOnlyList<KindFix>)report); break;
            case "junk": BuildJunk((IReadOnlyList<JunkItem>)report); break;
            case "unused": BuildUnused((IReadOnlyList<UnusedItem>)report); break;
            case "websites": BuildWebsites((IReadOnlyList<WebsiteFieldFix>)report); break;
        }
        foreach (var card in _cards.GetValueOrDefault(tab, []))
        {
            Refresh(card);
        }
        RefreshAcceptAll();
    }

    // The tab's list of cards, emptied for a rebuild.
    private List<CardView> Cards(string tab)
    {
        // Each tab's list is kept and cleared in place rather than replaced.
        if (!_cards.TryGetValue(tab, out var cards))
        {
            _cards[tab] = cards = [];
        }
        cards.Clear();
        return cards;
    }

    private void BuildKinds(IReadOnlyList<KindFix> fixes)
    {
        var cards = Cards("kinds");
        KindSections.Children.Clear();
        KindSections.Children.Add(Intro(
            "Some logins are really another type of item: a card, a Wi-Fi network, a software licence or a note. " +
            "Each becomes that type, with its details moved to where that type keeps them and its notes left as they are. " +
            "A login with a web address or a one-time code always stays a login."));

        foreach (var group in OrganizePreview.KindGroups(fixes))
        {
            var list = group.ToList();
            var card = OrganizePreview.Describe(group.Key, list);
            // The group and its list are captured for this card. The plan is made only on accept,
            // reading the ticks as they stand then.
            Add(KindSections, cards, Card("kinds", card, () => OrganizePlan.Kinds(group.Key, list, Ticked(card.Key))));
        }
        AddAcceptAll("kinds", KindSections, "Wrong type");
    }

    private void BuildWebsites(IReadOnlyList<WebsiteFieldFix> websites)
    {
        var cards = Cards("websites");
        WebsiteSections.Children.Clear();
        WebsiteSections.Children.Add(Intro(
            "Logins brought in before MelveLia kept more than one website have their other websites in fields named " +
            "“URL 2”, “URL 3” or “KP2A_URL”. Moved, each becomes one of the login's websites and fills like the first. " +
            "A field you named that way yourself looks the same, so untick any login whose fields are not websites."));

        // With no fixes, the tab shows only its intro.
        if (websites.Count == 0) return;

        // One card for the whole batch: the card's own ticks decide which logins it takes.
        var card = OrganizePreview.Describe(websites);
        Add(WebsiteSections, cards, Card("websites", card, () => OrganizePlan.Websites(websites, Ticked(card.Key))));
    }

    private void BuildJunk(IReadOnlyList<JunkItem> junk)
    {
        var cards = Cards("junk");
        JunkSections.Children.Clear();
        JunkSections.Children.Add(Intro(
            "Entries with nothing worth keeping. " +
            "They are offered for the recycle bin, which keeps them until it is emptied, so any of them can be put back."));

        foreach (var group in OrganizePreview.JunkGroups(junk))
        {
            var list = group.ToList();
            var card = OrganizePreview.Describe(group.Key, list);
            Add(JunkSections, cards, Card("junk", card, () => OrganizePlan.Junk(list, Ticked(card.Key))));
        }
        AddAcceptAll("junk", JunkSections, "Junk");
    }

    private void BuildUnused(IReadOnlyList<UnusedItem> unused)
    {
        var cards = Cards("unused");
        UnusedSections.Children.Clear();
        UnusedSections.Children.Add(Intro(
            "Logins not used for a while, offered for the Archive. A use is a copy, a reveal, Auto-Type or a browser fill on this PC, " +
            "or a last use brought in by an import. The Archive keeps them out of All items, Auto-Type and browser suggestions, and using one on its own site brings it back. " +
            "Favorites are never offered."));
        UnusedSections.Children.Add(ThresholdPicker());

        // Read once while drawing: the conversion should not change under a group being built.
        long since = Vault.LastUsedSince is { } cutoff ? cutoff.ToUnixTimeSeconds() : 0;
        foreach (var group in OrganizePreview.UnusedGroups(unused))
        {
            var card = OrganizePreview.Describe(group, since);
            Add(UnusedSections, cards, Card("unused", card, () => OrganizePlan.Unused(group.Items, Ticked(card.Key))));
        }
        AddAcceptAll("unused", UnusedSections, "Unused");
    }

    // The cut-off is a preference asked once, so it sits on the page it changes rather than
    // in the Archive - the Archive is where the consequence is seen, not where it is decided.
    private Chooser ThresholdPicker()
    {
        var combo = new Chooser
        {
            Title = "Offer logins not used for",
            Label = "Offer logins not used for",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 8),
        };
        AutomationProperties.SetAutomationId(combo, "OrganizeUnusedThreshold");
        foreach (var t in OrganizeUnused.Thresholds) combo.Items.Add(OrganizeUnused.Label(t));
        // A threshold missing from the list leaves nothing selected, and the handler ignores index
        // -1.
        combo.SelectedIndex = OrganizeUnused.Thresholds.ToList().IndexOf(Vault.UnusedThreshold);
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedIndex < 0) return;
            var chosen = OrganizeUnused.Thresholds[combo.SelectedIndex];
            // Off the selection event, so the rescan it triggers does not rebuild under WinUI.
            DispatcherQueue.TryEnqueue(() => Vault.UnusedThreshold = chosen);
        };
        return combo;
    }

    private void BuildTitles(IReadOnlyList<TitleFix> fixes)
    {
        var cards = Cards("titles");
        TitleSections.Children.Clear();
        TitleSections.Children.Add(Intro(
            "A title is shown everywhere a login is listed, so a PIN or an old password written into one is on show. " +
            "These move into hidden fields. Titles that are only another spelling or name of the login's site take the site's name, " +
            "when the login's address proves which site it is."));

        var secrets = OrganizePreview.SecretFixes(fixes);
        if (secrets.Count > 0)
        {
            TitleSections.Children.Add(SectionTitle("Secrets in titles", secrets.Count));
            foreach (var fix in secrets)
            {
                // A secret fix has no ticks, so its card takes the whole fix.
                Add(TitleSections, cards, Card("titles", OrganizePreview.Describe(fix), () => OrganizePlan.Secrets(fix)));
            }
        }

        var sites = OrganizePreview.SiteNameGroups(fixes);
        if (sites.Count > 0)
        {
            TitleSections.Children.Add(SectionTitle("Site names", sites.Count));
            foreach (var site in sites)
            {
                var list = site.ToList();
                var card = OrganizePreview.Describe(site.Key, list);
                Add(TitleSections, cards, Card("titles", card, () => OrganizePlan.SiteNames(site.Key, list, Ticked(card.Key))));
            }
        }

        var nearMisses = Vault.TitleNearMisses;
        if (nearMisses.Count > 0)
        {
            TitleSections.Children.Add(SectionTitle("Might hold a secret", nearMisses.Count));
            // Near misses only inform: with decides false, the card gets no buttons and no plan.
            Add(TitleSections, cards, Card("titles", OrganizePreview.Describe(nearMisses), null, decides: false));
        }

        AddAcceptAll("titles", TitleSections, "Titles");
        // Jumps go in after Accept all, so both find the section titles.
        AddJumps(TitleSections);
    }

    private static TextBlock Intro(string text) => new()
    {
        Text = text,
        Style = Resource<Style>("BodyStyle"),
        TextWrapping = TextWrapping.Wrap,
        Foreground = Resource<Brush>("TextSecondaryBrush"),
        Margin = new Thickness(0, 0, 0, 4),
    };

    private void BuildDuplicates(DuplicateReport report)
    {
        var cards = Cards("duplicates");
        DuplicateSections.Children.Clear();
        // Forget choices for groups the scan no longer offers, so one that comes
        // back later is shown fresh instead of still pointing at an old pick.
        var offered = report.Groups.Select(OrganizePreview.Key).ToHashSet(StringComparer.Ordinal);
        // ToList copies the keys before removal, so the dictionary is not changed while it is
        // read.
        foreach (var key in _picks.Keys.Where(k => !offered.Contains(k)).ToList()) _picks.Remove(key);

        if (report.Groups.Count > 0)
        {
            DuplicateSections.Children.Add(SectionTitle("Duplicates", report.Groups.Count));
            var undated = OrganizePreview.UndatedNotice(report);
            if (undated is not null)
            {
                DuplicateSections.Children.Add(Notice(undated));
            }
            foreach (var group in report.Groups) Add(DuplicateSections, cards, DuplicateCard(group));
        }
        if (report.Related.Count > 0)
        {
            DuplicateSections.Children.Add(SectionTitle("Related accounts", report.Related.Count));
            foreach (var related in report.Related)
            {
                Add(DuplicateSections, cards, Card("duplicates", OrganizePreview.Describe(related), null, decides: false));
            }
        }
        AddAcceptAll("duplicates", DuplicateSections, "Duplicates");
        AddJumps(DuplicateSections);
    }

    private CardView DuplicateCard(DuplicateGroup group)
    {
        var key = OrganizePreview.Key(group);

        // A pick counts only while that id is still one of the group's copies.
        string? Chosen() => _picks.TryGetValue(key, out var id) && group.Copies.Any(c => c.Id == id) ? id : null;

        // Declared before Card so the pick action can reach the card. The action runs only on a
        // later user choice.
        CardView? view = null;
        view = Card("duplicates", OrganizePreview.Describe(group, Chosen()),
            () => OrganizePlan.Merge(group, Chosen()),
            pick: group.CanMerge ? id =>
            {
                _picks[key] = id;
                // Redrawn immediately so "If merged" reflects the choice, and the
                // preview your click produced is the one acting reads.
                Show(view!, OrganizePreview.Describe(group, id));
                Refresh(view!);
                RefreshAcceptAll();
            } : null);

        // A duplicate card can be accepted when its newest copy is known, or once a valid copy has
        // been picked.
        view.Ready = () => group.NewestKnown || Chosen() is not null;
        return view;
    }

    private void BuildFolders(FolderReport report)
    {
        var cards = Cards("folders");
        FolderSections.Children.Clear();
        FolderSections.Children.Add(Intro(
            "Folder suggestions come from a list of sites built into MelveLia, so nothing is looked up. " +
            "Folders you made keep what is in them, and only messy names are tidied. " +
            "Logins in no folder, or in one of KeePass's starting folders, are filed by their site. " +
            "Logins on sites the list does not know stay where they are."));

        if (report.Renames.Count > 0)
        {
            FolderSections.Children.Add(SectionTitle("Rename and merge", report.Renames.Count));
            foreach (var rename in report.Renames)
            {
                var card = OrganizePreview.Describe(rename);
                // The vault's items are read when the card is accepted, not when it is drawn.
                Add(FolderSections, cards, Card("folders", card, () => OrganizePlan.Rename(rename, Vault.Items, Ticked(card.Key))));
            }
        }
        if (report.Filings.Count > 0)
        {
            FolderSections.Children.Add(SectionTitle("File into folders", report.Filings.Count));
            foreach (var filing in report.Filings)
            {
                var card = OrganizePreview.Describe(filing);
                Add(FolderSections, cards, Card("folders", card, () => OrganizePlan.File(filing, Ticked(card.Key))));
            }
        }
        AddAcceptAll("folders", FolderSections, "Folders");
        AddJumps(FolderSections);
    }

    /// <summary>Adds an Accept all button under each section heading that holds at least
    /// two cards with a plan, accepting every acceptable card of that section in one batch.</summary>
    private void AddAcceptAll(string tab, StackPanel panel, string name)
    {
        var sections = new List<(Button Button, string Section, List<CardView> Cards)>();
        _acceptAll[tab] = sections;
        // Maps each card's root element back to its card, to tell cards apart from other children.
        var owned = _cards.GetValueOrDefault(tab, []).ToDictionary(c => (UIElement)c.Root, c => c);

        // Cards are grouped under the section title before them. Cards before any title
        // belong to a section named after the tab, headed by the tab's intro text when
        // the page starts with one.
        var sectionHeader = panel.Children.Count > 0 && panel.Children[0] is TextBlock { Tag: null } first ? first : null;
        var sectionsByHeader = new Dictionary<UIElement, (string Name, List<CardView> Cards)>();
        foreach (var child in panel.Children)
        {
            // Section titles are the TextBlocks whose Tag is a string, as SectionTitle sets. The
            // intro's Tag is null.
            if (child is TextBlock { Tag: string title })
            {
                sectionsByHeader[child] = (title, []);
                continue;
            }
            if (!owned.TryGetValue(child, out var card)) continue;
            if (sectionsByHeader.Count == 0)
            {
                // This key only marks the spot. Without an intro, the first child stands in for a
                // header.
                sectionsByHeader[sectionHeader ?? panel.Children[0]] = (name, []);
            }
            // Every card goes to the section opened most recently.
            sectionsByHeader[sectionsByHeader.Keys.Last()].Cards.Add(card);
        }

        foreach (var (header, (section, cards)) in sectionsByHeader)
        {
            var deciding = cards.Where(c => c.Plan is not null).ToList();
            // A section with fewer than two cards that have a plan gets no Accept all.
            if (deciding.Count < 2) continue;

            var allButton = new Button
            {
                Style = Resource<Style>("PineOutlineButtonStyle"),
                MinWidth = 0,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 4),
            };
            allButton.Click += (_, _) =>
            {
                if (Vault.Busy) return;
                // After a batch, focus goes to the first actionable card.
                _focusAfterAccept = (tab, 0);
                // Acceptable is checked when the batch is made, so cards skipped, not ready or
                // with nothing ticked at that moment are left out.
                Vault.AcceptOrganizeAsync(() => OrganizePlan.All(section, deciding
                    .Where(Acceptable)
                    .Select(c => c.Plan!())
                    .ToList()));
            };
            var index = panel.Children.IndexOf(header);
            // The button goes right after its header, or at the top when the header was not found.
            // IndexOf is read again for each header, so earlier insertions do not shift it.
            panel.Children.Insert(index < 0 ? 0 : index + 1, allButton);
            sections.Add((allButton, section, deciding));
        }
    }

    /// <summary>
    /// These are the same tests the card's own Accept button uses, apart from Busy.
    /// </summary>
    private bool Acceptable(CardView card) =>
        card.Plan is not null &&
        !Vault.IsOrganizeSkipped(card.Key) &&
        card.Ready() &&
        (card.Ticks.Count == 0 || card.Ticks.Any(t => Vault.IsOrganizeTicked(card.Key, t)));

    private void RefreshAcceptAll()
    {
        foreach (var sections in _acceptAll.Values)
        {
            foreach (var (button, section, cards) in sections)
            {
                var ready = cards.Count(Acceptable);
                // The label says what acting will do, so it is worked out again as the ticks change.
                button.Content = OrganizePreview.AcceptAll(ready);
                AutomationProperties.SetName(button, OrganizePreview.AcceptAll(ready) + ", " + section);
                // The button is disabled while the vault is busy or when no card in its section
                // can be accepted.
                button.IsEnabled = !Vault.Busy && ready > 0;
            }
        }
    }

    /// <summary>
    /// The tick state is read each time the delegate is called, not when it is made.
    /// </summary>
    private Func<string, bool> Ticked(string key) => tick => Vault.IsOrganizeTicked(key, tick);

    private static void Add(StackPanel panel, List<CardView> cards, CardView card)
    {
        panel.Children.Add(card.Root);
        cards.Add(card);
    }

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton { Tag: string tab }) ShowTab(tab);
    }

    private void ShowTab(string tab)
    {
        // Remember where this one was, so the next visit goes back to it.
        if (tab != _tab) _scrolled[_tab] = Scroll.VerticalOffset;

        // An unknown tab falls back to duplicates.
        _tab = _tabs.Any(t => t.Tab == tab) ? tab : "duplicates";
        foreach (var (t, button, panel) in _tabs)
        {
            panel.Visibility = t == _tab ? Visibility.Visible : Visibility.Collapsed;
            button.IsChecked = t == _tab;
        }
        // A tab is built the first time it is shown, and again only when its report has changed.
        ShowWebsitesTab();
        SummaryText.Text = _summaries.GetValueOrDefault(_tab, "");
        BuildIfStale(_tab);
        // A tab never scrolled opens at the top. The jump is not animated.
        Scroll.ChangeView(null, _scrolled.GetValueOrDefault(_tab), null, true);
    }

    // The tab appears while there is a case for it and stays while the page is open, so the
    // list does not move once work has started on it.
    private void ShowWebsitesTab()
    {
        var fixes = _reports.GetValueOrDefault("websites") as IReadOnlyList<WebsiteFieldFix>;
        // && binds before ||, so the tab shows when there are fixes, or while it is the current
        // tab.
        WebsitesTab.Visibility = fixes is not null && fixes.Count > 0 || _tab == "websites"
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        _focusAfterUndo = true;
        Vault.UndoOrganizeAsync();
    }

    private void RestoreFocus()
    {
        // Focus is restored once a change has been applied, not while it runs.
        if (Vault.Busy) return;

        if (_focusAfterAccept is ({ } atTab, { } depth))
        {
            _focusAfterAccept = null;
            if (atTab == _tab && _cards.TryGetValue(atTab, out var atCards))
            {
                // The card now at the accepted card's place is the one that moved up into it.
                // Past the end falls back to the last card that still exists.
                var actionable = atCards.Where(c => c.Skip is not null).ToList();
                var card = actionable.ElementAtOrDefault(depth) ?? actionable.LastOrDefault();
                // Focus goes to Accept when it is enabled, otherwise to Skip. With no card left,
                // it goes to the tab button.
                Control? target = card is null ? null : card.Accept is { IsEnabled: true } accept ? accept : card.Skip;
                FocusLater(target ?? CurrentTabButton());
            }
        }

        if (_focusAfterUndo)
        {
            _focusAfterUndo = false;
            // Focus goes to Undo while the bar is still shown, otherwise to the tab button.
            FocusLater(UndoBar.Visibility == Visibility.Visible ? UndoButton : CurrentTabButton());
        }
    }

    private ToggleButton CurrentTabButton() => _tabs.First(t => t.Tab == _tab).Button;

    /// <summary>
    /// Queued, so focus is set after the current event and any rebuild it starts.
    /// </summary>
    private void FocusLater(Control control) =>
        DispatcherQueue.TryEnqueue(() => control.Focus(FocusState.Programmatic));

    private static TextBlock SectionTitle(string text, int count)
    {
        var title = new TextBlock
        {
            Text = text,
            Style = Resource<Style>("SectionTitleStyle"),
            Margin = new Thickness(0, 12, 0, 8),
            Tag = OrganizePreview.TabLabel(text, count),
        };
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        return title;
    }

    /// <summary>Adds a row of buttons that scroll to each section title, when the page has two or more.</summary>
    private void AddJumps(StackPanel panel)
    {
        var titles = panel.Children.OfType<TextBlock>().Where(t => t.Tag is string).ToList();
        if (titles.Count < 2)
        {
            return;
        }

        var jumps = new WrapPanel { HorizontalSpacing = 8, VerticalSpacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        foreach (var title in titles)
        {
            var tag = (string)title.Tag;
            var jump = new Button { Content = tag, Style = Resource<Style>("PineOutlineButtonStyle"), MinWidth = 0, Padding = new Thickness(12, 4, 12, 4) };
            AutomationProperties.SetName(jump, "Go to " + tag);
            jump.Click += (_, _) =>
            {
                // The title's position is taken within the scrolled content, then moved up by its
                // top margin so the gap above it shows. The result is never below zero.
                var offset = title.TransformToVisual((UIElement)Scroll.Content).TransformPoint(new Point(0, 0));
                Scroll.ChangeView(null, Math.Max(0, offset.Y - title.Margin.Top), null, disableAnimation: false);
            };
            jumps.Children.Add(jump);
        }

        // The row goes under the tab's intro text when the page starts with one.
        var index = panel.Children.Count > 0 && panel.Children[0] is TextBlock { Tag: null } ? 1 : 0;
        panel.Children.Insert(index, jumps);
    }

    private static Border Notice(string text) => new()
    {
        Background = Resource<Brush>("WarningContainerBrush"),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(14, 10, 14, 10),
        Margin = new Thickness(0, 0, 0, 8),
        Child = new TextBlock { Text = text, Style = Resource<Style>("BodyStyle"), TextWrapping = TextWrapping.Wrap },
    };

    private CardView Card(
        string tab,
        OrganizeCard card,
        Func<OrganizeBatch>? accept,
        bool decides = true,
        Action<string>? pick = null)
    {
        // The status line names the planned fate; the card's own sentence says why.
        var statusLine = new TextBlock
        {
            Text = card.Status,
            Style = Resource<Style>("BodyStyle"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 2),
        };

        var heading = new TextBlock
        {
            Text = card.Heading,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(heading);
        var pill = new Pill { Kind = PillFor(card.Tone), Icon = IconFor(card.Tone), Text = card.Badge };
        Grid.SetColumn(pill, 1);
        grid.Children.Add(pill);

        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(grid);
        body.Children.Add(new TextBlock
        {
            Text = card.Subheading,
            Style = Resource<Style>("MetaTextStyle"),
            Foreground = Resource<Brush>("TextSecondaryBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // The line that moves with a skip and with a changed plan lives on the same card
        // as the choice that changes it.
        body.Children.Add(statusLine);

        if (pick is not null)
        {
            body.Children.Add(new TextBlock
            {
                Text = "Pick the copy to keep. The others go to the recycle bin, where you can restore them.",
                Style = Resource<Style>("MetaTextStyle"),
                Foreground = Resource<Brush>("TextSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        var lines = new StackPanel { Spacing = 0 };
        // Duplicates is the only page that asks a right answer of the user, so its lines are the
        // one place done with RadioButtons: arrow keys move between them, space records the
        // choice, and Accept merge merges into the line arrow keys landed on. Every other page
        // lists its lines with their fates.
        RadioButtons? choices = null;
        if (pick is not null)
        {
            choices = new RadioButtons
            {
                Style = Resource<Style>("ChoiceCardsStyle"),
                Margin = new Thickness(0, 4, 0, 2),
            };
            AutomationProperties.SetName(choices, "Pick the copy to keep. The others go to the recycle bin, where you can restore them.");
            body.Children.Add(choices);
        }
        else
        {
            body.Children.Add(lines);
        }

        // Where the "If merged" list is drawn.
        var changes = new StackPanel { Spacing = 6 };
        body.Children.Add(changes);

        var outer = new StackPanel { Spacing = 10 };
        outer.Children.Add(body);

        Button? acceptButton = null;
        Button? skipButton = null;
        FrameworkElement? buttons = null;
        // Every button on the card ends its accessible name with the card's heading and
        // subheading, so a screen reader says which card it belongs to.
        var name = card.Heading + ", " + card.Subheading;
        if (decides)
        {
            var chosen = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // A card gets Accept only with a plan and a label. With no button, Plan stays null, so
            // Acceptable leaves the card out.
            if (accept is not null && card.Accept.Length > 0)
            {
                acceptButton = new Button { Content = card.Accept, Style = Resource<Style>("PineButtonStyle"), HorizontalAlignment = HorizontalAlignment.Left };
                AutomationProperties.SetName(acceptButton, card.Accept + ", " + name);
                chosen.Children.Add(acceptButton);
            }
            skipButton = new Button { Content = "Skip", Style = Resource<Style>("PineOutlineButtonStyle"), HorizontalAlignment = HorizontalAlignment.Left };
            AutomationProperties.SetName(skipButton, "Skip, " + name);
            chosen.Children.Add(skipButton);
            buttons = chosen;
            outer.Children.Add(buttons);
        }

        var root = new Border
        {
            Style = Resource<Style>("FieldCardBorderStyle"),
            Padding = new Thickness(14, 12, 14, 12),
            Child = outer,
        };
        // The card is named by heading, subheading and badge.
        AutomationProperties.SetName(root, card.Heading + ", " + card.Subheading + ", " + card.Badge);

        var view = new CardView
        {
            Key = card.Key,
            Root = root,
            Body = body,
            Status = statusLine,
            Changes = changes,
            Accept = acceptButton,
            AcceptText = card.Accept,
            Plan = acceptButton is null ? null : accept,
            Ticks = card.Lines.Where(l => l.Tick is not null).Select(l => l.Tick!).ToList(),
            Skip = skipButton,
            Active = buttons,
            Outer = outer,
            Named = name,
        };

        // Whether the lines are drawn with their tick boxes.
        var prefix = OrganizePreview.ShowsTicks(card.Lines, tick => Vault.IsOrganizeTicked(card.Key, tick));
        if (choices is not null)
        {
            foreach (var line in card.Lines)
            {
                choices.Items.Add(ChoiceCard(view, line));
            }
            // Lands on the copy that is kept already. Set before the handler below is
            // attached, so it records no pick.
            choices.SelectedIndex = card.Lines.ToList().FindIndex(l => l.Fate == "Kept");

            // One handler reading the selection, rather than one Click per card: the same
            // code path runs whether the choice came from a click or from the arrow keys.
            choices.SelectionChanged += (_, _) =>
            {
                // The radio's Tag holds the line id, which becomes the pick.
                if (choices.SelectedItem is RadioButton { Tag: string chosenId })
                {
                    pick!(chosenId);
                }
            };
        }
        else
        {
            foreach (var line in card.Lines)
            {
                // When ShowsTicks says no, the tick is removed, so the line is drawn without a
                // checkbox.
                lines.Children.Add(Line(view, prefix ? line : line with { Tick = null }));
            }
        }
        // The first draw runs after every line has registered its redraw action.
        Show(view, card);

        if (acceptButton is not null)
        {
            acceptButton.Click += (_, _) =>
            {
                if (Vault.Busy) return;
                // The position among cards with a Skip button. A card not found counts as position
                // 0.
                var index = _cards.TryGetValue(tab, out var cards) ? cards.Where(c => c.Skip is not null).ToList().IndexOf(view) : 0;
                _focusAfterAccept = (tab, Math.Max(0, index));
                Vault.AcceptOrganizeAsync(accept!);
            };
        }
        if (skipButton is not null)
        {
            // Focus moves to the Undo skip button, which takes the place of the card's own buttons.
            skipButton.Click += (_, _) =>
            {
                // Focus moves to the skipped row's Undo skip button.
                Vault.SkipOrganize(view.Key);
                FocusLater(SkippedRow(view));
            };
        }
        return view;
    }

    /// <summary>The row offered once a group has been skipped, drawn on first use so the
    /// cards that are never skipped do not each carry one.</summary>
    private Button SkippedRow(CardView view)
    {
        // The row is made once per card and reused.
        if (view.Unskip is { } existing) return existing;

        // The row starts collapsed; Refresh shows it while the card is skipped.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Visibility = Visibility.Collapsed };
        row.Children.Add(new TextBlock { Text = "Skipped on this PC.", Style = Resource<Style>("MetaTextStyle"), Foreground = Resource<Brush>("TextSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center });
        var unskip = new Button { Content = "Undo skip", Style = Resource<Style>("PineOutlineButtonStyle"), HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(unskip, "Undo skip, " + view.Named);
        // The cursor goes back to the card's own Skip button.
        unskip.Click += (_, _) =>
        {
            Vault.UnskipOrganize(view.Key);
            FocusLater(view.Skip!);
        };
        row.Children.Add(unskip);
        view.Outer.Children.Add(row);
        view.Skipped = row;
        view.Unskip = unskip;
        return unskip;
    }

    private static void Show(CardView view, OrganizeCard card)
    {
        // Redraws the status, each line and the "If merged" list from a new preview of the same card.
        view.Status.Text = card.Status;
        foreach (var line in card.Lines)
        {
            // Lines that registered no redraw action, such as plain lines with no id, are left as
            // drawn.
            if (view.Lines.TryGetValue(line.Id, out var update)) update(line);
        }
        view.Changes.Children.Clear();
        // With no changes, the "If merged" heading is not shown.
        if (card.Changes.Count == 0) return;
        view.Changes.Children.Add(new TextBlock
        {
            Text = "If merged",
            Style = Resource<Style>("FieldLabelStyle"),
            Width = double.NaN,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0),
        });
        foreach (var change in card.Changes)
        {
            view.Changes.Children.Add(new TextBlock
            {
                Text = "• " + change,
                Style = Resource<Style>("BodyStyle"),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Resource<Brush>("TextSecondaryBrush"),
            });
        }
    }

    private void Refresh(CardView view)
    {
        if (view.Skip is null) return; // cards that decide nothing have no buttons
        var skipped = Vault.IsOrganizeSkipped(view.Key);
        view.Body.Opacity = skipped ? 0.55 : 1.0;
        // The skipped row is made the first time it is needed.
        if (skipped) SkippedRow(view);
        view.Active.Visibility = skipped ? Visibility.Collapsed : Visibility.Visible;
        if (view.Skipped is not null) view.Skipped.Visibility = skipped ? Visibility.Visible : Visibility.Collapsed;

        if (view.Accept is null) return;
        var chosen = view.Ticks.Count(t => Vault.IsOrganizeTicked(view.Key, t));
        if (view.Ticks.Count > 0)
        {
            // The label counts the ticked lines against all the lines that can be ticked.
            var label = OrganizePreview.AcceptTicked(view.AcceptText, chosen, view.Ticks.Count);
            view.Accept.Content = label;
            AutomationProperties.SetName(view.Accept, label + ", " + view.Named);
        }
        // A card with lines to tick can be accepted only with at least one of them ticked.
        view.Accept.IsEnabled = !Vault.Busy && view.Ready() && (view.Ticks.Count == 0 || chosen > 0);
    }

    // One copy as a radio choice: its label over its detail, which is what tells two entries
    // that share a title apart.
    private RadioButton ChoiceCard(CardView view, OrganizeLine line)
    {
        var title = new TextBlock { Text = line.Label, FontSize = 14.5, FontWeight = FontWeights.SemiBold, Foreground = Resource<Brush>("FirInkBrush"), TextTrimming = TextTrimming.CharacterEllipsis };
        var sentence = new TextBlock { Text = line.Detail, FontSize = 13, Foreground = Resource<Brush>("TextSecondaryBrush"), TextWrapping = TextWrapping.Wrap };
        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(title);
        stack.Children.Add(sentence);

        var card = new RadioButton { Style = Resource<Style>("ChoiceCardStyle"), Tag = line.Id, Content = stack };

        // Registered under the line's id, so a later Show() redraws the text in place.
        view.Lines[line.Id] = redrawn =>
        {
            title.Text = redrawn.Label;
            sentence.Text = redrawn.Detail;
            AutomationProperties.SetName(card, redrawn.Label + (redrawn.Detail.Length > 0 ? ", " + redrawn.Detail : ""));
        };
        // Run once now, so the first draw uses the same code as every redraw.
        view.Lines[line.Id](line);
        return card;
    }

    /// <summary>One line of a card's list. A line with an id opens its entry when clicked;
    /// any other line is plain text.</summary>
    private FrameworkElement Line(CardView view, OrganizeLine line)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var labels = new StackPanel();
        labels.Children.Add(new TextBlock { Text = line.Label, Style = Resource<Style>("BodyStyle"), TextTrimming = TextTrimming.CharacterEllipsis });
        labels.Children.Add(new TextBlock { Text = line.Detail, Style = Resource<Style>("MetaTextStyle"), Foreground = Resource<Brush>("TextTertiaryBrush"), TextTrimming = TextTrimming.CharacterEllipsis });
        grid.Children.Add(labels);

        var fate = new TextBlock { Style = Resource<Style>("MetaTextStyle"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(fate, 1);
        grid.Children.Add(fate);

        // A line with an empty id is plain text and cannot be clicked.
        if (line.Id.Length == 0)
        {
            SetFate(fate, line.Fate);
            return WithTick(view, line, new Border { Child = grid, Padding = new Thickness(8, 6, 8, 6) });
        }

        var button = new Button
        {
            Content = grid,
            Tag = line.Id,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 6, 8, 6),
            CornerRadius = new CornerRadius(6),
        };
        ToolTipService.SetToolTip(button, "Open " + line.Label);
        button.Click += (_, _) => Vault.OpenEntry(line.Id);

        // Registered under the line's id, so a later Show() redraws the fate in place.
        view.Lines[line.Id] = redrawn =>
        {
            SetFate(fate, redrawn.Fate);
            AutomationProperties.SetName(button, redrawn.Label + ", " + redrawn.Detail + (redrawn.Fate.Length > 0 ? ", " + redrawn.Fate : ""));
        };
        view.Lines[line.Id](line);

        return WithTick(view, line, button);
    }

    /// <summary>Preceded by its checkbox when the line can be ticked.</summary>
    private FrameworkElement WithTick(CardView view, OrganizeLine line, FrameworkElement content)
    {
        if (line.Tick is null) return content;

        var box = new CheckBox
        {
            IsChecked = Vault.IsOrganizeTicked(view.Key, line.Tick),
            MinWidth = 0,
            Padding = new Thickness(0),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(box, "Include " + line.Label + (line.Detail.Length > 0 ? ", " + line.Detail : ""));
        ToolTipService.SetToolTip(box, "Include this one");
        // Each change is stored in the vault, then the card's Accept and every Accept all are
        // redrawn to match.
        box.Checked += (_, _) => { Vault.SetOrganizeTicked(view.Key, line.Tick, true); Refresh(view); RefreshAcceptAll(); };
        box.Unchecked += (_, _) => { Vault.SetOrganizeTicked(view.Key, line.Tick, false); Refresh(view); RefreshAcceptAll(); };

        // The row's own button fills the card, so the checkbox lives outside it; otherwise
        // tapping the box would also open the entry.
        var grid = new Grid { ColumnSpacing = 4 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(box);
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);
        return grid;
    }

    private static void SetFate(TextBlock fate, string text)
    {
        // Only the exact text "Kept" is drawn in bold and in the pine color.
        var kept = text == "Kept";
        fate.Text = text;
        fate.FontWeight = kept ? FontWeights.SemiBold : FontWeights.Normal;
        fate.Foreground = Resource<Brush>(kept ? "PineBrush" : "TextTertiaryBrush");
    }

    private static PillKind PillFor(OrganizeTone tone) => tone switch
    {
        OrganizeTone.Ready => PillKind.Ok,
        OrganizeTone.Attention => PillKind.Warn,
        OrganizeTone.Blocked => PillKind.Weak,
        _ => PillKind.Neutral,
    };

    private static string? IconFor(OrganizeTone tone) => tone switch
    {
        OrganizeTone.Ready => "Check",
        OrganizeTone.Attention => "Warning",
        OrganizeTone.Blocked => "Close",
        _ => "Info",
    };

    private static T Resource<T>(string key) => (T)Application.Current.Resources[key];
}
