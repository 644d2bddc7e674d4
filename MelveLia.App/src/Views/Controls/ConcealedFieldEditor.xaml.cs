using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace MelveLia.App.Views.Controls;

// One concealed credential or secure note as the editors show it: a caption,
// the box, a reveal, and buttons that replace, keep or clear the stored value.
public sealed partial class ConcealedFieldEditor : UserControl
{
    /// <summary>
    /// Shown in the single-line box while a stored value is at rest. The stored text itself is
    /// never written to the box here.
    /// </summary>
    private const string Mask = "••••••••••";

    private string _label = "";
    private string _lower = "";
    private string _stored = "";

    private readonly PasswordWriteGuard _guard;
    private SecretPeek? _peek;
    private bool _multiline;
    private bool _replacing;
    private bool _revealed;
    /// <summary>
    /// The last text the editor wrote into each box, so the change handlers can tell those writes
    /// from the user's.
    /// </summary>
    private string? _boxSet;
    private string? _blockSet;

    // Raised when the user changes the value or clears the stored one, never
    // when the editor writes the box itself.
    public event EventHandler? Edited;

    // Raised when something else wrote the box. The bool says whether the stored
    // mask was showing and so was put back.
    public event EventHandler<bool>? ForeignWriteDetected;

    public string FieldName => _lower;

    // What the window saves.
    public string Value => PasswordEdit.ToSave(_replacing, _multiline ? BlockBox.Text : Box.Password, _stored);

    public ConcealedFieldEditor()
    {
        InitializeComponent();
        _guard = new(Box);
        _guard.Detected += OnForeignWrite;

        // The in-place reveal follows the box's focus.
        Box.GotFocus += (_, _) => ApplyReveal();
        Box.LostFocus += (_, _) => ApplyReveal();
    }

    public void Load(string label, bool multiline, string stored, bool revealed, bool bare = false)
    {
        _multiline = multiline;

        // A bare editor drops its own card and caption for a host that draws them.
        if (bare)
        {
            Card.Style = null;
            Card.Padding = new(0);
            Caption.Visibility = Visibility.Collapsed;
            RowGrid.ColumnSpacing = 0;
            FieldRevealButton.Margin = new(8, 0, 0, 0);
            ButtonsPanel.Margin = new(4, 2, 0, 0);
        }
        SetLabelText(label);

        _peek = multiline
            ? new(Box, BlockShield, BlockText, () => Value)
            : new(Box, PeekShield, PeekText, () => Value);
        // The overlay can drop its own reveal, so the flag and button follow it.
        _peek.Revoked += (_, _) => { _revealed = false; ApplyReveal(); };

        _stored = stored;
        // With nothing stored there is nothing to keep, so the editor opens straight into typing.
        _replacing = stored.Length == 0;
        SetBox(_replacing ? "" : Mask);
        SetBlock("");
        _revealed = revealed;
        ApplyMode();
        ApplyReveal();
    }

    public void SetLabel(string label)
    {
        SetLabelText(label);
        ApplyMode();
        ApplyReveal();
    }

    private void SetLabelText(string label)
    {
        _label = label;
        _lower = Lower(label);
        Caption.Text = label.ToUpperInvariant();

        ToolTipService.SetToolTip(Caption, label);

        // Every overlay and button names itself after the field.
        AutomationProperties.SetName(PeekShield, $"{label}, shown in the clear");
        AutomationProperties.SetName(BlockShield, $"{label}, shown in the clear");
        AutomationProperties.SetName(FieldCancelButton, $"Cancel {_lower} change");
        ToolTipService.SetToolTip(FieldChangeButton, $"Replace the stored {_lower}");
        ToolTipService.SetToolTip(FieldCancelButton, $"Keep the stored {_lower}");
        ToolTipService.SetToolTip(FieldClearButton, $"Store no {_lower}");
    }

    // The caption starts every sentence it goes in.
    private static string Lower(string label) =>
        label.Length > 1 && char.IsUpper(label[0]) && !char.IsUpper(label[1])
            ? $"{char.ToLowerInvariant(label[0])}{label[1..]}"
            : label;

    private bool AtRest => _stored.Length > 0 && !_replacing;

    private void SetBox(string value)
    {
        _boxSet = value;
        _guard.SetPassword(value);
    }

    private void SetBlock(string value)
    {
        _blockSet = value;
        BlockBox.Text = value;
    }

    // Shows the box for typing or the stored mask, with Change from the mask,
    // Cancel back to it, and Clear while a value is stored.
    private void ApplyMode()
    {
        bool stored = _stored.Length > 0;
        bool typing = _replacing || !stored;

        if (_multiline)
        {
            // Multiline typing goes to BlockBox. Box only ever shows the mask and never takes
            // focus or clicks.
            Box.Visibility = typing ? Visibility.Collapsed : Visibility.Visible;
            Box.IsTabStop = false;
            Box.IsHitTestVisible = false;
            BlockBox.Visibility = typing ? Visibility.Visible : Visibility.Collapsed;
            BlockBox.PlaceholderText = stored ? $"Leave blank to keep the current {_lower}" : "";
            FieldRevealButton.Visibility = typing ? Visibility.Collapsed : Visibility.Visible;

            AutomationProperties.SetName(BlockBox,
                stored ? $"New {_lower}, or leave blank to keep the current one" : _label);

            // While typing, the caption sits at the top of the growing box.
            Caption.VerticalAlignment = typing ? VerticalAlignment.Top : VerticalAlignment.Center;
            Caption.Margin = typing ? new(0, 7, 0, 0) : new(0);
        }
        else
        {
            // Out of the tab order and hit testing rather than disabled, so a
            // box that held focus does not leave the keyboard nowhere.
            Box.IsTabStop = typing;
            Box.IsHitTestVisible = typing;
            Box.PlaceholderText = stored ? $"Leave blank to keep the current {_lower}" : "";
        }
        AutomationProperties.SetName(Box,
            typing
                ? stored ? $"New {_lower}, or leave blank to keep the current one" : _label
                : $"{_label} stored and hidden. Use Change to replace it.");

        FieldChangeButton.Visibility = stored && !_replacing ? Visibility.Visible : Visibility.Collapsed;
        FieldCancelButton.Visibility = stored && _replacing ? Visibility.Visible : Visibility.Collapsed;
        FieldClearButton.Visibility = stored ? Visibility.Visible : Visibility.Collapsed;

        AutomationProperties.SetName(FieldChangeButton, $"Change the stored {_lower}");
        AutomationProperties.SetName(FieldClearButton, $"Clear the stored {_lower}");
    }

    private void ApplyReveal()
    {
        if (_peek is null) { return; }

        // A multiline reveal shows only the stored value at rest. A single-line reveal shows
        // whenever the box is unfocused, so focusing the box hides the overlay while typing.
        bool atRest = _multiline
            ? AtRest
            : Box.FocusState == FocusState.Unfocused;

        if (_revealed && atRest) { _peek.Show(); }
        else { _peek.Hide(); }

        FieldRevealIcon.Icon = DkIcon.RevealIcon(_revealed);
        string viewing = AtRest ? "the stored " : "the new ";
        AutomationProperties.SetName(FieldRevealButton, (_revealed ? "Hide " : "Reveal ") + viewing + _lower);
        ToolTipService.SetToolTip(FieldRevealButton, (_revealed ? "Hide " : "Reveal ") + _lower);
    }

    private void Box_Changed(object sender, RoutedEventArgs e)
    {
        // A change that leaves the box equal to the editor's last write raises nothing, including
        // a user who types and then deletes back to empty.
        if (_boxSet is not null && Box.Password == _boxSet) { return; }
        Edited?.Invoke(this, EventArgs.Empty);
    }

    private void BlockBox_Changed(object sender, TextChangedEventArgs e)
    {
        if (_blockSet is not null && BlockBox.Text == _blockSet) { return; }
        Edited?.Invoke(this, EventArgs.Empty);
    }

    private void OnForeignWrite(object? sender, EventArgs e)
    {
        // Something else wrote the box. While the stored mask shows, the mask
        // goes back.
        bool atRest = AtRest;
        // ApplyMode runs again after the mask goes back, so the names and buttons match the
        // restored state.
        if (atRest) { SetBox(Mask); ApplyMode(); }
        ForeignWriteDetected?.Invoke(this, atRest);
    }

    private void Reveal_Click(object sender, RoutedEventArgs e)
    {
        _revealed = !_revealed;
        ApplyReveal();
    }

    private void Change_Click(object sender, RoutedEventArgs e)
    {
        _replacing = true;
        // A reveal left on would show the new value as it is typed.
        _revealed = false;
        SetBox("");
        SetBlock("");
        ApplyMode();
        ApplyReveal();
        HandFocusTo(_multiline ? BlockBox : Box);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _replacing = false;
        _revealed = false;
        SetBox(Mask);
        SetBlock("");
        ApplyMode();
        ApplyReveal();
        // Box is leaving the tab order, so focus goes to the Change button that Cancel brings
        // back.
        HandFocusTo(FieldChangeButton);
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        _stored = "";
        _replacing = true;
        _revealed = false;
        SetBox("");
        SetBlock("");
        ApplyMode();
        ApplyReveal();
        // Raised here because the box writes above match _boxSet and are filtered out as the
        // editor's own.
        Edited?.Invoke(this, EventArgs.Empty);
        HandFocusTo(_multiline ? BlockBox : Box);
    }

    // A target that cannot take focus yet is retried on the queue.
    private void HandFocusTo(Control target)
    {
        // BlockBox was collapsed until ApplyMode ran, so it may refuse focus until layout has run.
        if (target.Focus(FocusState.Programmatic)) { return; }
        DispatcherQueue.TryEnqueue(() => target.Focus(FocusState.Programmatic));
    }
}
