using MelveLia.Crypto;

namespace MelveLia.App.Update;

/// <summary>
/// Puts the download where it cannot be lost: only the Workspace window has an
/// update banner, and it disappears when that window closes, when a theme swap
/// rebuilds the shell, or when the user moves on before the download finishes.
/// A Windows notification outlives all of that and is managed by Windows, so it
/// is the one place a long first-time download is always visible. Kept separate
/// from <see cref="UpdateToast"/> because a notification that never appears must
/// not take the "Ready to restart" notification with it.
/// </summary>
internal sealed class UpdateDownloadNotice : IDisposable
{
    private readonly AppUpdateService _updates;
    private readonly object _gate = new();
    private TaskCompletionSource? _wake;
    private bool _shown;
    private int _lastPercent = -1;
    private string _lastStatus = "";

    public UpdateDownloadNotice(AppUpdateService updates)
    {
        ArgumentNullException.ThrowIfNull(updates);
        _updates = updates;
        _updates.Changed += OnChanged;
    }

    /// <summary>
    /// Completes when the download has finished or failed. Callers need this to
    /// know the notification is no longer being driven, so a pending
    /// restart-now buffer is not also held ready behind it.
    /// </summary>
    public async Task UntilIdleAsync()
    {
        while (_updates.IsChecking)
        {
            // Continuations run asynchronously, so the waiter does not resume inside the Changed
            // handler that completes this source. The await below resumes on the captured context.
            var wake = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_gate)
            {
                _wake = wake;
            }

            // Re-checked after the subscription, so a state change between the
            // first check and here is not slept through.
            if (!_updates.IsChecking)
            {
                break;
            }

            await wake.Task.ConfigureAwait(true);
        }
    }

    private void OnChanged(object? sender, EventArgs e)
    {
        TaskCompletionSource? wake;
        lock (_gate)
        {
            wake = _wake;
            _wake = null;
        }

        // The waiter is woken before the early return, so it also hears the change that ends the
        // download and clears the label.
        wake?.TrySetResult();
        var label = _updates.DownloadingLabel;
        if (label is null || !_updates.IsChecking)
        {
            return;
        }

        // Hidden or indeterminate progress counts as 0, which Status shows as the byte text or
        // "Downloading".
        var fraction = _updates.ShowProgress && !_updates.ProgressIndeterminate
            ? _updates.Progress
            : 0;
        var status = Status(fraction, _updates.DownloadBytesText);
        // For example, 0.4237 becomes 42. The toast is only touched when the whole percent or the
        // status text changes, which keeps notifier calls to a few per download.
        var percent = (int)Math.Round(fraction * 100);

        lock (_gate)
        {
            try
            {
                if (!_shown)
                {
                    UpdateToast.ShowDownloading(label, fraction, status);
                    // This is set only after the show succeeds, so a throw here means the next
                    // Changed tries to show it again.
                    _shown = true;
                    UpdateLog.Write($"download toast shown: {label}");
                }
                else if (percent != _lastPercent || !string.Equals(status, _lastStatus, StringComparison.Ordinal))
                {
                    UpdateToast.UpdateDownloading(fraction, status);
                }
            }
            catch (Exception ex)
            {
                UpdateLog.Write($"download toast fail: {ex.GetType().Name} {ex.Message}");
            }

            // These are recorded even when the call threw, so a failing update is not retried
            // until the values move.
            _lastPercent = percent;
            _lastStatus = status;
        }
    }

    /// <summary>
    /// What the row shows beside the bar. A byte counter while downloading says
    /// how much is left; once the bytes are in, the verify and unpack steps still
    /// run and a frozen "Downloading" over an empty bar would look stuck.
    /// </summary>
    internal static string Status(double fraction, string? bytes)
    {
        // Bands end at 0.80 (download) and 0.85 (verify). So 0.50 shows the bytes or
        // "Downloading", 0.82 shows "Verifying" and 0.90 shows "Unpacking".
        return fraction < UpdateStageProgress.Band(UpdateStage.Download).End
            ? bytes ?? "Downloading"
            : fraction < UpdateStageProgress.Band(UpdateStage.Verify).End ? "Verifying" : "Unpacking";
    }

    public void Dispose()
    {
        // Unsubscribed first, so no further Changed reaches the handler after the toast is taken
        // down.
        _updates.Changed -= OnChanged;
        lock (_gate)
        {
            if (_shown)
            {
                UpdateToast.DismissDownloading();
            }

            _shown = false;
        }
    }
}
