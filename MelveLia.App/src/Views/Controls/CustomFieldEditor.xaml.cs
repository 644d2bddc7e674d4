using System;
using MelveLia.Brand;
using MelveLia.Crypto;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace MelveLia.App.Views.Controls;

/// <summary>
/// Custom field editor: Name <-> Value with a hide toggle. When hidden, the value region swaps
/// to ConcealedFieldEditor.
/// </summary>
public sealed partial class CustomFieldEditor : UserControl
{
  /// <summary>Last set name; the field reports distinct edits only.</summary>
  private string? _nameSet;

  /// <summary>Last set plain value; distinct edits only.</summary>
  private string? _valueSet;

  /// <summary>The secret editor while hidden, null while shown.</summary>
  private ConcealedFieldEditor? _secret;

  /// <summary>True for a brand-new field.</summary>
  private bool _isNew;

  /// <summary>True while loading values into inputs.</summary>
  private bool _loading;

  // Distinct edits only; move / remove requests.

  /// <summary>The field was edited.</summary>
  public event EventHandler? Edited;

  /// <summary>Move up requested.</summary>
  public event EventHandler? MoveUpRequested;

  /// <summary>Move down requested.</summary>
  public event EventHandler? MoveDownRequested;

  /// <summary>Remove requested.</summary>
  public event EventHandler? RemoveRequested;

  /// <summary>A hidden field's ciphertext changed from outside. Carries whether nothing was lost.</summary>
  public event EventHandler<bool>? ForeignWriteDetected;

  /// <summary>The current field value (secret included when hidden).</summary>
  public CustomField Field => new(NameBox.Text, _secret?.Value ?? ValueBox.Text, _secret is not null);

  /// <summary>Current label for naming controls, or "Field".</summary>
  private string Label => NameBox.Text.Trim() is { Length: > 0 } name ? name : "Field";

  public CustomFieldEditor() => InitializeComponent();

  /// <summary>Load field data. Hidden starts on the concealed editor.</summary>
  public void Load(CustomField field, bool isNew)
  {
    // Set before ShowSecret, which passes it on to the concealed editor's Load.
    _isNew = isNew;
    // Recorded before NameBox.Text is assigned, so the TextChanged raised by loading matches it
    // and is not reported as an edit.
    _nameSet = field.Name;
    NameBox.Text = field.Name;
    // Hidden_Changed returns early while this is set, so loading neither swaps editors nor raises
    // Edited; the branch below picks the editor instead.
    _loading = true;
    try
    {
      HiddenBox.IsChecked = field.Concealed;
    }
    finally
    {
      _loading = false;
    }

    if (field.Concealed)
    {
      ShowSecret(field.Value);
    }
    else
    {
      ShowPlain(field.Value);
    }

    // Runs after the editor exists so the secret editor gets the label too.
    ApplyNames();
  }

  /// <summary>List position. First blocks move up, last blocks move down.</summary>
  public void SetPosition(bool first, bool last)
  {
    // A single row is both first and last, so both buttons are disabled.
    UpButton.IsEnabled = !first;
    DownButton.IsEnabled = !last;
  }

  /// <summary>
  /// Focus the name after the host wires events and layout. Deferring past the current dispatch
  /// cuts a rebuild out from under it.
  /// </summary>
  public void FocusName() => FocusSoon(NameBox);

  /// <summary>
  /// Focus a move button left disabled by moving a row. Falls back to the enabled one since that
  /// row is leaving this list.
  /// </summary>
  public void FocusMove(bool up) => FocusSoon(up && UpButton.IsEnabled || !DownButton.IsEnabled ? (Control)UpButton : DownButton);

  private void ShowPlain(string value)
  {
    SecretHost.Child = null;
    _secret = null;
    SecretHost.Visibility = Visibility.Collapsed;
    ValueBox.Visibility = Visibility.Visible;
    // Recorded before the text is set so the load does not count as an edit.
    _valueSet = value;
    ValueBox.Text = value;
  }

  private void ShowSecret(string stored)
  {
    // Plain box not used while hidden; ciphertext must not bind here.
    _valueSet = "";
    ValueBox.Text = "";
    ValueBox.Visibility = Visibility.Collapsed;

    var editor = new ConcealedFieldEditor();
    // A stored value containing a newline opens the secret editor in multiline mode.
    editor.Load(Label, stored.Contains('\n'), stored, _isNew, true);
    editor.Edited += (_, _) => Edited?.Invoke(this, EventArgs.Empty);
    // The concealed editor is forwarded as sender, not this control.
    editor.ForeignWriteDetected += (sender, nothingLost) => ForeignWriteDetected?.Invoke(sender, nothingLost);
    _secret = editor;
    SecretHost.Child = editor;
    SecretHost.Visibility = Visibility.Visible;
  }

  private void ApplyNames()
  {
    var label = Label;
    AutomationProperties.SetName(ValueBox, label);
    AutomationProperties.SetName(HiddenBox, $"Hidden: {label}");
    AutomationProperties.SetName(UpButton, $"Move {label} up");
    AutomationProperties.SetName(DownButton, $"Move {label} down");
    AutomationProperties.SetName(RemoveButton, $"Remove {label}");
    ToolTipService.SetToolTip(UpButton, "Move up");
    ToolTipService.SetToolTip(DownButton, "Move down");
    ToolTipService.SetToolTip(RemoveButton, "Remove this field");
    _secret?.SetLabel(label);
  }

  private void Name_Changed(object sender, TextChangedEventArgs e)
  {
    // Automation names track the name on every keystroke, even when no edit is reported.
    ApplyNames();
    // Null means nothing was loaded yet, so every change reports. A change that lands back on the
    // loaded name is not reported.
    if (_nameSet is not null && NameBox.Text == _nameSet)
    {
      return;
    }
    Edited?.Invoke(this, EventArgs.Empty);
  }

  private void Value_Changed(object sender, TextChangedEventArgs e)
  {
    if (_valueSet is not null && ValueBox.Text == _valueSet)
    {
      return;
    }
    Edited?.Invoke(this, EventArgs.Empty);
  }

  private void Hidden_Changed(object sender, RoutedEventArgs e)
  {
    if (_loading)
    {
      return;
    }

    var hidden = HiddenBox.IsChecked == true;
    if (hidden && _secret is null)
    {
      ShowSecret(ValueBox.Text);
    }
    else if (!hidden && _secret is not null)
    {
      ShowPlain(_secret.Value);
    }
    else
    {
      // The state already matches the editor shown, so there is nothing to swap or report.
      return;
    }

    ApplyNames();
    Edited?.Invoke(this, EventArgs.Empty);
  }

  private void Up_Click(object sender, RoutedEventArgs e) => MoveUpRequested?.Invoke(this, EventArgs.Empty);

  private void Down_Click(object sender, RoutedEventArgs e) => MoveDownRequested?.Invoke(this, EventArgs.Empty);

  private void Remove_Click(object sender, RoutedEventArgs e) => RemoveRequested?.Invoke(this, EventArgs.Empty);

  /// <summary>Focus now, else on a later turn. No-op if lost (element left the tree).</summary>
  private void FocusSoon(Control target)
  {
    if (!target.Focus(FocusState.Programmatic))
    {
      // Focus fails while the element is not ready; one retry on the dispatcher queue, result
      // ignored.
      _ = DispatcherQueue.TryEnqueue(() => target.Focus(FocusState.Programmatic));
    }
  }
}
