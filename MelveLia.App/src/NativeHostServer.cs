using System.IO.Pipes;
using System.Runtime.Versioning;
using MelveLia.App.Vault;
using MelveLia.App.Win32;
using MelveLia.Crypto;
using Microsoft.UI.Dispatching;

namespace MelveLia.App;

/// <summary>
/// Serves the browser extension's native host on a named pipe: one connection at a time per pipe
/// instance, each connection answered by <see cref="NativeHostProtocol"/>. Messages are parsed on the
/// listening side; anything that reads or changes the vault is carried across to the UI thread, and
/// anything that needs the person's consent is asked there through the app's own dialogs.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class NativeHostServer : IDisposable
{
    // How long the consent dialog is waited for at most — its own timer answers first, so this
    // is only here to bound a worker thread if that ever fails.
    private static readonly TimeSpan ConfirmWaitCeiling = NativeHostGate.ConfirmTimeout + TimeSpan.FromSeconds(5);
    // The pairing dialog is answered by the person; give them time to look at the other screen.
    private static readonly TimeSpan PairWaitCeiling = NativeHostPairing.AssociateTimeout + TimeSpan.FromSeconds(5);
    /// <summary>
    /// Bounds how long a pipe worker waits for the UI thread to run one vault request before it
    /// answers "busy".
    /// </summary>
    private static readonly TimeSpan DispatchTimeout = TimeSpan.FromSeconds(8);
    // When another process holds the pipe name, retry at this slower pace rather than spinning.
    private static readonly TimeSpan NameTakenRetry = TimeSpan.FromSeconds(2);

    private CancellationTokenSource? _cts;
    private readonly VaultController _vault;
    private readonly DispatcherQueue _ui;
    private readonly Action _showVault;
    private readonly Func<NativeHostFillPrompt, Task<bool>> _confirmFill;
    private readonly Func<NativeHostSavePrompt, Task<bool>> _confirmSave;
    private readonly Func<NativeHostUpdatePrompt, Task<bool>> _confirmUpdate;
    private readonly Func<NativeHostAddWebsitePrompt, Task<bool>> _confirmAddWebsite;
    private readonly Func<NativeHostPairingPrompt, Task<NativeHostPairingAnswer>> _confirmPair;
    private readonly NativeHostPairings _pairings;
    private readonly NativeHostAutoTypeListeners _autoType;
    /// <summary>
    /// A monotonic millisecond clock, so rate windows are unaffected by changes to the wall clock.
    /// </summary>
    private readonly NativeHostRateLimiter _limits = new(() => Environment.TickCount64);
    private readonly NativeHostDrafts _drafts = new();
    private readonly NativeHostPipeInstances _pipes = new("io.melvelia.browser");
    private Thread? _thread;
    /// <summary>
    /// 0 means no dialog is open and 1 means one is. AskPerson and AskToPair share this flag, so a
    /// consent dialog and a pairing dialog never overlap.
    /// </summary>
    private int _asking;
    private bool _disposed;

    internal NativeHostServer(VaultController vault, DispatcherQueue ui, Action showVault,
        Func<NativeHostFillPrompt, Task<bool>> confirmFill,
        Func<NativeHostSavePrompt, Task<bool>> confirmSave,
        Func<NativeHostUpdatePrompt, Task<bool>> confirmUpdate,
        Func<NativeHostAddWebsitePrompt, Task<bool>> confirmAddWebsite,
        Func<NativeHostPairingPrompt, Task<NativeHostPairingAnswer>> confirmPair,
        NativeHostPairings pairings,
        NativeHostAutoTypeListeners autoType)
    {
        _vault = vault;
        _ui = ui;
        _showVault = showVault;
        _confirmFill = confirmFill;
        _confirmSave = confirmSave;
        _confirmUpdate = confirmUpdate;
        _confirmAddWebsite = confirmAddWebsite;
        _confirmPair = confirmPair;
        _pairings = pairings;
        _autoType = autoType;
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A second Start is a no-op. Start after Dispose throws.
        if (_thread is not null) return;
        var cancel = new CancellationTokenSource();
        _cts = cancel;
        var token = cancel.Token;
        // Dedicated thread: the pipe accept blocks.
        var thread = new Thread(() => Listen(token)) { IsBackground = true, Name = "MelveLia.NativeHost" };
        _thread = thread;
        thread.Start();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            _cts?.Cancel();
        }
        catch (ObjectDisposedException) { }
        try
        {
            // The wait is bounded at one second. The thread is a background thread, so if it is
            // still running it does not keep the process alive.
            _thread?.Join(TimeSpan.FromSeconds(1));
        }
        catch (ThreadStateException) { }             // never started; nothing to wait on
        // The source is disposed right after cancelling. That is why SleepQuiet tolerates an
        // ObjectDisposedException from the wait handle.
        _cts?.Dispose();
        _cts = null;
        _thread = null;
    }

    private void Listen(CancellationToken cancel)
    {
        // The pipe name being held by another process is logged once, and again only once the name
        // has become free and listening resumed.
        var refusedBefore = false;
        // Each pass creates one pipe instance and waits for one client. Serving happens elsewhere,
        // so the next instance can listen while earlier clients are still being served.
        while (!cancel.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = _pipes.Create();
                if (refusedBefore)
                {
                    NativeHostLog.WriteTo(VaultPaths.DirectoryPath,
                        "native host: the pipe name is free again, listening");
                    refusedBefore = false;
                }
                // Blocking is fine here because this is the dedicated listener thread. Cancelling
                // the token ends the wait with OperationCanceledException.
                pipe.WaitForConnectionAsync(cancel).GetAwaiter().GetResult();
                var served = pipe;
                // Clearing the local stops the catch blocks below from releasing an instance that
                // a serving task now owns.
                pipe = null;
                _ = Task.Run(() => ServeClient(served, cancel), cancel); // the serving task owns the disposal from here
            }
            catch (OperationCanceledException)
            {
                Release(pipe);
                break;
            }
            // A failed create or accept: the instance is released and the name listened on again
            // after a short pause.
            catch (IOException)
            {
                Release(pipe);
                if (cancel.IsCancellationRequested) break;
                SleepQuiet(cancel);
            }
            // Someone else holds the name. Retrying continues, but the condition is logged once,
            // not once per retry.
            catch (UnauthorizedAccessException)
            {
                Release(pipe);
                if (!refusedBefore)
                {
                    NativeHostLog.WriteTo(VaultPaths.DirectoryPath,
                        "native host: the pipe name is held by another process; the browser cannot reach this app until it is free");
                    refusedBefore = true;
                }
                // There is no cancellation check here. The wait returns as soon as cancellation is
                // signalled, and the loop condition then ends the loop.
                SleepQuiet(cancel, NameTakenRetry);
            }
            catch (Exception)
            {
                Release(pipe);
                if (cancel.IsCancellationRequested) break;
                SleepQuiet(cancel);
            }
        }
    }

    private void ServeClient(NamedPipeServerStream pipe, CancellationToken cancel)
    {
        try
        {
            // The peer is identified and rate-limited once per connection, not once per message.
            var limit = _limits.OpenConnection(NativeHostPeer.Identify(pipe));
            var pairing = new NativeHostPairingSession(_pairings);
            NativeHostAutoTypeListeners.Listener? listening = null;
            // The frame buffer is passed by ref so TryReadMessage can reuse it across messages on
            // this connection.
            byte[]? frame = null;
            try
            {
                while (!cancel.IsCancellationRequested && pipe.IsConnected)
                {
                    // False ends the connection, for example when the browser closes its end.
                    if (!NativeMessaging.TryReadMessage(pipe, ref frame)) break;
                    var json = NativeMessaging.DecodeUtf8(frame);
                    var reply = Serve(json, limit, pairing, ref listening, cancel);
                    NativeMessaging.WriteMessage(pipe, NativeMessaging.EncodeUtf8(reply));
                    pipe.Flush();
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidDataException) { }
            catch (OperationCanceledException) { }    // shutting down: consent waits end when their token does
            finally
            {
                // An autotype hold is closed when its connection ends, whatever ended it.
                listening?.Close();
            }
        }
        finally
        {
            // The outer finally also releases the instance when identification or opening the
            // limit throws.
            Release(pipe);
        }
    }

    /// <summary>
    /// Answers one message. Autotype requests are held on the connection; pairing's own requests are
    /// answered by the pairing session; everything else goes through <see cref="NativeHostGate"/>,
    /// which carries vault work to the UI thread and consent questions to the person.
    /// </summary>
    private string Serve(string json, NativeHostConnectionLimit limit, NativeHostPairingSession pairing,
        ref NativeHostAutoTypeListeners.Listener? listening, CancellationToken cancel)
    {
        // Checked before parsing, so nothing is read from the message when the answer is already
        // "app not running".
        if (!PasswordsAccess.Available)
        {
            return NativeHostProtocol.ErrorJson("app not running");
        }
        NativeHostRequest? request = null;
        // A parse failure leaves request null. The gate still receives the raw JSON and answers
        // it.
        try { request = NativeHostProtocol.ParseRequest(json); } catch { }
        // Only proxy callers carry a trust state. For any other caller this is null.
        var wired = limit.Caller == NativeHostCaller.NativeMessaging ? pairing.IsTrusted : (bool?)null;
        // Autotype skips the gate and the pairing session entirely. ServeAutoType applies its own
        // caller and pairing checks.
        if (request is NativeHostRequest.AutoType autoType)
            return ServeAutoType(autoType, limit, pairing, ref listening, cancel);
        var served = NativeHostPairingSession.Handles(request)
            ? pairing.Serve(request!, limit, prompt => AskToPair(prompt, cancel))
            : NativeHostGate.Serve(json, limit,
                request => DispatchOnUi(request, pairing.IsPaired, cancel),
                request => AskPerson(request, limit.Caller == NativeHostCaller.NativeMessaging, cancel), wired,
                PasswordsAccess.Available);
        if (served.LogLine is not null)
            NativeHostLog.WriteTo(VaultPaths.DirectoryPath, served.LogLine);
        return served.ReplyJson;
    }

    /// <summary>
    /// An autotype hold belongs to one connection, not to one request.
    /// </summary>
    private string ServeAutoType(NativeHostRequest.AutoType request, NativeHostConnectionLimit limit,
        NativeHostPairingSession pairing, ref NativeHostAutoTypeListeners.Listener? listening,
        CancellationToken cancel)
    {
        // The browser link only, and only once paired.
        if (limit.Caller != NativeHostCaller.NativeMessaging)
            return NativeHostProtocol.ErrorJson("refused");
        if (!pairing.IsPaired)
            return NativeHostProtocol.ErrorJson("not paired");
        // Opened on the first autotype request only. Later requests on the same connection reuse
        // the same listener.
        listening ??= _autoType.Open(() => pairing.IsTrusted, tab =>
            NativeHostLog.WriteTo(VaultPaths.DirectoryPath, NativeHostLog.Record(
                NativeHostVerb.Autotype, tab.Origin, null, NativeHostCaller.NativeMessaging,
                NativeHostOutcome.Fulfilled, raisedToScreen: true)));
        return listening.Hold(request, cancel);
    }

    /// <summary>
    /// At most one question at a time. A request arriving while another dialog is on screen is
    /// answered "no" straight away instead of queueing a second dialog. The dialog carries its own
    /// countdown; the worker only waits for its answer, bounded by a generous ceiling.
    /// </summary>
    private NativeHostConsent AskPerson(NativeHostRequest request, bool viaProxy, CancellationToken cancel)
    {
        // Claims the flag only if it is free. If it is taken, the request is declined and no
        // dialog is queued behind the one on screen.
        if (Interlocked.CompareExchange(ref _asking, 1, 0) != 0)
            return NativeHostConsent.No;
        try
        {
            var answer = new TaskCompletionSource<NativeHostConsent>(TaskCreationOptions.RunContinuationsAsynchronously);
            var enqueued = _ui.TryEnqueue(async () =>
            {
                try { answer.TrySetResult(await AskOnUiAsync(request, viaProxy).ConfigureAwait(true)); }
                catch (Exception) { answer.TrySetResult(NativeHostConsent.No); }
            });
            // The finally below still clears the flag when the UI queue refuses the item.
            if (!enqueued) return NativeHostConsent.No;
            try
            {
                // The wait ends on the answer, the ceiling or the token. A cancelled token throws,
                // which the catch turns into No.
                if (!answer.Task.Wait((int)ConfirmWaitCeiling.TotalMilliseconds, cancel))
                    return NativeHostConsent.No;
            }
            // Cancelled or faulted: declined.
            catch (Exception) { return NativeHostConsent.No; }
            // This is reached only after the wait completed. The source is only ever set with a
            // value, never faulted, so Result does not throw.
            return answer.Task.Result;
        }
        finally
        {
            Volatile.Write(ref _asking, 0);
        }
    }

    /// <summary>
    /// The pairing question's own wait: same one-at-a-time guard and same UI hop as
    /// <see cref="AskPerson"/>, marshalled to the pairing dialog. The ceiling is longer than the
    /// release dialog's because the person is reaching for the other screen.
    /// </summary>
    private NativeHostPairingAnswer AskToPair(NativeHostPairingPrompt prompt, CancellationToken cancel)
    {
        if (Interlocked.CompareExchange(ref _asking, 1, 0) != 0)
            return NativeHostPairingAnswer.Refused;
        try
        {
            var answer = new TaskCompletionSource<NativeHostPairingAnswer>(TaskCreationOptions.RunContinuationsAsynchronously);
            var enqueued = _ui.TryEnqueue(async () =>
            {
                try { answer.TrySetResult(await _confirmPair(prompt).ConfigureAwait(true)); }
                catch (Exception) { answer.TrySetResult(NativeHostPairingAnswer.Refused); }
            });
            if (!enqueued) return NativeHostPairingAnswer.Refused;
            try
            {
                // The wait ending without an answer is not someone declining.
                if (!answer.Task.Wait((int)PairWaitCeiling.TotalMilliseconds, cancel))
                    return NativeHostPairingAnswer.NotConcluded;
            }
            catch (Exception) { return NativeHostPairingAnswer.Refused; }
            return answer.Task.Result;
        }
        finally
        {
            Volatile.Write(ref _asking, 0);
        }
    }

    /// <summary>
    /// Only fill and save prompts record whether the request came through the proxy. Any other
    /// request type is declined without a dialog.
    /// </summary>
    private Task<NativeHostConsent> AskOnUiAsync(NativeHostRequest request, bool viaProxy) => request switch
    {
        NativeHostRequest.Fill fill => AskToFillOnUiAsync(fill, viaProxy),
        NativeHostRequest.Save save => AskToSaveOnUiAsync(save, viaProxy),
        NativeHostRequest.Update update => AskToUpdateOnUiAsync(update),
        NativeHostRequest.AddWebsite add => AskToAddWebsiteOnUiAsync(add),
        _ => Task.FromResult(NativeHostConsent.No)
    };

    private async Task<NativeHostConsent> AskToSaveOnUiAsync(NativeHostRequest.Save save, bool viaProxy)
    {
        var prompt = NativeHostGate.PromptForSave(save, _vault.Unlocked);
        if (prompt is null)
            return NativeHostConsent.No;
        // The prompt is a record, so `with` produces a copy with only this flag changed.
        prompt = prompt with { FromUnpairedBrowser = viaProxy };
        return await _confirmSave(prompt).ConfigureAwait(true) ? NativeHostConsent.Yes : NativeHostConsent.No;
    }

    private async Task<NativeHostConsent> AskToUpdateOnUiAsync(NativeHostRequest.Update update)
    {
        var prompt = NativeHostGate.PromptForUpdate(update, _vault.Unlocked);
        if (prompt is null)
            return NativeHostConsent.No;
        return await _confirmUpdate(prompt).ConfigureAwait(true) ? NativeHostConsent.Yes : NativeHostConsent.No;
    }

    private async Task<NativeHostConsent> AskToAddWebsiteOnUiAsync(NativeHostRequest.AddWebsite add)
    {
        // While the vault is locked, the prompt is built from no entries rather than from the
        // vault's list.
        var prompt = NativeHostGate.PromptForAddWebsite(add, _vault.Unlocked,
            _vault.Unlocked ? _vault.Entries : Array.Empty<LoginEntry>());
        if (prompt is null)
            return NativeHostConsent.No;
        return await _confirmAddWebsite(prompt).ConfigureAwait(true) ? NativeHostConsent.Yes : NativeHostConsent.No;
    }

    /// <summary>
    /// A fill that would release nothing is answered before the dialog it would otherwise open.
    /// </summary>
    private async Task<NativeHostConsent> AskToFillOnUiAsync(NativeHostRequest.Fill fill, bool viaProxy)
    {
        // Disabled is a separate answer from No. It means no dialog was shown because the fill
        // would release nothing. The state is built as unpaired here.
        if (!NativeHostProtocol.FillWouldRelease(fill, CurrentState(false)))
            return NativeHostConsent.Disabled;
        LoginEntry? entry = null;
        // The first entry with a matching Id is used. An Id that matches nothing declines without
        // a dialog.
        foreach (var e in _vault.Entries)
        {
            if (e.Id == fill.Id) { entry = e; break; }
        }
        if (entry is null)
            return NativeHostConsent.No;
        var prompt = new NativeHostFillPrompt(
            fill.Origin,
            NativeHostGate.PromptField(entry.ListLabel()),
            NativeHostGate.PromptField(entry.Username))
        {
            FromUnpairedBrowser = viaProxy,
            // Only noted when the entry does not fill on this origin itself.
            SavedFor = NativeHostProtocol.FillsOnOrigin(fill.Origin, entry)
                ? null
                : NativeHostProtocol.SavedFor(
                    NativeHostProtocol.SameSiteWebsite(fill.Origin, entry) ?? entry.Url)
        };
        return await _confirmFill(prompt).ConfigureAwait(true) ? NativeHostConsent.Yes : NativeHostConsent.No;
    }

    /// <summary>
    /// The pipe worker must never touch the vault directly, so the request is handed to the UI thread
    /// and the worker waits for the answer, bounded so a hung UI thread still returns to the browser.
    /// </summary>
    private string DispatchOnUi(string requestJson, bool paired, CancellationToken cancel)
    {
        // When already on the UI thread, the request is handled inline. Queueing it and then
        // blocking here would wait on the very thread that has to run it.
        if (_ui.HasThreadAccess)
            return Handle(requestJson, paired);

        var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Whichever of the queued item and the timed-out caller claims the phase first wins, so an
        // abandoned item never runs late.
        var phase = 0;
        // phase is 0 while unclaimed, 1 once the UI item has started and 2 once the caller has
        // given up. Only one of them wins the 0 transition.
        var enqueued = _ui.TryEnqueue(() =>
        {
            if (Interlocked.CompareExchange(ref phase, 1, 0) != 0) return;
            try { done.TrySetResult(Handle(requestJson, paired)); }
            catch (Exception) { done.TrySetResult(NativeHostProtocol.ErrorJson("error")); }
        });
        if (!enqueued)
            return NativeHostProtocol.ErrorJson("app not running");
        try
        {
            if (!done.Task.Wait((int)DispatchTimeout.TotalMilliseconds, cancel))
            {
                // If the UI item already holds phase 1, this exchange fails. The item then
                // finishes and its result is discarded.
                Interlocked.CompareExchange(ref phase, 2, 0); // abandon the claim too
                return NativeHostProtocol.ErrorJson("busy");
            }
        }
        catch (OperationCanceledException)
        {
            Interlocked.CompareExchange(ref phase, 2, 0);
            return NativeHostProtocol.ErrorJson("app not running");
        }
        catch (Exception)
        {
            Interlocked.CompareExchange(ref phase, 2, 0);
            return NativeHostProtocol.ErrorJson("error");
        }
        return done.Task.Result;
    }

    private string Handle(string requestJson, bool paired)
    {
        // A null request is handled as an empty string.
        return NativeHostProtocol.Handle(requestJson ?? "", CurrentState(paired));
    }

    // Read on the UI thread: the locked flag is mutated there and its consumers are UI-bound.
    private NativeHostState CurrentState(bool paired = false) => new()
    {
        AppRunning = true,
        Unlocked = _vault.Unlocked,
        Entries = _vault.Unlocked ? _vault.Entries : Array.Empty<LoginEntry>(),
        RequestUnlock = SurfaceUnlock,
        SaveEntry = _vault.SaveFromBrowser,
        UpdatePassword = _vault.UpdateFromBrowser,
        AddWebsite = _vault.AddWebsiteFromBrowser,
        Drafts = _drafts,
        SaveDraft = _vault.SaveDraftFromBrowser,
        FinishDraft = _vault.FinishDraftFromBrowser,
        DiscardDraft = _vault.DiscardDraftFromBrowser,
        ChangeFromDraft = _vault.ChangeFromDraftFromBrowser,
        Released = _vault.NoteUsed,
        Pairing = true,
        Paired = paired,
        AutoType = true
    };

    // Brings the vault forward so the person can unlock it, and writes to this app's own log whether
    // the window actually came to the foreground.
    private bool SurfaceUnlock()
    {
        _vault.NotifyBrowserUnlock();
        _showVault.Invoke();
        NativeHostLog.WriteTo(VaultPaths.DirectoryPath, ForegroundOutcome());
        // Reports the lock state right after the window is shown. It does not wait for the person
        // to unlock.
        return _vault.Unlocked;
    }

    private static string ForegroundOutcome()
    {
        try
        {
            nint foreground = ForegroundWindow.GetForeground();
            var foregroundPid = ForegroundWindow.ProcessIdOf(foreground);
            // Foreground is judged by process id. Another window of this same process counts as
            // having come forward.
            return foregroundPid != Environment.ProcessId
                ? "unlock: raised without focus, " + ForegroundWindow.CaptureOf(foreground).ProcessName + " still has it"
                : "unlock: window came forward";
        }
        catch (Exception)
        {
            return "unlock: foreground unknown";
        }
    }

    /// <summary>Never the public <c>Dispose</c>: that stops the listening thread and ends the host.</summary>
    private void Release(NamedPipeServerStream? pipe)
    {
        _pipes.Release(pipe);
    }

    /// <summary>
    /// The default pause between retries after a failed create or accept is 200 ms.
    /// </summary>
    private static void SleepQuiet(CancellationToken cancel) => SleepQuiet(cancel, TimeSpan.FromMilliseconds(200));
    private static void SleepQuiet(CancellationToken cancel, TimeSpan wait)
    {
        // Returns early once cancellation is signalled. A source disposed by Dispose ends the wait
        // quietly.
        try { cancel.WaitHandle.WaitOne(wait); } catch (ObjectDisposedException) { }
    }
}
