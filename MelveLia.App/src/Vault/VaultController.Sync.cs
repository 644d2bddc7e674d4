/*
 * Handles logins sent from the browser, copies to the clipboard, status notices, and syncing the
 * vault with a MelveLia account. Each browser save follows the same steps: check Unlocked, block
 * on the vault write, reread the lists, set a notice, and queue a background sync through
 * SyncSoon. Syncs the user starts (RunSyncAsync, ReplaceServerVaultAsync, AdoptServerVaultAsync)
 * set Busy, run VaultSyncService on the thread pool, and turn each exception type into a Notice or
 * Error. Background syncs go through TryAutoSyncAsync, which returns an error string instead of
 * throwing. These paths share Busy, _importPush, ImportState, _lastAutoPull and _syncError.
 */
using MelveLia.App.Sync;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

public sealed partial class VaultController
{
    /// <summary>
    /// Adds the website the browser caught on to an existing password. False
    /// if the vault is locked, the entry is gone, or the write fails.
    /// </summary>
    public bool AddWebsiteFromBrowser(LoginEntry entry, string url)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(url);
        if (!Unlocked) return false;
        try
        {
            // Blocks on the async write. A null result is reported as false, and the lists and
            // notice are left untouched.
            var updated = _vault.AddWebsiteAsync(entry.Id, url).GetAwaiter().GetResult();
            if (updated == null) return false;
            // The lists are reread after the write, so the shown entries include the change before
            // the notice is raised.
            var lists = ReadListsAsync().GetAwaiter().GetResult();
            SetEntries(lists);
            Notice = $"{entry.ListLabel()} now fills on {NativeHostProtocol.SavedFor(url)} too, added from the browser.";
            Error = null;
            Raise();
            // The sync is queued through _ui rather than awaited, so this returns without waiting
            // on the network. The result of TryEnqueue is ignored.
            _ui.TryEnqueue(() => PushAfterBrowserSaveAsync());
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Saves a login from the browser. False if the vault is locked or the
    /// write fails.
    /// </summary>
    public bool SaveFromBrowser(LoginEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (!Unlocked) return false;
        try
        {
            // An upsert both adds and replaces, so one path serves new logins and updates to
            // existing ones.
            _vault.UpsertAsync(entry).GetAwaiter().GetResult();
            var lists = ReadListsAsync().GetAwaiter().GetResult();
            SetEntries(lists);
            Notice = $"Saved {entry.ListLabel()} from the browser.";
            Error = null;
            Raise();
            _ui.TryEnqueue(() => PushAfterBrowserSaveAsync());
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Saves a suggested password from the browser: for a new site when there
    /// are no changes, or as a change to an existing login. Returns false if
    /// the vault is locked or the write fails.
    /// </summary>
    public bool SaveDraftFromBrowser(LoginEntry entry, LoginEntry? changes)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (!Unlocked) return false;
        try
        {
            _vault.UpsertAsync(entry).GetAwaiter().GetResult();
            var lists = ReadListsAsync().GetAwaiter().GetResult();
            SetEntries(lists);
            // changes only picks the wording; the write above is the same either way. In the
            // change case the label comes from the existing login, not from the draft entry.
            Notice = changes == null
                ? $"Saved a new password for {entry.ListLabel()} from the browser. Its username is added when you finish signing up."
                : $"Suggested a new password for {changes.ListLabel()}. It stays separate until the change goes through.";
            Error = null;
            Raise();
            _ui.TryEnqueue(() => PushAfterBrowserSaveAsync());
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Finishes a browser sign-up once a username is filled. A null result
    /// means the draft could not be finished.
    /// </summary>
    public bool FinishDraftFromBrowser(NativeHostDrafts.Draft draft, string username,
        string? draftNote)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (!Unlocked) return false;
        try
        {
            // The draft's id and its own password are passed back. A null result means the vault
            // did not finish the draft, and nothing is refreshed.
            var saved = _vault.FinishDraftAsync(draft.Id, draft.Password, username,
                    draftNote).GetAwaiter().GetResult();
            if (saved == null) return false;
            var lists = ReadListsAsync().GetAwaiter().GetResult();
            SetEntries(lists);
            Notice = $"Saved {saved.ListLabel()} from the browser.";
            Error = null;
            Raise();
            _ui.TryEnqueue(() => PushAfterBrowserSaveAsync());
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Applies the suggested password of a draft to an existing login; the old
    /// password goes to the recycle bin.
    /// </summary>
    public bool ChangeFromDraftFromBrowser(NativeHostDrafts.Draft draft, LoginEntry login)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(login);
        if (!Unlocked) return false;
        try
        {
            // The login id chooses the entry that takes the draft's password; a null result leaves
            // everything as it was and returns false.
            var saved = _vault
                .ChangeFromDraftAsync(login.Id, draft.Id, draft.Password)
                .GetAwaiter().GetResult();
            if (saved == null) return false;
            var lists = ReadListsAsync().GetAwaiter().GetResult();
            SetEntries(lists);
            Notice = $"{saved.ListLabel()} has the new password. The old one is in the recycle bin.";
            Error = null;
            Raise();
            _ui.TryEnqueue(() => PushAfterBrowserSaveAsync());
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Discards the suggested password of a draft.
    /// </summary>
    public bool DiscardDraftFromBrowser(NativeHostDrafts.Draft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (!Unlocked) return false;
        try
        {
            // Success comes back as a bool rather than an entry. Unlike the other browser paths,
            // no Notice is set, so whatever notice is showing stays.
            var done = _vault.DiscardDraftAsync(draft.Id, draft.Password)
                .GetAwaiter().GetResult();
            if (!done) return false;
            var lists = ReadListsAsync().GetAwaiter().GetResult();
            SetEntries(lists);
            Raise();
            _ui.TryEnqueue(() => PushAfterBrowserSaveAsync());
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Every browser save ends here: a full-pull sync request with no notice pair and no progress
    /// narration.
    /// </summary>
    private Task PushAfterBrowserSaveAsync() => SyncSoon();

    /// <summary>
    /// Carries the imported last-used times over to the logins the import added.
    /// </summary>
    private void SeedLastUsed(ImportOutcome outcome, IReadOnlyDictionary<string, long> usedAt)
    {
        // outcome.AddedIds pairs each import row id with the login id it became, and only rows
        // with a time in usedAt give a seed. Example: rows r1→a and r2→b, with usedAt holding only
        // r1, give one seed for a.
        var seeds = new List<KeyValuePair<string, long>>();
        foreach (var (rowId, id) in outcome.AddedIds)
            if (usedAt.TryGetValue(rowId, out var usedAtMs))
                seeds.Add(new KeyValuePair<string, long>(id, usedAtMs));
        // With no seeds, the last-used store is not touched and _unused is kept.
        if (seeds.Count == 0) return;
        try
        {
            // LastUsedOrNull may give null. Then nothing is seeded, but _unused is still reset.
            LastUsedOrNull()?.Seed(seeds);
            _unused = null;
        }
        catch (InvalidOperationException)
        {
            // The vault locked meanwhile: there is nothing to seed.
        }
    }

    /// <summary>
    /// Builds the import notice by appending sentences in a fixed order: added, binned, repeated,
    /// already here, completed with files, restored, then the sync result. Example: Added 3, Binned
    /// 1, Restored 0, the three ImportLimits lines null, and a push that ran cleanly give "Imported
    /// 3 logins. The 1 item already here is in the recycle bin. Synced."
    /// </summary>
    private static string ImportNotice(ImportOutcome outcome, ImportPush push)
    {
        var notice = outcome.Added == 1 ? "Imported 1 login." : $"Imported {outcome.Added} logins.";
        if (outcome.Binned > 0)
            notice += outcome.Binned == 1
                ? " The 1 item already here is in the recycle bin."
                : $" The {outcome.Binned} items already here are in the recycle bin.";
        // Each ImportLimits helper returns null when it has nothing to say, and that sentence is
        // then skipped.
        var repeated = ImportLimits.RepeatedLine(outcome.Repeated.Count);
        if (repeated != null) notice += " " + repeated;
        var already = ImportLimits.AlreadyLine(outcome.AlreadyHere.Count);
        if (already != null) notice += " " + already;
        var completed = ImportLimits.CompletedLine(outcome.CompletedWithFiles);
        if (completed != null) notice += " " + completed;
        if (outcome.Restored > 0)
            notice += $" {outcome.Restored} came back out of the recycle bin.";
        // A cancelled push takes precedence over the other push states. A push that did not run,
        // or that ended with an error, adds nothing, so "Synced." appears only after a clean run.
        if (push.Cancelled) return notice + " Syncing was stopped; they are sealed on this PC and go up on the next sync.";
        if (!push.Ran || push.Error != null) return notice;
        return notice + " Synced.";
    }

    public void CopyUsername(LoginEntry entry)
    {
        // A null or empty username copies nothing and shows no notice.
        if (string.IsNullOrEmpty(entry.Username)) return;
        CopyThenNotice("username", entry.Username, "Username copied", entry.ListLabel(), entry.Id);
    }

    public void CopyPassword(LoginEntry entry)
    {
        if (string.IsNullOrEmpty(entry.Password)) return;
        CopyThenNotice("password", entry.Password, "Password copied", entry.ListLabel(), entry.Id);
    }

    /// <summary>Copy a login's password by its id.</summary>
    public void CopyPassword(string id)
    {
        // A locked vault or an unknown id is ignored silently. This checks _vault.IsUnlocked
        // rather than the Unlocked property.
        if (!_vault.IsUnlocked || !TryGet(id, out var entry))
            return;
        CopyPassword(entry);
    }

    public void CopyTotp(LoginEntry entry)
    {
        // The code is worked out for the current Unix second. A null preview copies nothing.
        var preview = Totp.Preview(entry.TotpSecret, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        if (preview == null) return;
        CopyThenNotice("code", preview.Code, "One-time code copied", entry.ListLabel(), entry.Id);
    }

    public void CopyNotes(LoginEntry entry)
    {
        // Notes made only of whitespace count as empty here, whereas username and password reject
        // only null or empty.
        if (string.IsNullOrWhiteSpace(entry.Notes)) return;
        CopyThenNotice("notes", entry.Notes, "Notes copied", entry.ListLabel(), entry.Id);
    }

    public void CopyItemField(LoginEntry entry, string label, string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        // The label is used twice: lowercased as the copy kind and as the notice prefix. For
        // example, label "PIN" gives kind "pin" and the notice "PIN copied".
        CopyThenNotice(label.ToLowerInvariant(), value, label + " copied", entry.ListLabel(), entry.Id);
    }

    /// <summary>
    /// Copies the password in the generator view, so it never has to be
    /// retyped.
    /// </summary>
    public void CopyGeneratedPassword(string? password)
    {
        if (string.IsNullOrEmpty(password) || !Unlocked) return;
        // No login id is passed, because the password belongs to no entry yet.
        CopyThenNotice("password", password, "Generated password copied", "not saved to a login yet", null);
    }

    /// <summary>
    /// Copies the Emergency Kit on screen, or the vault's own when none is shown.
    /// </summary>
    public void CopyEmergencyKit()
    {
        // The kit on screen is preferred, and the vault is asked only when none is shown. If both
        // are null, nothing is copied. This method does not check Unlocked itself.
        var kit = EmergencyKitText ?? _vault.EmergencyKit();
        if (kit == null) return;
        CopyThenNotice("emergency kit", kit, "Emergency kit copied", "write it down before it clears", null);
    }

    public void ClearNotice()
    {
        // Returns without raising when there is nothing to clear, so no change notification goes
        // out.
        if (Notice == null) return;
        Notice = null;
        Raise();
    }

    public void DismissStatus()
    {
        // Raises only if at least one of the two messages was set.
        if (Notice == null && Error == null) return;
        Notice = null;
        Error = null;
        Raise();
    }

    public async Task ConnectMelveLiaAsync()
    {
        // The origin check comes first, so a disallowed origin never sets Busy.
        if (!SyncOriginAllowed)
        {
            SetError("Settings is pointed at an origin MelveLia does not recognise, so sync is off. Pick one on the Site origin tab.");
            return;
        }
        SetBusy(true);
        // The token source sits in _connectWait only while the wait runs. The finally clears the
        // field before the using declaration disposes the source at the end of the method.
        using var cts = new CancellationTokenSource();
        _connectWait = cts;
        try
        {
            Notice = "Waiting for you to approve MelveLia in your browser. Stop waiting if the page did not open.";
            Raise();
            // Cancelling the token shows up as OperationCanceledException, which is reported as a
            // notice, not an error.
            await VaultSyncService.ConnectAsync(cts.Token);
            SyncNotIncluded = false;
            Notice = "MelveLia account connected. Sign-in stays in the browser; the vault passphrase is separate.";
            Error = null;
            Busy = false;
            Raise();
        }
        catch (OperationCanceledException)
        {
            Notice = "Stopped waiting for the browser. Nothing was connected.";
            Error = null;
            Busy = false;
            Raise();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            Busy = false;
            Raise();
        }
        finally
        {
            _connectWait = null;
            // ConnectEndedAt is stamped on every outcome, including cancellation and failure.
            ConnectEndedAt = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// A plain sync: no drop count confirmed, and no held deletes restored or confirmed.
    /// </summary>
    public Task SyncVaultAsync() => RunSyncAsync(confirmedDropCount: null);

    /// <summary>Continue after the user has confirmed a suspicious sync drop.</summary>
    public Task ConfirmDropsAsync(int count) => RunSyncAsync(count);

    /// <summary>Bring the held deletions back.</summary>
    public Task RestoreHeldDeletesAsync() => RunSyncAsync(confirmedDropCount: null, restoreHeld: true);

    /// <summary>Let this sync do the deletions it keeps holding.</summary>
    public Task ConfirmHeldDeletesAsync(int count) => RunSyncAsync(confirmedDropCount: null, confirmedDeleteCount: count);

    public void DeclineDrops()
    {
        // Only clears the pending prompt. Nothing is sent to the account, so a later sync that
        // finds the same drops raises it again.
        if (PendingDropCount == null) return;
        PendingDropCount = null;
        Notice = "Nothing was removed. Syncing will ask again while the account still reports them missing.";
        Error = null;
        Raise();
    }

    /// <summary>
    /// Shared path for syncs the user starts. The three optional arguments go straight to
    /// VaultSyncService.SyncAsync with a full pull and no server replace. A refused drop stores its
    /// count in PendingDropCount so that ConfirmDropsAsync can retry with it.
    /// </summary>
    private async Task RunSyncAsync(int? confirmedDropCount, int? confirmedDeleteCount = null, bool restoreHeld = false)
    {
        if (!SyncOriginAllowed)
        {
            SetError("Settings is pointed at an origin MelveLia does not recognise, so sync is off. Pick one on the Site origin tab.");
            return;
        }
        // The guards run in order (origin, unlock, connection), and each stops before Busy is set.
        if (!Unlocked) { SetError("Unlock the vault before syncing."); return; }
        if (!SyncConnected) { SetError("Connect a MelveLia account first."); return; }
        SetBusy(true);
        try
        {
            // The notices below speak for this sync only, so a stale warning is
            // cleared up front.
            Warning = null;
            SyncNotIncluded = false;
            using var cts = new CancellationTokenSource();
            // _importPush holds the cancel source while this sync runs, and the finally resets it
            // to null.
            _importPush = cts;
            // The throttle keeps progress updates off the dispatcher between batches.
            var throttle = new ProgressThrottle(400);
            var sink = new SyncProgressSink(push =>
            {
                // A push whose total is zero, or whose done count has reached the total, is passed
                // to ShouldRaise as true. Other updates go through the 400 throttle.
                if (!throttle.ShouldRaise(push.Total == 0 || push.Done >= push.Total)) return;
                Apply(() =>
                {
                    ImportState = ImportProgress.SyncPushing(push.Done, push.Total);
                });
            });
            // The sync runs on the thread pool. ConfigureAwait(true) resumes on the captured
            // context, so the property writes below happen there.
            var outcome = await Task.Run(() =>
                VaultSyncService.SyncAsync(_vault, false, sink, cts.Token, PullMode.Full,
                    confirmedDropCount, confirmedDeleteCount, restoreHeld)).ConfigureAwait(true);
            NoteKept(outcome, true);
            var lists = await Task.Run(ReadListsAsync).ConfigureAwait(true);
            SetEntries(lists);
            SayRefusedFiles();
            LastSyncedAt = DateTimeOffset.Now;
            // A successful sync clears any drop prompt left by an earlier refused one.
            PendingDropCount = null;
            Notice = $"Synced with {SiteOrigin.Label(VaultSyncService.Origin())}. Your vault is encrypted on this PC before it leaves.";
            Error = null;
            Busy = false;
            Raise();
        }
        catch (PasswordSyncDropRefusedException dropped)
        {
            // The count is kept so that ConfirmDropsAsync can pass it back on the retry.
            PendingDropCount = dropped.Count;
            Error = dropped.Message;
            Busy = false;
            Raise();
        }
        catch (SyncNotIncludedException notIncluded)
        {
            // A plan without sync is shown as a notice, not an error, and SyncNotIncluded records
            // it.
            SyncNotIncluded = true;
            Notice = notIncluded.Message;
            Error = null;
            Busy = false;
            Raise();
        }
        catch (OperationCanceledException)
        {
            Notice = "Syncing was stopped. Everything is sealed on this PC and goes up on the next sync.";
            Error = null;
            Busy = false;
            Raise();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            Busy = false;
            Raise();
        }
        finally
        {
            _importPush = null;
            // The finally clears the progress on every outcome and raises again, even after a
            // catch branch has already raised.
            ImportState = null;
            Raise();
        }
    }

    /// <summary>
    /// Replaces the account's copy of the encrypted vault with this PC's,
    /// using the session already unlocked here.
    /// </summary>
    public async Task ReplaceServerVaultAsync()
    {
        if (!SyncOriginAllowed)
        {
            SetError("Settings is pointed at an origin MelveLia does not recognise, so sync is off. Pick one on the Site origin tab.");
            return;
        }
        if (!Unlocked) { SetError("Unlock the vault before replacing the server copy."); return; }
        if (!SyncConnected) { SetError("Connect a MelveLia account first."); return; }
        // A local state that is not trusted must not overwrite the server copy, so the user is
        // told to run a normal sync first.
        if (!_vault.LocalStateTrusted)
        {
            SetError("This PC's vault file was changed by something other than MelveLia, " +
                "so its list of logins cannot overwrite the server's. Sync once to rebuild " +
                "it from the server, then replace.");
            return;
        }
        SetBusy(true);
        try
        {
            SyncNotIncluded = false;
            using var cts = new CancellationTokenSource();
            _importPush = cts;
            var throttle = new ProgressThrottle(400);
            var sink = new SyncProgressSink(push =>
            {
                if (!throttle.ShouldRaise(push.Total == 0 || push.Done >= push.Total)) return;
                Apply(() => ImportState = ImportProgress.ReplacingServer(push.Done, push.Total));
            });
            // This differs from RunSyncAsync by passing true for the second argument and no drop
            // or delete confirmations. The outcome is not inspected.
            await Task.Run(() => VaultSyncService.SyncAsync(_vault, true,
                sink, cts.Token, PullMode.Full, null, null, false)).ConfigureAwait(true);
            LastSyncedAt = DateTimeOffset.Now;
            Notice = "Server vault replaced with this PC. The server still cannot decrypt.";
            Error = null;
            Busy = false;
            Raise();
        }
        catch (SyncNotIncludedException notIncluded)
        {
            SyncNotIncluded = true;
            Notice = notIncluded.Message;
            Error = null;
            Busy = false;
            Raise();
        }
        catch (OperationCanceledException)
        {
            Notice = "Replacing was stopped. The account copy holds only what had " +
                "gone up by then. Nothing on this PC was lost, and the next sync " +
                "finishes the job.";
            Error = null;
            Busy = false;
            Raise();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            Busy = false;
            Raise();
        }
        finally
        {
            _importPush = null;
            ImportState = null;
            Raise();
        }
    }

    /// <summary>
    /// Joins this PC to the account's vault with its passphrase and Secret Key,
    /// after the caller has confirmed the counts.
    /// </summary>
    public async Task AdoptServerVaultAsync(string passphrase, string secretKeyText,
        Func<AdoptCounts, Task<bool>> confirm)
    {
        // Unlike the other sync entry points, this does not check Unlocked. The passphrase and
        // Secret Key go to the service instead.
        ArgumentNullException.ThrowIfNull(confirm);
        if (!SyncOriginAllowed)
        {
            SetError("Settings is pointed at an origin MelveLia does not recognise, so sync is off. Pick one on the Site origin tab.");
            return;
        }
        if (!SyncConnected)
        {
            SetError("Connect a MelveLia account first.");
            return;
        }
        SetBusy(true);
        try
        {
            // The passphrase characters are cleared whatever the outcome.
            var chars = passphrase.ToCharArray();
            try
            {
                await Task.Run(async () =>
                {
                    // The confirm callback is wrapped by AskOnUiAsync together with the counts,
                    // because the service call itself runs inside Task.Run.
                    var result = await VaultSyncService.AdoptServerVaultAsync(
                        chars, _vault, secretKeyText: secretKeyText,
                        confirmWithCounts: counts => AskOnUiAsync(confirm, counts));
                    // A read-only result keeps no device key. Otherwise the returned key waits in
                    // _pendingSecretKey until the lists are reread and is then wiped below.
                    _pendingSecretKey = result.ReadOnly ? null : result.DeviceSecretKey;
                    _unused = result.Unused;
                }).ConfigureAwait(true);
            }
            finally { Array.Clear(chars); }

            var lists = await Task.Run(ReadListsAsync).ConfigureAwait(true);
            // The pending key is wiped and dropped right after the reread. DisposeRuntime also
            // wipes any key that is still pending.
            _pendingSecretKey?.Wipe();
            _pendingSecretKey = null;
            SetEntries(lists);
            // After adoption the view returns to the list, and every Secret Key and Emergency Kit
            // flag is reset.
            View = AppView.List;
            NeedsTypedSecretKey = false;
            EnteringSecretKey = false;
            KitConfirming = false;
            KitSaved = false;
            EmergencyKitText = null;
            SyncNotIncluded = false;
            Notice = JoinNotices(
                "Adopted the account vault onto this PC. The server never decrypts.",
                DeviceSecretKeyMissingNotice());
            Error = null;
            Busy = false;
            LastSyncedAt = DateTimeOffset.Now;
            // _lastAutoPull is stamped, so PullOnForegroundAsync skips pulling within five seconds
            // of the adoption.
            _lastAutoPull = DateTimeOffset.UtcNow;
            Raise();
        }
        catch (AdoptDeclinedException declined)
        {
            Notice = declined.Message;
            Error = null;
            Busy = false;
            Raise();
        }
        catch (SyncNotIncludedException notIncluded)
        {
            SyncNotIncluded = true;
            Notice = notIncluded.Message;
            Error = null;
            Busy = false;
            Raise();
        }
        catch (UnlockFailedException)
        {
            // An unlock failure gets a fixed message instead of the exception text.
            Error = "Wrong passphrase or Secret Key. The vault on this PC was not changed.";
            Busy = false;
            Raise();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            Busy = false;
            Raise();
        }
    }

    /// <summary>
    /// Runs an auto-sync if the vault is unlocked and a MelveLia account is connected.
    /// A no-op otherwise.
    /// </summary>
    public async Task SyncBeforeUseAsync()
    {
        // Skips when Busy is set, when _work's CurrentCount is zero, when _sync is running, or
        // when sync is not possible now. Unlike PullOnForegroundAsync, there is no view check or
        // five-second check.
        if (Busy || _work.CurrentCount == 0 || _sync.Running || !CanSyncNow) return;

        // While this flag is set, PullOnForegroundAsync backs off. The finally clears it on every
        // outcome.
        _autoSyncRunning = true;
        try
        {
            // Errors come back as a string. On an error nothing is refreshed, and this method
            // shows no error.
            var err = await Task.Run(() => TryAutoSyncAsync(PullMode.Delta)).ConfigureAwait(true);
            if (err != null) return;
            var lists = await Task.Run(ReadListsAsync).ConfigureAwait(true);
            SetEntries(lists);
            _lastAutoPull = DateTimeOffset.UtcNow;
            Error = null;
            Raise();
        }
        catch (Exception)
        {
            // Auto-sync must never tear down the unlocked session.
        }
        finally { _autoSyncRunning = false; }
    }

    public void StartQuietPull()
    {
        // The same interval is passed as both the first delay and the repeat period for each
        // timer.
        _quietPull.Change(QuietPullInterval, QuietPullInterval);
        _statusTick.Change(SyncFreshness.RefreshInterval, SyncFreshness.RefreshInterval);
    }

    private Task QuietPullAsync() => PullOnForegroundAsync();

    public async Task PullOnForegroundAsync()
    {
        // Views where the user is creating, unlocking, editing or importing, or where passwords
        // are off, are not disturbed by a background pull.
        if (View is AppView.Create or AppView.Unlock or AppView.Edit or AppView.Import or AppView.PasswordsOff) return;
        if (Busy || _work.CurrentCount == 0 || _autoSyncRunning || _sync.Running || !CanSyncNow) return;
        // Holds to at most one pull per five seconds after the last auto pull. If that pull was 3
        // seconds ago this returns; after 6 seconds a delta pull is requested.
        if (DateTimeOffset.UtcNow - _lastAutoPull < TimeSpan.FromSeconds(5)) return;
        // The delta pull goes through the same queue as browser saves.
        await SyncSoon(pull: PullMode.Delta);
    }

    public async Task DisconnectMelveLiaAsync()
    {
        SetBusy(true);
        try
        {
            // The finally resets state even if disconnecting throws, and the exception still
            // reaches the caller after Busy is cleared.
            await VaultSyncService.DisconnectAsync();
        }
        finally
        {
            SyncNotIncluded = false;
            _rewrapped = null;
            Notice = "Disconnected. Ciphertext on this PC was not deleted.";
            Error = null;
            Busy = false;
            Raise();
        }
    }

    /// <summary>
    /// An Auto-Type hotkey was pressed while the vault is locked: report why
    /// nothing happens.
    /// </summary>
    public void NotifyAutoTypeLocked()
    {
        Notice = "Unlock the vault to Auto-Type. This hotkey does not copy secrets.";
        Error = null;
        Raise();
    }

    /// <summary>
    /// Raised when the generator should come onto the screen.
    /// </summary>
    public event EventHandler? GeneratorRequested;

    public void OpenGenerator()
    {
        if (!Unlocked)
        {
            // A press that loses the race to a lock must not resume on a later
            // unlock and slam the generator over whatever the user is doing.
            _generatorWanted = false;
            NotifyGeneratorLocked();
            return;
        }
        // The flag lets TakeGeneratorRequest tell a current press from a stale one, and the event
        // tells listeners to show the generator.
        _generatorWanted = true;
        GeneratorRequested?.Invoke(this, EventArgs.Empty);
    }

    internal bool TakeGeneratorRequest()
    {
        // A request is taken at most once: the flag is cleared whether or not it is honoured, and
        // a lock since the press makes the result false.
        var take = _generatorWanted && Unlocked;
        _generatorWanted = false;
        return take;
    }

    /// <summary>
    /// The generator was asked for while the vault is locked: say so.
    /// </summary>
    public void NotifyGeneratorLocked()
    {
        Notice = "Unlock the vault to generate a password.";
        Error = null;
        Raise();
    }

    /// <summary>
    /// The browser extension asked while the vault is locked: say how to go on.
    /// </summary>
    public void NotifyBrowserUnlock()
    {
        Notice = "Unlock the vault for the browser extension. The extension never stores the passphrase.";
        Error = null;
        Raise();
    }

    public void NotifyAutoTypeEmpty()
    {
        Notice = "No logins to Auto-Type.";
        Error = null;
        Raise();
    }

    public void NotifyAutoTypeRefused(string why)
    {
        Notice = why;
        Error = null;
        Raise();
    }

    public void DisposeRuntime()
    {
        try
        {
            // Errors from disposing the timers are swallowed, so cancelling, clearing the
            // clipboard and wiping keys still run.
            _quietPull.Dispose();
            _statusTick.Dispose();
        }
        catch (Exception) { }
        CancelImportPush();
        _clipboard.ClearForShutdown();
        WipeKeyRespectingDestroy(DestroyGateBudget);
        _pendingSecretKey?.Wipe();
        _pendingSecretKey = null;
    }

    /// <summary>
    /// Syncs without touching the busy state. Returns the error to show, or
    /// null when there is none.
    /// </summary>
    private async Task<string?> TryAutoSyncAsync(PullMode pull = PullMode.Full,
        Func<int, int, ImportProgress>? narrate = null)
    {
        // Returns null without syncing when sync is not possible now, and callers treat null as
        // success.
        if (!CanSyncNow) return null;
        // Any Warning is cleared before each attempt, as in RunSyncAsync.
        Warning = null;
        try
        {
            SyncProgressSink? sink = null;
            // Progress is reported only when a narrate function is given.
            if (narrate != null)
            {
                var throttle = new ProgressThrottle(400);
                sink = new SyncProgressSink(push =>
                {
                    // Pushes with fewer than NarratedPushFloor items show no progress at all.
                    // Larger ones are throttled, with the last item passed as true.
                    if (push.Total < NarratedPushFloor || !throttle.ShouldRaise(push.Done >= push.Total)) return;
                    Apply(() => ImportState = narrate(push.Done, push.Total));
                });
            }
            // The default token is passed, so _importPush cannot stop this sync. After
            // ConfigureAwait(false) the rest may run off the UI context, and this method never
            // calls Raise itself.
            var outcome = await VaultSyncService.SyncAsync(_vault, false, sink, default, pull,
                null, null, false).ConfigureAwait(false);
            NoteKept(outcome, false);
            LastSyncedAt = DateTimeOffset.Now;
            PendingDropCount = null;
            return null;
        }
        catch (SyncNotIncludedException notIncluded)
        {
            SyncNotIncluded = true;
            // The not-included notice is shown once, guarded by _syncNotIncludedSaid. Null is
            // returned, so the caller sees no error.
            if (!_syncNotIncludedSaid)
            {
                _syncNotIncludedSaid = true;
                Notice = notIncluded.Message;
            }
            return null;
        }
        catch (PasswordSyncDropRefusedException dropped)
        {
            // A refused drop comes back as an error message, and PendingDropCount keeps the count
            // for ConfirmDropsAsync.
            PendingDropCount = dropped.Count;
            return dropped.Message;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Uppercases only the first character, and returns an empty string as it is. For example,
    /// "password copied" becomes "Password copied".
    /// </summary>
    private static string Capitalised(string text)
    {
        if (text.Length == 0) return text;
        return char.ToUpperInvariant(text[0]) + text.Substring(1);
    }

    /// <summary>
    /// Packs the arguments into a SyncAsk for _sync. shown and synced are the notice pair that
    /// RunBackgroundSyncAsync swaps on success.
    /// </summary>
    private Task SyncSoon(string? shown = null, string? synced = null, PullMode pull = PullMode.Full,
        Func<int, int, ImportProgress>? narrate = null)
        => _sync.Request(new SyncAsk(pull, narrate, shown, synced));

    /// <summary>
    /// Syncs off the UI context, rereads the lists on success, then applies everything through
    /// Apply. Unlock is checked again inside Apply, because the vault may have locked during the
    /// sync.
    /// </summary>
    private async Task RunBackgroundSyncAsync(SyncAsk ask)
    {
        if (!_vault.IsUnlocked || !CanSyncNow) return;
        var err = await TryAutoSyncAsync(ask.Pull, ask.Narrate).ConfigureAwait(false);
        // _lastAutoPull is stamped even after an error, so a failed pull also holds off foreground
        // pulls for five seconds.
        _lastAutoPull = DateTimeOffset.UtcNow;
        VaultLists? lists = null;
        if (err == null && _vault.IsUnlocked)
        {
            try
            {
                // If the list read fails, lists stays null and the shown entries keep their old
                // values.
                lists = await ReadListsAsync().ConfigureAwait(false);
            }
            catch (Exception) { }
        }
        // Worked out before Apply, using the SyncNotIncluded value this sync has just set.
        var synced = err == null && !SyncNotIncluded;
        Apply(() =>
        {
            // Narrated progress is cleared even when the vault locked in the meantime.
            if (ask.Narrate != null) ImportState = null;
            if (!_vault.IsUnlocked) return;
            if (lists.HasValue) SetEntries(lists.Value);
            if (err != null)
            {
                Error = err;
                // _syncError records which error this sync put on screen, so a later success
                // clears only that error.
                _syncError = err;
                return;
            }
            SayRefusedFiles();
            // A later successful sync clears the sync error it left on screen.
            if (_syncError != null && Error == _syncError) Error = null;
            _syncError = null;
            // The notice changes from shown to synced only while it still reads shown, so a notice
            // set by anything else in between is kept. NoticeAction is read before the write and
            // put back after, so it survives the change.
            if (synced && ask.Shown != null && ask.Synced != null && Notice == ask.Shown)
            {
                var action = NoticeAction;
                Notice = ask.Synced;
                NoticeAction = action;
            }
        });
    }

    private void SetErrorIfUnlocked(string message)
    {
        // The error is written only through ApplyIfUnlocked.
        ApplyIfUnlocked(() => Error = message);
    }
}
