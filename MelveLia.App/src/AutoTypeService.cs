using MelveLia.App.Sync;
using MelveLia.App.Views;
using MelveLia.App.Vault;
using MelveLia.App.Win32;
using MelveLia.Crypto;
using Microsoft.UI.Dispatching;

namespace MelveLia.App;

/// <summary>
/// Runs Auto-Type: from the hotkey, from a browser tab, or from the vault list.
///
/// The vault must already be unlocked; this never unlocks it. While the vault is locked the
/// hotkey brings the vault forward rather than typing.
/// </summary>
public sealed class AutoTypeService : IDisposable
{
    private readonly VaultController _vault;
    private readonly DispatcherQueue _ui;
    private readonly Action _showVault;
    private readonly AutoTypeHotkeyHost _host = new();
    private readonly AutoTypeSettings _settings;
    private readonly NativeHostAutoTypeListeners? _browsers;
    private AutoTypePickerWindow? _picker;
    /// <summary>
    /// Re-entry guard, 0 or 1, taken only by CompareExchange. Every exit path sets it back to 0:
    /// early returns, catches, a picker pick or cancel, the end of a type, and a lock when no type
    /// is running.
    /// </summary>
    private int _busy;
    private bool _wasUnlocked;
    private bool _disposed;

    // Bumped on lock. Read at every point a second of waiting could get this into the wrong field.
    private int _lockEpoch;
    /// <summary>
    /// True only while TypeAsync runs. A lock leaves _busy alone while this is set.
    /// </summary>
    private bool _typing;

    public AutoTypeService(
        VaultController vault,
        DispatcherQueue ui,
        Action showVault,
        NativeHostAutoTypeListeners? browsers = null,
        AutoTypeSettings? settings = null)
    {
        _vault = vault;
        _ui = ui;
        _showVault = showVault;
        _browsers = browsers;
        _settings = settings ?? AutoTypeSettings.Default;
    }

    public event EventHandler? Changed;

    public AutoTypeSettings Settings => _settings;

    /// <summary>Why the hotkey could not be registered, or null.</summary>
    public string? RegistrationError => _host.LastError;

    public bool IsRegistered => _host.IsRegistered;

    public void Start()
    {
        // The hotkey event may arrive off the UI thread, so OnHotkey is queued onto the
        // dispatcher.
        _host.HotkeyPressed += (_, _) => _ui.TryEnqueue(OnHotkey);
        // Taken before subscribing, so the first StateChanged is compared against the real
        // starting state.
        _wasUnlocked = _vault.Unlocked;
        _vault.StateChanged += OnVaultStateChanged;
        Apply();
    }

    /// <summary>Reregister after the settings change.</summary>
    public void Apply()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Reloaded first, so Enabled and the hotkey below are the current values.
        _settings.Reload();
        if (!_settings.Enabled)
        {
            _host.Unregister();
            Changed?.Invoke(this, System.EventArgs.Empty);
            return;
        }

        try
        {
            _host.TryRegister(_settings.ResolvedHotkey());
        }
        catch (System.Exception)
        {
            // A failed registration leaves no binding behind. RegistrationError then says why.
            _host.Unregister();
        }

        // Raised on both paths so listeners reread IsRegistered and RegistrationError.
        Changed?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// Give the hotkey back while the recorder holds focus. Apply rebinds or disables; this only
    /// suspends it.
    /// </summary>
    public void PauseHotkey()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Nothing here registers the hotkey again. Apply is what brings it back.
        _host.Unregister();
    }

    /// <summary>Pass a theme change on to a picker that is open.</summary>
    public void ApplyTheme()
    {
        try { _picker?.ApplyTheme(); }
        catch (System.Exception) { /* closed or gone - the next picker takes the theme anyway */ }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Any focus wait still sitting on its worker must stop where it is.
        Interlocked.Increment(ref _lockEpoch);
        _vault.StateChanged -= OnVaultStateChanged;
        _host.Dispose();
        ClosePicker();
    }

    /// <summary>Type a chosen login from the vault list. Hides the vault first.</summary>
    public async Task TypeFromVaultAsync(LoginEntry entry, Action hideVault)
    {
        if (_disposed || !_settings.Enabled)
        {
            return;
        }

        // One Auto-Type at a time. A second request is dropped, not queued.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            return;
        }

        try
        {
            hideVault();

            // Let the window actually leave before taking the foreground.
            await Task.Delay(300).ConfigureAwait(true);
            if (_disposed)
            {
                _busy = 0;
                return;
            }

            // The vault can lock during the delay, so this is checked after it, not before.
            if (!_vault.Unlocked)
            {
                _vault.NotifyAutoTypeLocked();
                _showVault();
                _busy = 0;
                return;
            }

            var snap = ForegroundWindow.CaptureAutoTypeTarget();
            // Nothing to type into, our own vault window, or a guarded target: the vault comes
            // back and nothing is typed.
            if (snap.Hwnd == nint.Zero
                || snap.ProcessId == Environment.ProcessId
                || AutoTypeGuard.MustNotType(snap.ProcessName, snap.CommandLine, snap.Title))
            {
                _showVault();
                _busy = 0;
                return;
            }

            var page = await CheckPageAsync(snap).ConfigureAwait(true);
            // Lock or Dispose may have happened while the browser was asked.
            if (_disposed || !_vault.Unlocked)
            {
                _busy = 0;
                return;
            }

            // _busy stays held here. The picker's Picked or Cancelled handler releases it.
            ShowConfirm(snap, entry, page);
        }
        catch
        {
            // Any throw, including from Show, releases the guard so the next hotkey is not blocked
            // for good.
            _busy = 0;
        }
    }

    /// <summary>A tab came forward - check the page and open a picker. Missing or unconfirmed is a refusal.</summary>
    public void TriggerFor(ForegroundSnapshot snap)
    {
        // Callers may be on any thread. Trigger always runs on the dispatcher.
        _ui.TryEnqueue(() => Trigger(snap));
    }

    /// <summary>The hotkey: capture the window that has focus, which is the one being typed into.</summary>
    private void OnHotkey()
    {
        Trigger(ForegroundWindow.Capture());
    }

    private void Trigger(ForegroundSnapshot snap)
    {
        if (_disposed)
        {
            return;
        }

        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            return;
        }

        try
        {
            if (snap.Hwnd == nint.Zero)
            {
                _busy = 0;
                return;
            }

            // Refuse our own window and anything Auto-Type must not type into before saying
            // anything about the vault.
            if (snap.ProcessId == Environment.ProcessId
                || AutoTypeGuard.MustNotType(snap.ProcessName, snap.CommandLine, snap.Title))
            {
                _busy = 0;
                return;
            }

            if (!_vault.Unlocked)
            {
                // A locked vault cannot read anything, so bringing it up is the only reaction.
                _vault.NotifyAutoTypeLocked();
                _showVault();
                _busy = 0;
                return;
            }

            // Not awaited. Trigger returns at the first await with _busy still held, and
            // PullThenMatchAsync releases it on every path.
            PullThenMatchAsync(snap);
        }
        catch
        {
            _busy = 0;
        }
    }

    /// <summary>
    /// Check the page and pull before choosing. The picker opens only once the pull has settled.
    /// </summary>
    private async Task PullThenMatchAsync(ForegroundSnapshot snap)
    {
        try
        {
            // Started before the pull so the browser question and the sync overlap. The answer is
            // awaited only after the sync.
            var checking = CheckPageAsync(snap);
            await _vault.SyncBeforeUseAsync().ConfigureAwait(true);
            var page = await checking.ConfigureAwait(true);
            if (_disposed)
            {
                _busy = 0;
                return;
            }

            if (!_vault.Unlocked)
            {
                _vault.NotifyAutoTypeLocked();
                _showVault();
                _busy = 0;
                return;
            }

            // Read after the pull, so logins it brought in can match.
            var entries = _vault.Entries;
            if (entries.Count == 0)
            {
                _vault.NotifyAutoTypeEmpty();
                _showVault();
                _busy = 0;
                return;
            }

            ShowPicker(snap, entries, page, Hits(entries, snap, page));
        }
        catch
        {
            _busy = 0;
        }
    }

    /// <summary>Open the picker on the matches, or on every active login when nothing matched.</summary>
    private void ShowPicker(
        ForegroundSnapshot snap,
        IReadOnlyList<LoginEntry> entries,
        AutoTypePage page,
        IReadOnlyList<AutoTypeCandidate> hits)
    {
        var noMatch = hits.Count == 0;
        // With no match every active login is listed and nothing is preselected.
        var shown = noMatch ? VaultArchive.Active(entries) : hits.Select(h => h.Entry).ToList();
        Show(snap, shown, hits, page, Note(noMatch, page), !noMatch);
    }

    /// <summary>
    /// How the window in front matched: by webpage if the browser confirmed one, otherwise by
    /// title and program, otherwise nothing at all.
    ///
    /// An unconfirmed page never sees title candidates - a renamed app window should not show
    /// the whole vault.
    /// </summary>
    private static IReadOnlyList<AutoTypeCandidate> Hits(
        IReadOnlyList<LoginEntry> entries, ForegroundSnapshot snap, AutoTypePage page)
    {
        if (page.IsChecked)
        {
            // A confirmed page matches by origin only. Title and program are not consulted.
            return AutoTypeMatcher.MatchOrigin(entries, page.Origin);
        }

        return page.MatchesByTitle
            ? AutoTypeMatcher.Match(VaultArchive.Active(entries), snap.Title, snap.ProcessName)
            : [];
    }

    /// <summary>
    /// What this window belongs to, according to the browser. The picker and the type step ask
    /// at the moment they need it - nothing here is trusted from the earlier check.
    /// </summary>
    private async Task<AutoTypePage> CheckPageAsync(ForegroundSnapshot snap)
    {
        if (_browsers is null)
        {
            return AutoTypePage.NotChecked;
        }

        try
        {
            var claims = await _browsers
                .AskAsync(NativeHostAutoTypeListeners.AnswerWait)
                .ConfigureAwait(false);
            // The tab title is read again from the same window once the answer is in, because the
            // tab may have changed during the wait. With ConfigureAwait(false) this can run on a
            // pool thread.
            var tab = ForegroundWindow.CaptureOf(snap.Hwnd).Title;
            return AutoTypePage.Decide(claims, tab, snap.ProcessName);
        }
        catch (System.Exception)
        {
            // Any failure counts as no answer from the browser.
            return AutoTypePage.NotChecked;
        }
    }

    private void ShowConfirm(ForegroundSnapshot snap, LoginEntry entry, AutoTypePage page)
    {
        // Empty when the chosen login does not match this window. The type step then skips the
        // match check for it.
        var hits = Hits([entry], snap, page);
        Show(
            snap,
            [entry],
            hits,
            page,
            ConfirmNote(noMatch: hits.Count == 0, page),
            preselect: true,
            onCancel: RestoreVault);
    }

    /// <summary>Bring the vault back after a cancelled confirm.</summary>
    private void RestoreVault()
    {
        if (!_disposed && _vault.Unlocked)
        {
            _showVault();
        }
    }

    /// <summary>Open the picker. Closes any picker already showing before taking _picker.</summary>
    private void Show(
        ForegroundSnapshot snap,
        IReadOnlyList<LoginEntry> shown,
        IReadOnlyList<AutoTypeCandidate> hits,
        AutoTypePage page,
        string note,
        bool preselect,
        Action? onCancel = null)
    {
        ClosePicker();

        // Ids must be unique in hits and in shown, because ToDictionary throws on a duplicate. The
        // caller's catch then releases _busy.
        var reason = hits.ToDictionary(h => h.Entry.Id, h => h.Reason, StringComparer.Ordinal);
        var items = shown.Select(e => ToItem(e, reason.GetValueOrDefault(e.Id))).ToList();
        var byId = shown.ToDictionary(e => e.Id, e => e, StringComparer.Ordinal);

        var picker = new AutoTypePickerWindow(
            snap.Title,
            note,
            AutoTypeSequence.For(_settings.PressEnter),
            items,
            preselect);

        _picker = picker;
        picker.Picked += (_, pick) =>
        {
            // The picker is finished with, but _busy stays held until TypeAsync's finally.
            _picker = null;
            if (!byId.TryGetValue(pick.Id, out var entry))
            {
                // An id that was not offered types nothing and only releases the guard.
                _busy = 0;
                return;
            }

            // requireMatch is true only when the login matched at picker time. TypeAsync releases
            // _busy itself.
            _ = TypeAsync(snap, entry, pick.PasswordOnly, reason.ContainsKey(entry.Id), page);
        };
        picker.Cancelled += (_, _) =>
        {
            _picker = null;
            _busy = 0;

            // A quiet timeout hands the screen back to whatever it was doing; nobody asked for
            // the vault. Cancel with Esc or the close box owns the window and is restored.
            if (!picker.TimedOut)
            {
                onCancel?.Invoke();
            }
        };

        picker.PlaceOver(snap.Hwnd);
        try
        {
            picker.ActivateInFront();
        }
        catch (System.Exception)
        {
            // Close and rethrow so the caller's catch releases _busy.
            ClosePicker();
            throw;
        }
    }

    /// <summary>
    /// Wait for the real target, then type. The picker may be open for seconds; the modifiers of
    /// the original chord must be released before anything is typed.
    /// </summary>
    private async Task TypeAsync(
        ForegroundSnapshot snap,
        LoginEntry entry,
        bool passwordOnly,
        bool requireMatch,
        AutoTypePage picked)
    {
        // Set before the first check so a lock from this point on leaves _busy to the finally.
        _typing = true;
        try
        {
            if (_disposed || !_vault.Unlocked)
            {
                return;
            }

            var steps = passwordOnly
                ? AutoTypeSequence.Expand(entry, "{PASSWORD}")
                : AutoTypeSequence.Expand(entry, _settings.PressEnter);
            var target = snap.Hwnd;
            var targetPid = snap.ProcessId;
            var self = Environment.ProcessId;
            // Captured on the UI thread before the worker starts. Any later lock or Dispose bumps
            // the epoch and so stops the type.
            var epoch = Volatile.Read(ref _lockEpoch);
            var typed = false;

            var failure = await Task.Run(() =>
            {
                // From here every second is spent waiting for a window we do not own. A lock in
                // that second must stop the type, so both the wait and the typer check the epoch.
                if (!SendInputTyper.WaitForModifiersReleased(2000) || Gone())
                {
                    return null;
                }

                if (ForegroundWindow.GetForeground() != target)
                {
                    if (!ForegroundWindow.TryFocus(target))
                    {
                        return null;
                    }

                    // Gives the focus switch a moment before the window is captured again.
                    Thread.Sleep(50);
                }

                var now = ForegroundWindow.Capture();
                // The same handle in a different process, or our own process, is refused even
                // after focusing succeeded.
                if (now.Hwnd != target
                    || now.ProcessId != targetPid
                    || now.ProcessId == self)
                {
                    return null;
                }

                if (AutoTypeGuard.MustNotType(now.ProcessName, now.CommandLine, now.Title))
                {
                    return null;
                }

                if (requireMatch)
                {
                    // Only a failed page match returns a reason and so raises a toast. Every other
                    // refusal returns null and stays quiet.
                    var (ok, why) = StillMatches(entry, now, picked);
                    if (!ok)
                    {
                        return why;
                    }
                }

                if (Gone())
                {
                    return null;
                }

                // Set before typing, so a type cut short by the abort check still counts as used.
                typed = true;
                // Checked while typing: a lock, or focus moving to another window or process,
                // stops the keystrokes.
                SendInputTyper.Type(steps, () => Gone()
                    || Volatile.Read(ref _lockEpoch) != epoch
                    || ForegroundWindow.GetForeground() != target
                    || ForegroundWindow.ProcessIdOf(ForegroundWindow.GetForeground()) != targetPid);
                return null;

                bool Gone() => Volatile.Read(ref _lockEpoch) != epoch;
            }).ConfigureAwait(true);

            // Back on the UI thread here because of ConfigureAwait(true).
            if (typed && !_disposed)
            {
                _vault.NoteUsed(entry.Id);
            }

            // The user invoked this; do not leave them guessing where it went.
            if (failure is not null && !_disposed && _vault.Unlocked)
            {
                _vault.NotifyAutoTypeRefused(failure);
                _showVault();
            }
        }
        finally
        {
            _typing = false;
            // Always released here, including when a lock during the type left _busy alone.
            _busy = 0;
        }
    }

    /// <summary>
    /// Whether the page picked at hotkey time still belongs to this window, with a reason for
    /// the toast when it does not.
    /// </summary>
    private (bool Ok, string? Why) StillMatches(LoginEntry entry, ForegroundSnapshot now, AutoTypePage picked)
    {
        // Retries only when the picker's page had been confirmed, since a missing answer then
        // means refusal.
        var fresh = CheckPageNow(now, expectAnswer: picked.IsChecked);
        var what = $"Auto-Type did not type {entry.ListLabel()}: ";

        switch (fresh.Kind)
        {
            case AutoTypePageKind.Website:
                // Origin is set for a Website page.
                return NativeHostProtocol.FillsOnOrigin(fresh.Origin!, entry)
                    ? (true, null)
                    : (false, what + $"this page is {fresh.Origin}.");
            case AutoTypePageKind.NotAWebsite:
                return (false, what + "the browser says this page is not a website.");
            case AutoTypePageKind.NotConfirmed:
                return (false, what + "the browser could not confirm this page.");
            default:
                // No browser answer: title and program only - and if the picker itself was
                // confirmed, a missing answer now is a refusal.
                return picked.IsChecked
                    ? (false, what + "the browser stopped answering about this page.")
                    : (AutoTypeMatcher.Match(new[] { entry }, now.Title, now.ProcessName).Count > 0, null);
        }
    }

    /// <summary>Re-ask the browser while it gives no answer that was expected, up to three times.</summary>
    private AutoTypePage CheckPageNow(ForegroundSnapshot now, bool expectAnswer)
    {
        const int attempts = 3;
        for (var left = attempts; ; left--)
        {
            // Blocks. This runs on the TypeAsync worker thread, not the UI thread. At worst it
            // makes three asks with two 100 ms sleeps between them.
            var page = CheckPageAsync(now).GetAwaiter().GetResult();
            // left counts 3, 2, 1. The third answer is returned whatever it is.
            if (page.Kind != AutoTypePageKind.NotChecked || !expectAnswer || left == 1)
            {
                return page;
            }

            Thread.Sleep(100);
        }
    }

    private void OnVaultStateChanged(object? sender, System.EventArgs e)
    {
        var unlocked = _vault.Unlocked;
        // StateChanged also fires when the lock state is unchanged. Only a real transition acts.
        if (unlocked == _wasUnlocked)
        {
            return;
        }

        _wasUnlocked = unlocked;
        if (unlocked)
        {
            // Unlocking needs no reaction. Auto-Type waits for the next hotkey.
            return;
        }

        // Anything already waiting for the target window must stop where it is.
        Interlocked.Increment(ref _lockEpoch);
        // A picker must not stay open over a locked vault.
        ClosePicker();

        // While a type is under way the guard belongs to it; releasing it here would let a second
        // press start before the first one has delivered.
        if (!_typing)
        {
            _busy = 0;
        }
    }

    /// <summary>Close the picker if one is open.</summary>
    private void ClosePicker()
    {
        var picker = _picker;
        // Cleared before Dismiss so a nested call finds nothing to close.
        _picker = null;
        if (picker is null)
        {
            return;
        }

        try
        {
            picker.Dismiss();
        }
        catch (Exception)
        {
            // Already gone - there is nothing to close.
        }
    }

    private static AutoTypePickItem ToItem(LoginEntry entry, string? reason)
    {
        var parts = new List<string>(2);
        if (!string.IsNullOrEmpty(entry.Username))
        {
            parts.Add(entry.Username);
        }

        // A match reason replaces the URL. For example, a username "ana" with a reason gives "ana
        // · reason".
        if (!string.IsNullOrEmpty(reason))
        {
            parts.Add(reason);
        }
        else if (!string.IsNullOrEmpty(entry.Url))
        {
            parts.Add(entry.Url);
        }

        return new AutoTypePickItem
        {
            Id = entry.Id,
            Title = entry.ListLabel(),
            Subtitle = parts.Count == 0 ? "" : string.Join(" · ", parts),
        };
    }

    private string Note(bool noMatch, AutoTypePage page)
    {
        // Names the pull only when sync is possible now and a last sync time exists. Otherwise it
        // reads "local vault".
        var synced = _vault.CanSyncNow && _vault.LastSyncedAt is { } last
            ? $"pulled from {SiteOrigin.Label(VaultSyncService.Origin())} {RelativeTime.Ago(last)}"
            : "local vault";

        var hotkey = ShortcutText.NoBreak(_settings.ResolvedHotkey().Display);

        // Everything MelveLia knows about this window, in one place.
        var detail = PageNote(page, noMatch)
            ?? (noMatch ? "no match for this window" : null);

        // For example "Ctrl+Alt+A · no match for this window · local vault". The detail is dropped
        // when null.
        return detail is null ? $"{hotkey} · {synced}" : $"{hotkey} · {detail} · {synced}";
    }

    /// <summary>The note for confirming a login chosen from the vault list.</summary>
    private static string? ConfirmNote(bool noMatch, AutoTypePage page)
    {
        // Confirmed with the browser: say which site, and say plainly when the login is for a
        // different one rather than implying it would go along.
        if (page.IsChecked)
        {
            return "Enter to type · Esc to cancel" +
                   (noMatch ? $" · this login is not for {page.Origin}" : $" · checked with the browser: {page.Origin}");
        }

        var detail = PageNote(page, noMatch)
            ?? (noMatch ? "this login does not match this window" : null);

        return detail is null
            ? "Enter to type · Esc to cancel"
            : "Enter to type · Esc to cancel · " + detail;
    }

    /// <summary>What the browser said about the page, in words - or null when it said nothing.</summary>
    private static string? PageNote(AutoTypePage page, bool noMatch) => page.Kind switch
    {
        AutoTypePageKind.Website => noMatch
            ? $"no login for {page.Origin}"
            : "checked with the browser: " + page.Origin,
        AutoTypePageKind.NotAWebsite => "the browser says this page is not a website",
        AutoTypePageKind.NotConfirmed => "the browser could not confirm this page",
        _ => null,
    };
}
