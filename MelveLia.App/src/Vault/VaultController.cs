using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using MelveLia.App.Sync;
using MelveLia.Crypto;
using Microsoft.UI.Dispatching;

namespace MelveLia.App.Vault;

public sealed partial class VaultController
{
    /// <summary>
    /// Told what a sync kept, in the moments the app can decide something: the notice that goes
    /// on screen and the deletion that may need confirming.
    /// </summary>
    private void NoteKept(SyncOutcome outcome, bool asked)
    {
        var notes = new List<string>();
        // Read before the overwrite so the held-deletes note shows only when the count changes,
        // not again on every sync that holds the same number.
        int? held = PendingDeleteCount;
        PendingDeleteCount = outcome.HeldDeletes > 0
            ? outcome.HeldDeletes
            : null;
        // The passphrase-changed note shows only when a rewrapped keyring first appears. Later
        // syncs that still carry one stay quiet, and a sync that carries none clears it.
        bool adoptedBefore = _rewrapped is not null;
        _rewrapped = outcome.Rewrapped;
        if (_rewrapped is not null && !adoptedBefore)
            notes.Add("Your vault passphrase was changed on another device. Enter the new one to use it here. Until you do, your old passphrase still opens this PC's copy. Settings, under Sync.");
        if (outcome.RecoveryLost)
            notes.Add("Your recovery code was replaced or removed on another device. The one you set up on this PC no longer opens your vault.");
        if (outcome.HeldDeletes > 0 && outcome.HeldDeletes != held)
            notes.Add(DescribeHeldDeletes(outcome.HeldDeletes));
        if (outcome.Dropped > 0)
            notes.Add(DescribeDropped(outcome.Dropped));
        if (outcome.ConflictCopies.Count > 0)
            notes.Add(DescribeConflictCopies(outcome.ConflictCopies));
        if (outcome.Resurrected.Count > 0)
            notes.Add(DescribeResurrected(outcome.Resurrected));
        if (outcome.TakenBack is { Count: > 0 } taken)
            notes.Add(DescribeTakenBack(taken));
        if (outcome.KeptLocal.Count > 0)
            notes.Add(outcome.KeptLocal.Count == 1
                ? $"Kept your newer \"{outcome.KeptLocal[0].ListLabel()}\". The other PC changed it too. Yours will sync next time."
                : $"Kept your newer copies of {outcome.KeptLocal.Count} logins. The other PC changed them too. Yours will sync next time.");
        // Incoming logins are mentioned only when the user asked for this sync or something else
        // is being said, so background pulls that only import show nothing.
        if (outcome.Imported > 0 && (asked || notes.Count > 0))
            notes.Add(DescribeImported(outcome.Imported));
        // With nothing to say, Warning is left as it was rather than cleared.
        if (notes.Count > 0)
            Warning = string.Join(" ", notes);
    }

    /// <summary>
    /// Puts a passphrase change made on another device to work on this PC. Returns an error
    /// message, or null on success.
    /// </summary>
    public async Task<string?> AdoptChangedPassphraseAsync(string passphrase, string? secretKey)
    {
        // Read once so the checks and the adoption use the same keyring, even if a sync replaces
        // _rewrapped meanwhile. Null means there is nothing to adopt, which counts as success.
        SyncKeyring? keyring = _rewrapped;
        if (keyring is null)
            return null;
        if (string.IsNullOrEmpty(passphrase))
            return "Enter the new passphrase.";
        if (!Unlocked)
            return "Unlock the vault first.";

        SetBusy(true);
        try
        {
            // A char array can be cleared after use, which the passphrase string cannot. It is
            // cleared in finally even when adoption fails.
            var chars = passphrase.ToCharArray();
            try
            {
                await VaultWorkAsync(async () =>
                {
                    await VaultSyncService.AdoptChangedPassphraseAsync(_vault, chars, keyring, secretKey).ConfigureAwait(false);
                    return 0;
                }).ConfigureAwait(false);
            }
            finally
            {
                Array.Clear(chars);
            }

            Apply(() =>
            {
                // The pending keyring is cleared only after the new passphrase has been adopted,
                // so a failed try leaves the prompt in place.
                _rewrapped = null;
                Notice = string.IsNullOrWhiteSpace(secretKey)
                    ? "New passphrase saved on this PC. Use it to unlock from now on."
                    : "New passphrase and Secret Key saved on this PC. Use them from now on, and keep the new Emergency Kit: the old one no longer opens this vault.";
                Busy = false;
            });
            SyncSoon();
            return null;
        }
        catch (ThrottledException ex)
        {
            Apply(() => Busy = false);
            // Integer division truncates and the floor is 1, so 500 ms shows "1 s" and 2500 ms
            // shows "2 s", never "0 s".
            return $"Too many tries. Wait {Math.Max(1, ex.RetryAfterMs / 1000)} s.";
        }
        catch (FormatException)
        {
            Apply(() => Busy = false);
            return "That is not a Secret Key. Copy it from the new Emergency Kit.";
        }
        catch (UnlockFailedException)
        {
            Apply(() => Busy = false);
            return string.IsNullOrWhiteSpace(secretKey)
                ? "That is not the new passphrase. If your Secret Key was replaced too, enter the new one under \"The Secret Key was replaced too\"."
                : "That passphrase and Secret Key do not open it.";
        }
        catch (Exception ex)
        {
            Apply(() => Busy = false);
            return ex.Message;
        }
    }

    /// <summary>Whether this vault has a recovery code set.</summary>
    public bool RecoveryCodeSet => _vault.HasRecoveryCode;

    /// <summary>
    /// Starts setting up a recovery code, and returns the one to show. Nothing is written yet.
    /// </summary>
    public string? BeginRecoveryCode()
    {
        if (!Unlocked)
            return null;
        // Any earlier pending code is wiped before the new one replaces it, so beginning twice
        // leaves only one secret in memory.
        _pendingRecovery.Wipe();
        _pendingRecovery = RecoveryCode.NewSecret();
        return RecoveryCode.Format(_pendingRecovery);
    }

    /// <summary>Gives up on the code being set up. The vault is untouched.</summary>
    public void CancelRecoveryCode()
    {
        _pendingRecovery.Wipe();
        _pendingRecovery = null;
    }

    /// <summary>Copies the pending recovery code.</summary>
    public void CopyRecoveryCode()
    {
        if (_pendingRecovery is null)
            return;
        CopyThenNotice("recovery code", RecoveryCode.Format(_pendingRecovery), "Recovery code copied", "save it before it clears");
    }

    /// <summary>
    /// Takes the recovery code off, if there is one. Returns an error message, or null on success.
    /// </summary>
    public async Task<string?> RemoveRecoveryCodeAsync()
    {
        if (!Unlocked)
            return "Unlock the vault first.";

        // An envelope that yields null writes no recovery wrap, which removes the code.
        string? error = await ChangeRecoveryAsync(() => null).ConfigureAwait(false);
        if (error is null)
            Apply(() => Notice = "Recovery code removed. The code you saved no longer opens your vault.");
        return error;
    }

    /// <summary>
    /// Writes a new recovery code, or none. Returns an error message, or null on success.
    /// </summary>
    private async Task<string?> ChangeRecoveryAsync(Func<string?> envelope)
    {
        // Refused while a passphrase change from another device waits to be adopted here.
        if (_rewrapped is not null)
            return "Your passphrase was changed on another device. Enter the new one under Sync first, then try again.";

        // Decided before any work starts. Publishing goes through the sync service; otherwise only
        // this PC's wrap is written.
        bool publish = CanAttemptSync && !SyncNotIncluded;

        SetBusy(true);
        try
        {
            await VaultWorkAsync(async () =>
            {
                // Evaluated inside the serialized work, off the UI thread.
                string? next = envelope();
                if (publish)
                    await VaultSyncService.SetRecoveryCodeAsync(_vault, next).ConfigureAwait(false);
                else
                    await _vault.SetRecoveryWrapAsync(next).ConfigureAwait(false);
                return 0;
            }).ConfigureAwait(false);
            Apply(() => Busy = false);
            return null;
        }
        catch (RecoveryChangeRefusedException ex)
        {
            Apply(() => Busy = false);
            return ex.Message;
        }
        catch (RecoveryChangeHalfDoneException ex)
        {
            // Part of the change went through, so the message goes to Warning and null is
            // returned; the caller does not treat it as a plain failure.
            Apply(() =>
            {
                Warning = ex.Message;
                Busy = false;
            });
            return null;
        }
        catch (PasswordApiException ex) when (ex.StatusCode == 409)
        {
            Apply(() => Busy = false);
            return "Your account's vault changed while this was being saved, so nothing was changed. Try again.";
        }
        catch (Exception ex)
        {
            Apply(() => Busy = false);
            return $"Nothing was changed. {ex.Message}";
        }
    }

    /// <summary>
    /// Changes the vault passphrase, keeping every login, and publishes it to the account when this
    /// PC syncs. Returns an error message, or null on success.
    /// </summary>
    public async Task<string?> ChangePassphraseAsync(string current, string next, string repeat)
    {
        if (!Unlocked)
            return "Unlock the vault first.";
        if (string.IsNullOrEmpty(current))
            return "Enter your current passphrase.";
        if (next != repeat)
            return "The new passphrases do not match.";
        if (PassphraseScoring.Score(next) == PassphraseStrength.TooShort)
            return "Use at least 10 characters for the new passphrase.";
        if (_rewrapped is not null)
            return "Your passphrase was already changed on another device. Enter that one under Sync first, then change it here if you still want to.";

        bool publish = CanAttemptSync && !SyncNotIncluded;

        SetBusy(true);
        // The arrays are made after the checks and cleared in finally on every path.
        char[] cur = current.ToCharArray();
        char[] nxt = next.ToCharArray();
        try
        {
            // A null account means the change stays on this PC only.
            PassphraseChange.Published published = await VaultWorkAsync(() => PassphraseChange.ApplyAsync(
                _vault, cur, nxt, publish ? VaultForAccount() : null)).ConfigureAwait(false);
            Apply(() =>
            {
                Notice = published == PassphraseChange.Published.Published
                    ? "Passphrase changed. Your other devices will ask for it too."
                    : PassphraseChange.NoticeFor(published);
                Busy = false;
            });
            return null;
        }
        catch (ThrottledException ex)
        {
            Apply(() => Busy = false);
            return $"Too many tries. Wait {Math.Max(1, ex.RetryAfterMs / 1000)} s.";
        }
        catch (UnlockFailedException)
        {
            Apply(() => Busy = false);
            return "That is not your current passphrase.";
        }
        catch (PassphraseChangeRefusedException ex)
        {
            Apply(() => Busy = false);
            return ex.Message;
        }
        catch (PassphraseChangeHalfDoneException ex)
        {
            Apply(() =>
            {
                // Which notice appears depends on whether other devices already received the new
                // passphrase.
                Warning = PassphraseChange.NoticeFor(ex.OtherDevicesKnows ? PassphraseChange.Published.Published : PassphraseChange.Published.DidNotReach);
                Busy = false;
            });
            return null;
        }
        catch (PasswordApiException ex) when (ex.StatusCode == 409)
        {
            Apply(() => Busy = false);
            return "Your account's vault changed while this was being saved, so nothing was changed. Try again.";
        }
        catch (Exception ex)
        {
            Apply(() => Busy = false);
            return $"Nothing was changed. {ex.Message}";
        }
        finally
        {
            Array.Clear(cur);
            Array.Clear(nxt);
        }
    }

    /// <summary>
    /// The new Emergency Kit a recovery produced, or null.
    /// </summary>
    public string? RecoveryNewKit => _recovered?.NewEmergencyKit;

    /// <summary>
    /// Sets the recovered vault up on this PC under a new passphrase, keeping every login, and
    /// publishes it when this PC can.
    /// </summary>
    /// <returns>An error message, or null on success.</returns>
    public async Task<string?> FinishRecoveryAsync(string? next, string repeat)
    {
        RecoveredVault? recovered = _recovered;
        if (recovered is null)
            return "Start again: the recovery code is no longer held here.";
        if (next != repeat)
            return "The new passphrases do not match.";
        if (PassphraseScoring.Score(next) == PassphraseStrength.TooShort)
            return "Use at least 10 characters for the new passphrase.";

        bool publish = RecoveryCanPublish;
        // Read now, because CancelRecovery below disposes the recovered vault before the notice is
        // built.
        bool minted = recovered.SecretKeyMinted;

        SetBusy(true);
        char[] nxt = next.ToCharArray();
        try
        {
            PassphraseChange.Published published = await VaultWorkAsync(async () =>
                await VaultSyncService.AdoptRecoveryAsync(
                    _vault, recovered, nxt, publish ? VaultForAccount() : null).ConfigureAwait(false)).ConfigureAwait(false);
            // Dropped only after success. A refusal keeps the recovery held so the user can try
            // another passphrase; a half-done recovery drops it, since it cannot be retried.
            CancelRecovery();
            // Worked out before the UI update, and only when a new Secret Key was minted.
            string? noDeviceCopy = minted ? DeviceSecretKeyMissingNotice() : null;
            VaultLists lists = await ReadListsAsync().ConfigureAwait(false);
            Apply(() =>
            {
                // Any Secret Key still pending from setup is wiped, since the recovery set the
                // key.
                _pendingSecretKey?.Wipe();
                _pendingSecretKey = null;
                SetEntries(lists);
                View = AppView.List;
                NeedsTypedSecretKey = false;
                EnteringSecretKey = false;
                KitConfirming = false;
                KitSaved = false;
                EmergencyKitText = null;
                _rewrapped = null;
                SyncNotIncluded = false;
                Notice = JoinNotices(
                    minted
                        ? "Your vault is on this PC, open with its new passphrase and the Secret Key shown above, which your MelveLia account now uses too. Your other devices will ask for both. Your recovery code still works, but it has now been typed on this PC: replace it in Settings › General › Recovery code."
                        : "Your vault is on this PC, open with its new passphrase and your existing Secret Key. Your other devices will ask for both. Your recovery code still works, but it has now been typed on this PC: replace it in Settings › General › Recovery code.",
                    noDeviceCopy + RecoveryTail(published));
                Error = null;
                Busy = false;
                // Counts as a fresh sync, so the display shows it and the next automatic pull is
                // timed from now. The display uses local time; the pull timer uses UTC.
                LastSyncedAt = DateTimeOffset.Now;
                _lastAutoPull = DateTimeOffset.UtcNow;
            });
            SyncSoon();
            return null;
        }
        catch (RecoveryRefusedException ex)
        {
            Apply(() => Busy = false);
            return ex.Message;
        }
        catch (RecoveryHalfDoneException ex)
        {
            CancelRecovery();
            Apply(() =>
            {
                Error = ex.Message;
                Busy = false;
            });
            return ex.Message;
        }
        catch (PasswordApiException ex) when (ex.StatusCode == 409)
        {
            Apply(() => Busy = false);
            return "Your account's vault changed while this was being saved, so nothing was changed. Try again.";
        }
        catch (Exception ex)
        {
            Apply(() => Busy = false);
            return $"Nothing was changed. {ex.Message}";
        }
        finally
        {
            Array.Clear(nxt);
        }
    }

    /// <summary>Drops a recovery that is being set up, and anything it was holding.</summary>
    public void CancelRecovery()
    {
        _recovered?.Dispose();
        _recovered = null;
        _recoveryCounts = null;
    }

    /// <summary>What adopting the recovery will bring, while one is in progress.</summary>
    public AdoptCounts? RecoveryCounts => _recovered is not null ? _recoveryCounts : null;

    /// <summary>
    /// Sets the recovered vault up on this PC under a new passphrase, with the counts that were
    /// shown, and returns to the list.
    /// </summary>
    /// <returns>An error message, or null on success.</returns>
    public async Task<string?> FinishAccountRecoveryAsync(string? next, string repeat)
    {
        // Both the recovery and the counts shown to the user must still be held; adopting uses
        // exactly the counts that were shown.
        if (_recovered is not { } recovered || _recoveryCounts is not { } shown)
            return "Start again: the recovery code is no longer held here.";
        if (next != repeat)
            return "The new passphrases do not match.";
        if (PassphraseScoring.Score(next) == PassphraseStrength.TooShort)
            return "Use at least 10 characters for the new passphrase.";

        SetBusy(true);
        var nxt = next.ToCharArray();
        // Set only once the vault has been adopted. A failure after that, such as reading the
        // lists, must not claim "Nothing was changed", which the general catch relies on.
        bool adopted = false;
        try
        {
            await VaultWorkAsync(async () =>
            {
                // Wrapped inside the serialized work, so it runs off the UI thread and never
                // alongside other vault work.
                SyncKeyring rewrapped = _vault.WrapRecovered(recovered, nxt);
                await VaultSyncService.RecoverOntoThisPcAsync(_vault, recovered, rewrapped, shown).ConfigureAwait(false);
                return 0;
            }).ConfigureAwait(false);
            adopted = true;
            CancelRecovery();

            // An account recovery always comes with a Secret Key, so this is asked
            // unconditionally, unlike FinishRecoveryAsync.
            string? noDeviceCopy = DeviceSecretKeyMissingNotice();
            VaultLists lists = await ReadListsAsync().ConfigureAwait(false);
            Apply(() =>
            {
                _pendingSecretKey?.Wipe();
                _pendingSecretKey = null;
                SetEntries(lists);
                View = AppView.List;
                NeedsTypedSecretKey = false;
                EnteringSecretKey = false;
                KitConfirming = false;
                KitSaved = false;
                EmergencyKitText = null;
                _rewrapped = null;
                SyncNotIncluded = false;
                Notice = JoinNotices(
                    "Your vault is on this PC, open with its new passphrase and Secret Key, which your MelveLia account now uses too. Your other devices will ask for both. Your recovery code still works, but it has now been typed on this PC: replace it in Settings › General › Recovery code.",
                    noDeviceCopy);
                Error = null;
                Busy = false;
                LastSyncedAt = DateTimeOffset.Now;
                _lastAutoPull = DateTimeOffset.UtcNow;
            });
            return null;
        }
        catch (RecoveryRefusedException ex)
        {
            Apply(() => Busy = false);
            return ex.Message;
        }
        catch (RecoveryHalfDoneException ex)
        {
            // A half-done recovery cannot be resumed, so the recovery is dropped and the message
            // is shown as an error as well as returned.
            CancelRecovery();
            Apply(() =>
            {
                Error = ex.Message;
                Busy = false;
            });
            return ex.Message;
        }
        catch (PasswordApiException ex) when (ex.StatusCode == 409)
        {
            Apply(() => Busy = false);
            return "Your account's vault changed while this was being saved, so nothing was changed. Try again.";
        }
        catch (Exception ex)
        {
            Apply(() => Busy = false);
            // After adoption, the vault did change, so the "Nothing was changed" prefix would be
            // false.
            return adopted ? ex.Message : $"Nothing was changed. {ex.Message}";
        }
        finally
        {
            Array.Clear(nxt);
        }
    }

    /// <summary>Copies the new emergency kit a recovery produced.</summary>
    public void CopyRecoveryKit()
    {
        string? text = RecoveryNewKit;
        if (text is not null)
            CopyThenNotice("emergency kit", text, "Emergency kit copied", "write it down before it clears");
    }

    /// <summary>Whether a recovery can publish what it sets up: connected, origin allowed, and sync included.</summary>
    private bool RecoveryCanPublish => SyncConnected && SyncOriginAllowed && !SyncNotIncluded;

    /// <summary>
    /// What a deletion pull held back, so the user decides what happens to it.
    /// </summary>
    private static string DescribeHeldDeletes(int count) =>
        (count == 1
            ? "1 login the last sync knew is missing from this PC, and nobody deleted it here."
            : $"{count} logins the last sync knew are missing from this PC, and nobody deleted them here.") +
        $" The account and your other devices still have {(count == 1 ? "it" : "them")}. Review it in Settings, under Sync.";

    /// <summary>
    /// What a save let another copy overrule.
    /// </summary>
    private static string DescribeMerge(EditSave save)
    {
        var words = "";
        if (save.TookTheirs.Count > 0)
            words += $" Kept the newer {string.Join(", ", save.TookTheirs)} another device saved while this was open.";
        if (save.Replaced is not null)
            words += SyncNoticeWords.ReplacedToBin(save.Replaced.Title);
        return words;
    }

    /// <summary>
    /// What a sync moved to the recycle bin on this PC because the account no longer has it.
    /// </summary>
    private static string DescribeDropped(int count)
    {
        var what = count == 1
            ? "1 login is no longer in the MelveLia account, so it moved to the recycle bin on this PC."
            : $"{count} logins are no longer in the MelveLia account, so they moved to the recycle bin on this PC.";
        return what + $" Restore {(count == 1 ? "it" : "them")} from the bin if that was not meant to happen.";
    }

    private static string DescribeImported(int count) => count == 1
        ? "1 login came in from the MelveLia account."
        : $"{count} logins came in from the MelveLia account.";

    /// <summary>
    /// What a sync kept beside a login as conflict copies. Names the login when there is one copy.
    /// </summary>
    private string DescribeConflictCopies(IReadOnlyList<LoginEntry> copies)
    {
        // The login is named only for a single copy. If its original is not loaded, the title is
        // null.
        var title = copies.Count == 1
            ? Entries.FirstOrDefault(e => e.Id == copies[0].ConflictOfId)?.ListLabel()
            : null;
        return SyncNoticeWords.ConflictCopies(copies.Count, title);
    }

    /// <summary>
    /// What a sync reports when logins deleted permanently elsewhere were kept in the recycle bin here.
    /// </summary>
    private static string DescribeResurrected(IReadOnlyList<LoginEntry> resurrected) => resurrected.Count == 1
        ? $"\"{resurrected[0].ListLabel()}\" was deleted permanently on the other PC, but you had unsaved changes, so it is in the recycle bin."
        : $"{resurrected.Count} logins were deleted permanently on the other PC, but you had unsaved changes, so they are in the recycle bin.";

    /// <summary>What a sync kept in the recycle bin instead of dying.</summary>
    internal static string DescribeTakenBack(IReadOnlyList<LoginEntry> takenBack) => takenBack.Count == 1
        ? $"You deleted \"{takenBack[0].ListLabel()}\" permanently, but another device had changed it since, so it is in the recycle bin."
        : $"You deleted {takenBack.Count} logins permanently, but another device had changed them since, so they are in the recycle bin.";

    /// <summary>Looks a login up in what is loaded.</summary>
    private bool TryGet(string id, out LoginEntry? entry)
    {
        entry = Entries.FirstOrDefault(e => e.Id == id);
        return entry is not null;
    }

    /// <summary>
    /// Puts the value on the clipboard and, once it is there, raises the notice and notes the
    /// login as used. Shows an error when the clipboard could not be written.
    /// </summary>
    private void CopyThenNotice(string label, string value, string what, string title, string? usedId = null)
    {
        // The notice and the usage mark follow only a successful copy. Copy returning false is
        // treated as the clipboard being held by another app.
        if (_clipboard.Copy(label, value))
        {
            RaiseCopied(what, title);
            if (usedId is not null)
                NoteUsed(usedId);
        }
        else
        {
            SetError("Another app is holding the clipboard. Try the copy again.");
        }
    }

    /// <summary>Raises the dismissible "Copied" notice, on the UI thread.</summary>
    private void RaiseCopied(string what, string title)
    {
        // The notice lasts as long as the clipboard guard keeps the value.
        var notice = new CopyNotice(what, title, TimeSpan.FromMilliseconds(ClipboardGuard.TimeoutMs));
        if (_ui.HasThreadAccess)
            Copied();
        else
            _ui.TryEnqueue(Copied);

        void Copied()
        {
            CopiedUp = notice;
            Raise();
        }
    }

    /// <summary>What to say that this PC kept no copy of the Secret Key.</summary>
    private string? DeviceSecretKeyMissingNotice()
    {
        // Nothing to say when the vault uses no Secret Key or this PC already holds its own copy.
        if (!_vault.HasSecretKey || _vault.HasDeviceSecretKey)
            return null;
        string why = _keystore.Settings.UseWindowsHello
            ? " Windows Hello did not confirm it was you, so there was nothing to lock it with."
            : "";
        return $"This PC did not keep its own copy of the Secret Key.{why} Your logins are safe and nothing was lost, but the next unlock on this PC will ask for the Secret Key from your emergency kit.";
    }

    /// <summary>Joins notices, in order, skipping the empty ones.</summary>
    private static string? JoinNotices(params string?[] parts)
    {
        // Null and empty parts are both skipped. All empty gives null, not an empty string.
        string[] kept = [.. parts.Where(p => !string.IsNullOrEmpty(p))];
        return kept.Length == 0 ? null : string.Join(" ", kept);
    }

    /// <summary>Shows and returns an error.</summary>
    private string SetError(string message)
    {
        Error = message;
        Raise();
        return message;
    }

    /// <summary>Clears the error and shows work in progress.</summary>
    private void SetBusy(bool busy)
    {
        Busy = busy;
        // Only going busy clears the error; SetBusy(false) leaves any error showing.
        if (busy)
            Error = null;
        Raise();
    }

    /// <summary>
    /// Runs blocking work off the UI thread, one at a time.
    /// </summary>
    private async Task<T> VaultWorkAsync<T>(Func<Task<T>> work)
    {
        // One vault operation at a time. Task.Run keeps the blocking work off the UI thread. The
        // slot is released in finally, so a throwing operation does not block later ones.
        await _work.WaitAsync().ConfigureAwait(false);
        try
        {
            return await Task.Run(work).ConfigureAwait(false);
        }
        finally
        {
            _work.Release();
        }
    }

    /// <summary>
    /// Locks the vault, waiting at most the budget for a destroy in progress to let go, and
    /// locking it anyway once the budget runs out.
    /// </summary>
    private void WipeKeyRespectingDestroy(TimeSpan budget)
    {
        // Waits at most the budget for a destroy to finish, then locks anyway. Exit only runs when
        // the gate was actually taken, because Monitor.Exit throws if this thread does not hold
        // it.
        bool held = Monitor.TryEnter(_destroyGate, budget);
        try
        {
            _vault.Lock();
        }
        finally
        {
            if (held)
                Monitor.Exit(_destroyGate);
        }
    }

    /// <summary>Runs the action on the UI thread, and only while the vault is still unlocked.</summary>
    private void ApplyIfUnlocked(Action action) => Apply(() =>
    {
        // Checked when the queued action runs, not when it is queued, so a lock in between drops
        // the action.
        if (!_vault.IsUnlocked)
            return;
        action();
    });

    /// <summary>Runs the action on the UI thread and raises the state change.</summary>
    private void Apply(Action action)
    {
        // On the UI thread the action and the raise run inline. Otherwise they are queued, and if
        // the queue refuses them they are dropped.
        if (_ui.HasThreadAccess)
        {
            action();
            Raise();
        }
        else
        {
            _ui.TryEnqueue(() =>
            {
                action();
                Raise();
            });
        }
    }

    /// <summary>
    /// Asks on the UI thread and returns the answer. The answer is false when the UI queue takes
    /// nothing more.
    /// </summary>
    /// <param name="ask">What to ask, given the counts.</param>
    private Task<bool> AskOnUiAsync(Func<AdoptCounts, Task<bool>> ask, AdoptCounts counts)
    {
        if (_ui.HasThreadAccess)
            return ask(counts);

        // Continuations run asynchronously so the caller awaiting the answer does not resume
        // inline on the UI thread inside the queued callback.
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Nothing is pumping the UI queue while the window is being torn down, so ask nothing then.
        if (!_ui.TryEnqueue(async () =>
        {
            // Exceptions from the question reach the caller through the task instead of being lost
            // on the UI queue.
            try { answer.TrySetResult(await ask(counts).ConfigureAwait(true)); }
            catch (Exception ex) { answer.TrySetException(ex); }
        }))
            answer.TrySetResult(false);
        return answer.Task;
    }

    /// <summary>Raises the state change, on the UI thread.</summary>
    private void Raise()
    {
        void Fire() => StateChanged?.Invoke(this, EventArgs.Empty);
        if (_ui.HasThreadAccess)
            Fire();
        else
            _ui.TryEnqueue(Fire);
    }

    /// <summary>
    /// The opened files beside the vault. Resolved per call rather than once.
    /// </summary>
    private OpenedFiles Opened => new(VaultPaths.DirectoryPath);

    /// <summary>
    /// The file sync for the vault's folder.
    /// </summary>
    private static LoginFileSync? FileSync() => VaultSyncService.FileSync(VaultPaths.DirectoryPath);

    /// <summary>
    /// The open vault, for reading a picked file; null once it is locked.
    /// </summary>
    internal PasswordVault? VaultForFiles() => _vault.IsUnlocked ? _vault : null;

    /// <summary>Shows an error line.</summary>
    public void ShowError(string message)
    {
        Error = message;
        Raise();
    }

    // --- files -----------------------------------------------------------------

    /// <summary>
    /// The files shown under an entry, each flagged for where it is: not yet here, here, or
    /// queued to go. Nothing is opened here.
    /// </summary>
    public IReadOnlyList<LoginFileRow> FileRows(LoginEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        LoginFileStore store = VaultSyncService.FileStore(VaultPaths.DirectoryPath);
        // Ids with an upload still queued are flagged as about to go.
        HashSet<string> pending = [.. FileSync().Ledger().Uploads.Select(u => u.Id)];
        return LoginFileRow.For(entry.ExtrasJson, pending, VaultSyncService.MissingFileIds, store.Has);
    }

    /// <summary>
    /// Whether a file may be added to a given entry.
    /// </summary>
    public static bool CanAddFile(LoginEntry? entry) =>
        entry is { IsDeleted: false } &&
        LoginFileSync.CheckAdd(entry.ExtrasJson, 0) is null;
}
