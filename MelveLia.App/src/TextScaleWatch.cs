using System;
using Microsoft.UI.Dispatching;
using Windows.UI.ViewManagement;

namespace MelveLia.App;

/// <summary>
/// Windows' text size (Settings, Accessibility, Text size), which the app's hand-sized text and
/// marks follow. Read once at start; a watch then reports each change on the UI thread.
/// </summary>
public sealed class TextScaleWatch : IDisposable
{
    private readonly DispatcherQueue _ui;
    private readonly UISettings _settings = new();

    public TextScaleWatch(DispatcherQueue ui)
    {
        _ui = ui;
        _settings.TextScaleFactorChanged += OnChanged;
    }

    /// <summary>The text scale factor, 1.0 at the default size.</summary>
    public static double Scale { get; private set; } = 1.0;

    /// <summary>Raised on the UI thread when <see cref="Scale"/> changed.</summary>
    public static event EventHandler? ScaleChanged;

    /// <summary>
    /// Static, so it is read before any watch exists.
    /// </summary>
    public static void ReadInitial() => Scale = Read(new UISettings());

    /// <summary>Reads the setting again, for a change the event missed.</summary>
    public void Poll() => Take(Read(_settings));

    public void Dispose() => _settings.TextScaleFactorChanged -= OnChanged;

    /// <summary>
    /// The change event does not arrive on the UI thread, so the value is read and taken there. A
    /// change that cannot be queued is left for Poll.
    /// </summary>
    private void OnChanged(UISettings sender, object args) => _ui.TryEnqueue(() => Take(Read(sender)));

    /// <summary>
    /// Factors below 1.0 are held at 1.0.
    /// </summary>
    private static double Read(UISettings settings) => Math.Max(1.0, settings.TextScaleFactor);

    private static void Take(double scale)
    {
        // An unchanged value raises nothing, so Poll can run often.
        if (scale == Scale) return;
        Scale = scale;
        ScaleChanged?.Invoke(null, EventArgs.Empty);
    }
}
