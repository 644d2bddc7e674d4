/*
 * A button that records the Auto-Type shortcut. A click starts recording, and from then on
 * `OnPreviewKeyDown` swallows every key. A modifier pressed alone is ignored until a non-modifier
 * key arrives. That key and the modifiers held at that moment go to `AutoTypeHotkey.From`. An
 * accepted chord is stored and raised through `Recorded`. A refused one raises `Refused` and
 * recording goes on. Escape or losing focus cancels. The `_recording` flag decides whether
 * `Content` shows the prompt or the stored chord.
 */
using System;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Windows.UI.Core;

namespace MelveLia.App.Views.Controls;

/// <summary>
/// The Auto-Type shortcut field: shows the chord; pressed, it records the next keys held together.
/// Escape, or leaving the field, cancels; keys Auto-Type cannot use are refused with the reason.
/// </summary>
public sealed partial class HotkeyRecorder : Button
{
    private AutoTypeHotkey _chord = AutoTypeHotkey.Default;
    private bool _recording;

    public HotkeyRecorder()
    {
        Content = _chord.Display;
        Click += (_, _) => StartRecording();
        PreviewKeyDown += OnPreviewKeyDown;
        LostFocus += (_, _) => StopRecording(cancelled: true);
    }

    public event EventHandler? RecordingStarted;
    public event EventHandler<AutoTypeHotkey>? Recorded;
    public event EventHandler<string>? Refused;
    public event EventHandler<string?>? Cancelled;

    public AutoTypeHotkey Chord
    {
        get => _chord;
        set
        {
            _chord = value;
            // While recording, the prompt stays on the button; `StopRecording` puts the chord's
            // display back when recording ends.
            if (!_recording)
                Content = value.Display;
        }
    }

    private void StartRecording()
    {
        // A second click during recording does nothing, so `RecordingStarted` is raised once per
        // recording.
        if (_recording)
            return;
        _recording = true;
        Content = "Press the new keys…";
        RecordingStarted?.Invoke(this, EventArgs.Empty);
    }

    private void StopRecording(bool cancelled)
    {
        // `LostFocus` can arrive after a recording has already ended; this guard keeps it from
        // raising `Cancelled` then.
        if (!_recording)
            return;
        _recording = false;
        Content = _chord.Display;
        if (cancelled)
            Cancelled?.Invoke(this, null);
    }

    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (!_recording)
            return;
        // Every key is marked handled while recording, Escape included, so none of them reaches
        // the button or any other handler.
        e.Handled = true;
        var key = e.Key;
        if (key == VirtualKey.Escape)
        {
            StopRecording(cancelled: true);
            return;
        }

        // A modifier on its own: the chord is not complete yet.
        if (key is VirtualKey.Control or VirtualKey.Menu or VirtualKey.Shift or VirtualKey.LeftWindows
            or VirtualKey.RightWindows or VirtualKey.LeftControl or VirtualKey.RightControl or VirtualKey.LeftMenu
            or VirtualKey.RightMenu or VirtualKey.LeftShift or VirtualKey.RightShift)
            return;

        // Modifiers come from the thread's key state, not from `e.Key`, which holds only the last
        // key. For example, Ctrl+Alt+A gives Ctrl|Alt with key A.
        var modifiers = AutoTypeHotkey.Modifier.None;
        if (Down(VirtualKey.Control)) modifiers |= AutoTypeHotkey.Modifier.Ctrl;
        if (Down(VirtualKey.Menu)) modifiers |= AutoTypeHotkey.Modifier.Alt;
        if (Down(VirtualKey.Shift)) modifiers |= AutoTypeHotkey.Modifier.Shift;
        // Control, Menu and Shift are the side-neutral codes; Windows has none, so either side's
        // key sets Win.
        if (Down(VirtualKey.LeftWindows) || Down(VirtualKey.RightWindows)) modifiers |= AutoTypeHotkey.Modifier.Win;

        // On refusal the recorder stays in recording mode, so the user can try another chord at
        // once.
        if (AutoTypeHotkey.From(modifiers, (int)key, out var refusal) is not { } chord)
        {
            Refused?.Invoke(this, refusal!);
            return;
        }

        // The chord is stored before `StopRecording`, so that the button shows the new chord.
        _chord = chord;
        StopRecording(cancelled: false);
        Recorded?.Invoke(this, chord);
    }

    private static bool Down(VirtualKey key)
        => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);
}
