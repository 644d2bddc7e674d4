#nullable enable
using System;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Windows.ApplicationModel.DataTransfer;

namespace MelveLia.App.Vault;

/// <summary>
/// Takes a password, a card number or a recovery code out again after <see cref="TimeoutMs"/> — but
/// only if it is still on the clipboard when the timer runs out, because by then you may have copied
/// something else yourself and clearing that would be worse than the problem.
///
/// This is a convenience, and it is a soft one: anything with clipboard access can read it before the
/// clock runs out, and `IsAllowedInHistory = false` asks Windows politely to keep it out of clipboard
/// history and clipboard cloud sync rather than assuming that is what happens. It is still the right
/// thing to do. A password left on the clipboard until you remember is the more common failure.
/// </summary>
public sealed class ClipboardGuard
{
    public const int TimeoutMs = 20000;

    private readonly DispatcherQueue _queue;
    private DispatcherQueueTimer? _timer;
    private string? _pending;

    public ClipboardGuard(DispatcherQueue queue)
    {
        _queue = queue;
    }

    public bool Copy(string label, string value)
    {
        // Very occasionally Windows reports the clipboard as being held by someone else for a
        // moment. One retry is enough; beyond that it is not a transient.
        var options = new ClipboardContentOptions { IsAllowedInHistory = false, IsRoamable = false };
        // The second call is the one retry. If both fail, the previous copy's timer and pending
        // value stay as they were.
        if (!Clipboard.SetContentWithOptions(Package(label, value), options) && !Clipboard.SetContentWithOptions(Package(label, value), options))
        {
            return false;
        }
        // Kept so a clear can compare against it. It is set only once the clipboard has taken the
        // value.
        _pending = value;

        // The earlier copy's timer is stopped. Otherwise its tick would compare against this value
        // and clear it before its own 20 seconds were up.
        _timer?.Stop();
        _timer = _queue.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(TimeoutMs);
        _timer.IsRepeating = false;
        _timer.Tick += (_, _) =>
        {
            _timer?.Stop();
            _ = ClearIfOursAsync();
        };
        _timer.Start();
        return true;
    }

    /// <summary>
    /// Takes it off the clipboard now, because the thing it was copied for is gone — the window it was
    /// copied from was closed. Left until the timer ran out, a password you copied and then closed on
    /// would sit on the clipboard for 20 seconds after you had stopped needing it.
    ///
    /// The same rule as the timer: only if it is still ours. A copy of something else in that time is
    /// yours now, and clearing it would be wrong.
    /// </summary>
    public void ClearNow()
    {
        _timer?.Stop();
        _timer = null;
        _ = ClearIfOursAsync();
    }

    /// <summary>
    /// The app is quitting: take any pending copy off the clipboard without running the compare.
    /// Clipboard content reads need a live COM apartment, and by the time <c>Microsoft.UI.Xaml.Application.Exit</c>
    /// has had a chance the main thread is already tearing one down. <c>Clear</c> doesn&apos;t have to
    /// do that first; it is just a one way wipe.
    /// </summary>
    public void ClearForShutdown()
    {
        _timer?.Stop();
        _timer = null;
        // With nothing pending, whatever is on the clipboard is not ours, so it is left alone.
        if (_pending is null)
        {
            return;
        }
        _pending = null;
        try
        {
            Clipboard.Clear();
        }
        catch (Exception)
        {
        }
    }

    private static DataPackage Package(string label, string value)
    {
        var package = new DataPackage { Properties = { Title = label } };
        package.SetText(value);
        return package;
    }

    private async Task ClearIfOursAsync()
    {
        // _pending is taken and emptied before the first await, so a second clear running
        // meanwhile finds nothing and returns.
        var expected = _pending;
        _pending = null;
        if (expected is null)
        {
            return;
        }
        try
        {
            var content = Clipboard.GetContent();
            // Non-text content means something else was copied since, so it is kept.
            if (content is null || !content.Contains(StandardDataFormats.Text))
            {
                return;
            }
            var current = await content.GetTextAsync();
            if (current != expected)
            {
                return;
            }
            Clipboard.Clear();
        }
        catch (Exception)
        {
            // When the clipboard cannot be read, the compare cannot run, so it is cleared without
            // one.
            await ClearWithRetriesAsync();
        }
    }

    private static async Task ClearWithRetriesAsync()
    {
        // Up to 5 tries 100 ms apart, about half a second. After that it gives up without a word.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                Clipboard.Clear();
                return;
            }
            catch (Exception)
            {
                await Task.Delay(100);
            }
        }
    }
}
