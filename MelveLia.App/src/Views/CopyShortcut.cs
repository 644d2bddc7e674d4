namespace MelveLia.App.Views;

/// <summary>Where the keyboard is when a copy shortcut (Ctrl+B, C, T) is pressed.</summary>
public enum ShortcutFocus
{
    None,
    List,
    /// <summary>
    /// A text field keeps every key, with or without a selection.
    /// </summary>
    Field,
    Text,
}

/// <summary>Whether the focused element keeps a copy shortcut rather than the vault copying a value.</summary>
public static class CopyShortcut
{
    /// <summary>
    /// A text field keeps every shortcut. The search box and selectable text keep Ctrl+C while they hold
    /// a selection; otherwise the shortcut copies the shown entry's value.
    /// </summary>
    public static bool FieldKeeps(ShortcutFocus focus, char key, bool hasSelection) => focus switch
    {
        ShortcutFocus.Field => true,
        ShortcutFocus.List or ShortcutFocus.Text => key == 'C' && hasSelection,
        _ => false,
    };
}
