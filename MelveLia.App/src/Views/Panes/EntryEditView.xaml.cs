/*
 * Fills an edit form from the vault controller's item being edited and turns the form back into an
 * item for saving. Bind fills the form once per opened item and remembers that item in _opened.
 * Build starts from the remembered item and overlays the form's values, so fields the form does
 * not show are carried over, and IsDirty compares the two. Website and custom-field rows are
 * editor controls in panels, reordered by removing and reinserting them, and renumbered after
 * every change. Concealed editors report writes by other programs to one shared notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveLia.App.Vault;
using MelveLia.App.Views.Controls;
using MelveLia.Crypto;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MelveLia.App.Views.Panes;

/// <summary>
/// The item being edited or added (<see cref="VaultController.Editing"/>): its title, its kind's fields,
/// custom fields, folder and notes. Save writes only what changed over the version opened.
/// </summary>
public sealed partial class EntryEditView : UserControl
{
    /// <summary>
    /// One entry per field of a non-login kind: its key and a reader that pulls the current value
    /// from the box or editor built for it, called by Build.
    /// </summary>
    private readonly List<(string Key, Func<string> Value)> _kindFields = [];
    /// <summary>
    /// The item the form was filled from, or null before a Bind or after Forget; Build, IsDirty,
    /// Save and Delete all depend on it.
    /// </summary>
    private LoginEntry? _opened;

    private VaultController Vault => App.Current.Vault;

    public EntryEditView()
    {
        InitializeComponent();
        NewerFieldsText.Text = OrganizeTitles.NewerFields;
        // The login editors share this one notice handler with the concealed kind fields and the
        // custom fields.
        PasswordEditor.ForeignWriteDetected += OnForeignWrite;
        TotpEditor.ForeignWriteDetected += OnForeignWrite;
    }

    /// <summary>How the page leaves the editor (its discard guard); Cancel goes through it.</summary>
    public Func<Task>? LeaveHandler { get; set; }

    /// <summary>Whether the form differs from the version it opened.</summary>
    public bool IsDirty => _opened is not null && Build() != _opened;

    /// <summary>The editor was left: opening it again fills the form from the item, the same one too.</summary>
    public void Forget() => _opened = null;

    public void Bind()
    {
        // Set before the early return so the button follows Busy even when the form is not
        // refilled.
        SaveButton.IsEnabled = !Vault.Busy;
        // Returning on the same reference keeps what the user has typed when Bind runs again for
        // the same edit; only a different item object, or Forget, refills the form.
        if (Vault.Editing is not { } editing || ReferenceEquals(editing, _opened)) return;
        _opened = editing;

        var noun = ItemEdit.Noun(editing.Kind);
        HeaderText.Text = Vault.IsNew ? $"New {noun}" : $"Edit {noun}";
        DeleteButton.Visibility = Vault.IsNew ? Visibility.Collapsed : Visibility.Visible;
        NewerFieldsText.Visibility = ItemEdit.FieldsUnreadable(editing) ? Visibility.Visible : Visibility.Collapsed;
        ForeignWriteText.Visibility = Visibility.Collapsed;
        TitleBox.Text = editing.Title;
        LoginFields.Visibility = editing.IsLogin ? Visibility.Visible : Visibility.Collapsed;
        UsernameBox.Text = editing.Username;
        PasswordEditor.Load("Password", false, editing.Password, false);
        WebsitesPanel.Children.Clear();
        foreach (var website in LoginWebsites.Of(editing))
            AddWebsite(website);
        TotpEditor.Load("One-time code secret", false, editing.TotpSecret, false);
        FolderBox.Text = editing.Folder;
        NotesBox.Text = editing.Notes;

        KindFields.Children.Clear();
        _kindFields.Clear();
        // Login items get no kind fields, and a kind that ItemKinds does not find also gives none.
        foreach (var field in editing.IsLogin ? [] : ItemKinds.Find(editing.Kind)?.Fields ?? [])
        {
            if (field.Concealed)
            {
                var editor = new ConcealedFieldEditor();
                editor.Load(field.Label, false, editing.Field(field.Key), false);
                editor.ForeignWriteDetected += OnForeignWrite;
                KindFields.Children.Add(editor);
                // The lambda captures this editor, so Build reads its value at save time rather
                // than the value loaded here.
                _kindFields.Add((field.Key, () => editor.Value));
            }
            else
            {
                var box = new TextBox { Header = field.Label, Text = editing.Field(field.Key), Style = (Style)Application.Current.Resources["FieldTextBoxStyle"] };
                KindFields.Children.Add(box);
                _kindFields.Add((field.Key, () => box.Text));
            }
        }

        CustomFieldsPanel.Children.Clear();
        // A null list of custom fields shows no rows.
        foreach (var field in editing.CustomFields ?? FieldList.Empty)
            AddCustomField(field, isNew: false);
    }

    // The form as the item it would save.
    private LoginEntry Build()
    {
        // Only called with an item opened: Save checks for it and IsDirty short-circuits on null.
        var opened = _opened!;
        var login = opened.IsLogin;
        var built = opened with
        {
            Title = TitleBox.Text,
            Username = login ? UsernameBox.Text : opened.Username,
            Password = login ? PasswordEditor.Value : opened.Password,
            TotpSecret = login ? TotpEditor.Value : opened.TotpSecret,
            Folder = FolderBox.Text,
            Notes = ItemEdit.FormNotes(opened.Notes, NotesBox.Text),
            Data = ItemEdit.FormData(opened, _kindFields.ToDictionary(f => f.Key, f => f.Value())),
            CustomFields = ItemEdit.FormFields(opened.CustomFields,
                CustomFieldsPanel.Children.OfType<CustomFieldEditor>().Select(e => e.Field)),
        };
        // The websites are written only when they changed, so an untouched list leaves the extras as they were.
        var websites = WebsitesPanel.Children.OfType<WebsiteFieldEditor>().Select(e => e.Website)
            .Where(w => !string.IsNullOrWhiteSpace(w.Url)).ToList();
        // Rows with a blank URL are dropped before the element-by-element compare, so an added but
        // empty row counts as no change. Example: opened with two sites, the user adds a row and
        // leaves it empty; the list still equals the opened one and built is returned as is.
        return login && !websites.SequenceEqual(LoginWebsites.Of(opened)) ? LoginWebsites.With(built, websites) : built;
    }

    private WebsiteFieldEditor AddWebsite(Website website)
    {
        var editor = new WebsiteFieldEditor();
        editor.Load(website);
        // Removing renumbers the remaining rows so their positions stay 0 to count minus 1.
        editor.RemoveRequested += (_, _) => { WebsitesPanel.Children.Remove(editor); PositionWebsites(); };
        editor.MoveUpRequested += (_, _) => MoveWebsite(editor, -1);
        editor.MoveDownRequested += (_, _) => MoveWebsite(editor, 1);
        WebsitesPanel.Children.Add(editor);
        PositionWebsites();
        return editor;
    }

    private void MoveWebsite(WebsiteFieldEditor editor, int by)
    {
        var at = WebsitesPanel.Children.IndexOf(editor);
        var to = at + by;
        // Moving the first row up or the last row down does nothing; with three rows, moving index
        // 2 down gives to = 3, which is out of range.
        if (to < 0 || to >= WebsitesPanel.Children.Count) return;
        WebsitesPanel.Children.RemoveAt(at);
        WebsitesPanel.Children.Insert(to, editor);
        PositionWebsites();
        editor.FocusMore();
    }

    private void PositionWebsites()
    {
        var count = WebsitesPanel.Children.Count;
        for (var i = 0; i < count; i++)
            ((WebsiteFieldEditor)WebsitesPanel.Children[i]).SetPosition(i, count);
    }

    private void AddWebsite_Click(object sender, RoutedEventArgs e) =>
        AddWebsite(new Website("", WebsiteMatch.WholeSite)).FocusUrl();

    private CustomFieldEditor AddCustomField(CustomField field, bool isNew)
    {
        var editor = new CustomFieldEditor();
        editor.Load(field, isNew);
        editor.ForeignWriteDetected += OnForeignWrite;
        editor.RemoveRequested += (_, _) => { CustomFieldsPanel.Children.Remove(editor); Position(); };
        editor.MoveUpRequested += (_, _) => Move(editor, -1);
        editor.MoveDownRequested += (_, _) => Move(editor, 1);
        CustomFieldsPanel.Children.Add(editor);
        Position();
        return editor;
    }

    private void Move(CustomFieldEditor editor, int by)
    {
        var at = CustomFieldsPanel.Children.IndexOf(editor);
        var to = at + by;
        if (to < 0 || to >= CustomFieldsPanel.Children.Count) return;
        CustomFieldsPanel.Children.RemoveAt(at);
        CustomFieldsPanel.Children.Insert(to, editor);
        Position();
        editor.FocusMove(by < 0);
    }

    private void Position()
    {
        var count = CustomFieldsPanel.Children.Count;
        for (var i = 0; i < count; i++)
            ((CustomFieldEditor)CustomFieldsPanel.Children[i]).SetPosition(i == 0, i == count - 1);
    }

    private void AddField_Click(object sender, RoutedEventArgs e) =>
        AddCustomField(new CustomField("", "", false), isNew: true).FocusName();

    // Another program wrote a concealed box: the stored value went back, or what was typed there is gone.
    private void OnForeignWrite(object? sender, bool nothingLost)
    {
        // A sender that is not a ConcealedFieldEditor is named just "field" in the notice.
        var field = (sender as ConcealedFieldEditor)?.FieldName ?? "field";
        ForeignWriteText.Text = $"Another program on this PC changed the {field} box, so "
            + (nothingLost ? $"the stored {field} was put back." : "it was emptied. Type it again.");
        // The notice stays up until Bind fills the form for a different item and collapses it.
        ForeignWriteText.Visibility = Visibility.Visible;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is saved when no item is open.
        if (_opened is null) return;
        await Vault.SaveEditingAsync(Build());
    }

    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // The page's handler can guard unsaved changes before leaving; with none set, the
        // controller's CloseEditor is called directly.
        if (LeaveHandler is { } leave) await leave();
        else Vault.CloseEditor();
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Deletes by the Id of the opened item, not of the form.
        if (_opened is { } opened) await Vault.DeleteEditingAsync(opened.Id);
    }
}
