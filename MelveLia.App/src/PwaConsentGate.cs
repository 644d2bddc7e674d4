using System.Runtime.Versioning;
using MelveLia.Crypto;

namespace MelveLia.App;

/// <summary>
/// Decides what to do with a ConsentRequired navigation coming from a saved PWA. Only one notice
/// can be on screen at a time. While it is showing, every other arrival is declined without asking.
/// An accepted notice is remembered, so each PWA re-opens without asking again. The notice is posted
/// to the window's UI thread. If it cannot be queued, the arrival is declined rather than left
/// unanswered.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PwaConsentGate
{
    private readonly PwaConsentSettings _settings;
    private readonly Func<Action, bool> _post;
    private readonly Func<Task<bool>> _showNotice;
    private readonly Func<string, BrowserLaunchResult> _launch;
    private readonly object _gate = new();
    private bool _asking;
    private string? _oneShotUrl;
    private ProtocolConsentDecision _oneShot;

    public PwaConsentGate(PwaConsentSettings settings, Func<Action, bool> post, Func<Task<bool>> showNotice,
        Func<string, BrowserLaunchResult>? launch = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(showNotice);
        _settings = settings;
        // Not null-checked. A null post is treated in Decide as a notice that cannot be queued.
        _post = post;
        _showNotice = showNotice;
        _launch = launch ?? BrowserLauncher.TryLaunchSite;
    }

    public ProtocolConsentDecision Decide(string url)
    {
        lock (_gate)
        {
            // The arrival the notice is about carries the answer. It never asks a second time.
            if (_oneShotUrl is not null && string.Equals(_oneShotUrl, url, StringComparison.Ordinal))
            {
                _oneShotUrl = null;
                return _oneShot;
            }

            // Already saved as accepted: allow.
            if (_settings.NoticeAccepted)
                return ProtocolConsentDecision.Allow;

            // A MelveLia sign-in or join link belongs to this app. It never triggers the consent
            // notice.
            if (PwaProtocolLink.ForLinkUrl(url) is not null)
                return ProtocolConsentDecision.Decline;

            // A notice is already on screen, so a later arrival does not ask.
            if (_asking)
                return ProtocolConsentDecision.Decline;

            // Set under the lock so only one arrival posts a notice. It is cleared when the notice
            // cannot be queued or once it is answered.
            _asking = true;
        }

        // If the notice cannot be queued, the arrival is declined and a later one may ask again.
        if (_post is null || !_post(() => _ = AskThenOpenAsync(url)))
        {
            lock (_gate)
                _asking = false;
            return ProtocolConsentDecision.Decline;
        }

        // The real answer comes later, when the launched url arrives again and hits the one-shot
        // branch.
        return ProtocolConsentDecision.Deferred;
    }

    private async Task AskThenOpenAsync(string url)
    {
        var accepted = false;
        try
        {
            accepted = await _showNotice();
        }
        catch (Exception)
        {
            // A notice that cannot be shown counts as declined.
        }

        if (accepted)
        {
            try
            {
                // Saved before the one-shot is set, so later arrivals are allowed from settings.
                _settings.Save(true);
            }
            catch (Exception)
            {
                // A settings file that cannot be written still opens the PWA this once.
            }
        }

        lock (_gate)
        {
            _asking = false;
            // The answer is stored before the launch, so an arrival of this url during the launch
            // gets it from Decide without asking again.
            _oneShotUrl = url;
            _oneShot = accepted ? ProtocolConsentDecision.Allow : ProtocolConsentDecision.Decline;
        }

        try
        {
            _launch(url);
        }
        finally
        {
            // Clear the answer only if it is still this url's, so a later arrival of the same url
            // is asked normally.
            lock (_gate)
            {
                if (string.Equals(_oneShotUrl, url, StringComparison.Ordinal))
                    _oneShotUrl = null;
            }
        }
    }
}
