namespace MelveLia.App.Views.Controls;

/// <summary>
/// Tells a change of a password box's value that neither the user nor the app made: the app's own writes
/// are noted before they happen, and a change soon after a key or press that can change the value is the user's.
/// </summary>
internal sealed class ForeignWrite
{
    // How long after a gesture or an app write the change it causes may arrive.
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(1);

    private TimeSpan? _gesture;
    private (TimeSpan At, string Value)? _appWrite;

    /// <summary>Whether a key (a Windows virtual-key code) can change a text value: characters, space,
    /// Backspace, Delete and Insert (Shift+Insert pastes).</summary>
    public static bool CanChangeTheValue(int key) =>
        key is 8 or 32 or 45 or 46
        or >= 48 and <= 57
        or >= 65 and <= 90
        or >= 96 and <= 111
        or >= 186 and <= 192
        or >= 219 and <= 223
        or 226;

    public void NoteGesture(TimeSpan at) => _gesture = at;

    public void NoteAppWrite(TimeSpan at, string value) => _appWrite = (at, value);

    /// <summary>The box now holds <paramref name="value"/>; true when something else wrote it.</summary>
    public bool NoteChange(TimeSpan at, string value)
    {
        // An app write excuses only a change to the same value that arrives within the window, and
        // only once. It is cleared here so a later identical change is not excused too.
        if (_appWrite is { } write && write.Value == value && at - write.At <= Window)
        {
            _appWrite = null;
            return false;
        }
        // The change is foreign when no gesture was noted, or when the last one is more than a
        // second old. Example: a gesture at 10.0 s and a change at 11.2 s is foreign.
        return _gesture is not { } gesture || at - gesture > Window;
    }
}
