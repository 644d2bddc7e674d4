using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace MelveLia.App.Views.Controls;

// A button that opens a menu of choices and shows the chosen one on its face:
// an optional caption, the chosen label and a chevron, coloured from the app's
// palette.
//
// A Button subclass, so the tooltip and automation name a host sets reach
// something clickable.
[Microsoft.UI.Xaml.Markup.ContentProperty(Name = "Items")]
public sealed partial class Chooser : Button
{
    // A chooser inside a row takes the row's style.
    internal bool InRow
    {
        get => _inRow;
        set { _inRow = value; if (value) Style = (Style)Application.Current.Resources["ChooserInRowStyle"]; ShowValue(); }
    }
    private bool _inRow;

    // The list is the widget's mutable API, as ItemsControl.Items is: callers
    // add to it piecewise, and a change to it refreshes the face.
    public ObservableCollection<object> Items { get; } = [];

    public event SelectionChangedEventHandler? SelectionChanged;

    // The chooser's automation name, also the title of the menu it opens.
    public string Title
    {
        get => AutomationProperties.GetName(this);
        set => AutomationProperties.SetName(this, value);
    }

    // A caption before the chosen label, hidden while empty.
    public string Label
    {
        get => _label.Text;
        set
        {
            _label.Text = value;
            _label.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // An out-of-range value clears the selection: 5 on three items gives -1. No change
            // raises nothing.
            int next = value >= 0 && value < Items.Count ? value : -1;
            if (next == _selectedIndex) return;
            // The removed item is read before the index changes.
            var before = _selectedIndex < 0 ? [] : (List<object>)[Items[_selectedIndex]];
            _selectedIndex = next;
            ShowValue();
            var after = _selectedIndex < 0 ? [] : (List<object>)[Items[_selectedIndex]];
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(before, after));
        }
    }

    public object? SelectedItem
    {
        get => _selectedIndex < 0 ? null : Items[_selectedIndex];
        // An item not in Items gives IndexOf -1 and clears the selection.
        set => SelectedIndex = value is null ? -1 : Items.IndexOf(value);
    }

    // The pointer over the button colours the chosen label and the chevron.
    internal void SetHot(bool hot) { _hot = hot; ShowValue(); }

    private int _selectedIndex = -1;
    private bool _hot;

    private readonly TextBlock _label = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _value = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly DkIcon _chevron = new() { Icon = "ChevronDown", VerticalAlignment = VerticalAlignment.Center };

    public Chooser()
    {
        Style = (Style)Application.Current.Resources["ChooserButtonStyle"];

        // Caption, face and chevron side by side: the caption to the face's
        // left, the chevron at its trailing edge.
        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { _label, _value, _chevron },
        };
        _label.Visibility = Visibility.Collapsed;

        // Any change to Items refreshes the face.
        Items.CollectionChanged += (_, _) => ItemsChanged();
        Click += (_, _) => Open();
        PointerEntered += (_, _) => SetHot(true);
        PointerExited += (_, _) => SetHot(false);

        ShowValue();
    }

    // The row's string for a choice. A ChooserOption carries its own; anything
    // else is shown as its ToString.
    public static string LabelOf(object? item) => item is ChooserOption option ? option.Label : item?.ToString() ?? "";

    internal void Open()
    {
        // No menu opens when there are no choices or the chooser is disabled.
        if (Items.Count == 0 || !IsEnabled) { return; }
        var commands = new List<MenuCommand>();
        for (int i = 0; i < Items.Count; i++)
        {
            // The loop variable is shared by all lambdas; without this copy every command would
            // select Items.Count.
            int index = i;
            commands.Add(new("", LabelOf(Items[i]), () => SelectedIndex = index) { Checked = i == _selectedIndex, Choice = true });
        }
        var menu = new GroupedMenu().Group(commands);
        menu.ShowChooser(
            menu.BuildFor(this, FlyoutPlacementMode.BottomEdgeAlignedRight, chooser: Title),
            this);
    }

    private void ItemsChanged()
    {
        // A selection past the end is cleared here without raising SelectionChanged.
        if (_selectedIndex >= Items.Count) { _selectedIndex = -1; }
        ShowValue();
    }

    private void ShowValue()
    {
        _value.Text = LabelOf(SelectedItem);
        // The pointer over the button switches the chosen label and chevron to FirInkBrush; the
        // caption always uses it.
        var secondary = AppThemePalette.Brush(_hot ? "FirInkBrush" : "TextSecondaryBrush");
        _value.Foreground = secondary;
        _chevron.Foreground = secondary;
        _label.Foreground = AppThemePalette.Brush("FirInkBrush");
    }
}

public sealed class ChooserOption
{
    public string Label { get; set; } = "";
    public object? Tag { get; set; }
    /// <summary>
    /// ToString returns Label, so LabelOf and anything else using ToString show the same text.
    /// </summary>
    public override string ToString() => Label;
}
