using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace MelveLia.App.Views.Controls;

/// <summary>
/// Writes a value into a <see cref="PasswordBox"/> and knows the difference between the application
/// doing it and something else.
/// </summary>
internal sealed class PasswordWriteGuard
{
    private readonly PasswordBox _box;
    private readonly ForeignWrite _rule;

    public PasswordWriteGuard(PasswordBox box) : this(box, new ForeignWrite())
    {
    }

    /// <summary>
    /// Stopwatch time is monotonic from construction, so gesture and write times compare without
    /// wall-clock jumps.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

    /// <summary>The rule is injected so the tests exercise THIS class's wiring, not a copy of it.</summary>
    internal PasswordWriteGuard(PasswordBox box, ForeignWrite rule)
    {
        _box  = box;
        _rule = rule;

        // Gestures aimed at the box: a key that can change the value, or a pointer press.
        _box.AddHandler(UIElement.KeyDownEvent,
            new KeyEventHandler((_, e) => { if (ForeignWrite.CanChangeTheValue((int)e.Key)) _rule.NoteGesture(_clock.Elapsed); }),
            handledEventsToo: true);
        _box.AddHandler(UIElement.PointerPressedEvent,
            new PointerEventHandler((_, _) => _rule.NoteGesture(_clock.Elapsed)),
            handledEventsToo: true);

        _box.PasswordChanged += OnPasswordChanged;
    }

    /// <summary>Something other than the user wrote the value.</summary>
    public event EventHandler? Detected;

    /// <summary>
    /// Write a value as the application. The assignment is skipped when the box already holds the
    /// value, so no PasswordChanged is raised for it.
    /// </summary>
    public void SetPassword(string value)
    {
        if (_box.Password == value) return;                          // no write, no re-entry, no event
        // The app write is noted before the assignment, so the rule already knows of it when
        // PasswordChanged for it is handled.
        _rule.NoteAppWrite(_clock.Elapsed, value);
        _box.Password = value;                                       // raised only when it CHANGES something
    }


    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        // The rule sees every change with its time and the box's current value. Only a change it
        // reports continues past here.
        if (!_rule.NoteChange(_clock.Elapsed, _box.Password)) return;

        // Clear synchronously so a value that did get through does not sit here waiting for a
        // Save to happen, and through the guard so the clearing write is marked as the app's own.
        SetPassword("");
        // Raised after the clearing, so subscribers find the box already empty.
        Detected?.Invoke(this, EventArgs.Empty);
    }

}
