using MelveLia.Crypto;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace MelveLia.App.Views.Controls;

/// <summary>
/// One <see cref="Website"/> sub-editor on the edit sheets: the URL box, a <c>Pill</c> marking its
/// matching rule while that rule isn't the default, and a <c>…</c> button that holds the row's
/// actions - choose the rule, move, remove - as one menu.
/// </summary>
public sealed partial class WebsiteFieldEditor : UserControl
{
    /// <summary>The URL as loaded, returned unchanged while the box still shows it.</summary>
    private string _loaded = "";
    /// <summary>The URL box's text right after loading, so an untouched box gives back the loaded URL.</summary>
    private string _shown = "";
    /// <summary>
    /// The rule saved with the row. Its pill shows only while the rule is not the default.
    /// </summary>
    private WebsiteMatch _rule;
    private int _index;
    /// <summary>
    /// This starts at 1 so that, until SetPosition is called, the menu has no Move entries and
    /// Remove needs text in the box.
    /// </summary>
    private int _count = 1;

    public WebsiteFieldEditor()
    {
        InitializeComponent();
    }

    /// <summary>Raised when the URL or the matching rule changes.</summary>
    public event System.EventHandler Edited;
    public event System.EventHandler MoveUpRequested;
    public event System.EventHandler MoveDownRequested;
    public event System.EventHandler RemoveRequested;

    /// <summary>The row as it will be saved: its URL and matching rule.</summary>
    public Website Website => new(UrlBox.Text == _shown ? _loaded : UrlBox.Text.Trim(), _rule);

    /// <summary>Present a website. Safe to call again to reset a pending edit.</summary>
    public void Load(Website website)
    {
        _loaded = website.Url;
        UrlBox.Text = website.Url;
        // This is read back from the box, not copied from the URL, so Url_Changed and Website
        // compare against exactly what the box holds.
        _shown = UrlBox.Text;
        _rule = website.Match;
        ApplyRule();
    }

    /// <summary>Tell the row where it sits in its stack, which enables the menu's
    /// Move up/Move down entries and names the row for screen readers.</summary>
    public void SetPosition(int index, int count)
    {
        _index = index;
        _count = count;

        // With several rows each needs a name of its own, or a screen reader announces them all alike.
        var target = count == 1 ? "Website" : $"Website {index + 1}";
        AutomationProperties.SetName(UrlBox, target);
        AutomationProperties.SetName(MoreButton, $"{target} options");
    }

    /// <summary>Focus the URL box.</summary>
    public void FocusUrl() => FocusSoon(UrlBox);

    /// <summary>Focus the row's <c>…</c> button.</summary>
    public void FocusMore() => FocusSoon(MoreButton);

    /// <summary>Show the rule pill, or hide it while the match is the default.</summary>
    private void ApplyRule()
    {
        if (WebsiteRules.Pill(_rule) is { } kind)
        {
            RulePill.Kind = kind;
            RulePill.Text = WebsiteRules.Label(_rule);
            RulePill.Visibility = Visibility.Visible;

            // Screen readers cannot see the pill, so the rule goes into the help text as well.
            AutomationProperties.SetHelpText(UrlBox, RulePill.Text);
            AutomationProperties.SetHelpText(MoreButton, RulePill.Text);
        }
        else
        {
            RulePill.Visibility = Visibility.Collapsed;
            UrlBox.ClearValue(AutomationProperties.HelpTextProperty);
            MoreButton.ClearValue(AutomationProperties.HelpTextProperty);
        }
    }

    private void Url_Changed(object sender, TextChangedEventArgs e)
    {
        // Setting the text in Load raises TextChanged too. Returning here keeps a load from
        // counting as an edit. Typing back to the loaded text raises nothing either.
        if (UrlBox.Text == _shown)
        {
            return;
        }

        Edited?.Invoke(this, System.EventArgs.Empty);
    }

    // One menu for the row: the matching rules, then moving (with several rows), then removing.
    private void More_Click(object sender, RoutedEventArgs e)
    {
        // Rule entries have no icon. Choice and Checked mark the current rule.
        var menu = new GroupedMenu()
            .Group(WebsiteRules.All.Select(rule => new MenuCommand(
                "",
                WebsiteRules.Label(rule),
                () => SetRule(rule)) { Choice = true, Checked = rule == _rule }));

        if (_count > 1)
        {
            menu.Group(
                new MenuCommand("ArrowUp", "Move up", () => MoveUpRequested?.Invoke(this, System.EventArgs.Empty))
                    { Enabled = _index > 0 },
                new MenuCommand("ArrowDown", "Move down", () => MoveDownRequested?.Invoke(this, System.EventArgs.Empty))
                    { Enabled = _index < _count - 1 });
        }

        menu.Group(
            new MenuCommand("Delete", "Remove", () => RemoveRequested?.Invoke(this, System.EventArgs.Empty))
                { Danger = true, Enabled = _count > 1 || UrlBox.Text.Trim().Length > 0 });

        menu.BuildFor(MoreButton, FlyoutPlacementMode.BottomEdgeAlignedRight, null, null).ShowAt(MoreButton);
    }

    /// <summary>Change the row's matching rule; choosing the current one does nothing.</summary>
    private void SetRule(WebsiteMatch rule)
    {
        // Re-choosing the current rule raises no Edited.
        if (rule == _rule)
        {
            return;
        }

        _rule = rule;
        ApplyRule();
        Edited?.Invoke(this, System.EventArgs.Empty);
    }

    // A control that is not ready yet refuses focus, so try once more on the dispatcher.
    private void FocusSoon(Control target)
    {
        if (!target.Focus(FocusState.Programmatic))
        {
            // There is only one retry. If the control still refuses focus, focus stays where it
            // was.
            DispatcherQueue.TryEnqueue(() => target.Focus(FocusState.Programmatic));
        }
    }
}
