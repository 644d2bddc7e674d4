using MelveLia.Crypto;
using MelveLia.App.Sync;

namespace MelveLia.App.Vault;

// Session control: creating and unlocking the vault, Windows Hello, locking, and the
// settings, organize and import views. Engine calls run off the UI thread; their results
// reach the controller through Apply.
public sealed partial class VaultController
{
    public void PrepareCreateKit()
    {
        // A repeated prepare wipes the earlier key first, so at most one pending key is held.
        if (_pendingSecretKey is not null) _pendingSecretKey.Wipe();
        _pendingSecretKey = SecretKeyKit.Generate();
        KitConfirming = false;
        KitSaved = false;
        EmergencyKitText = null;
    }

    // Null on success; advancing to the emergency kit needs both fields to agree.
    public string? ContinueToKit(string passphrase, string repeat)
    {
        // Matching is checked before strength, so a mismatch is reported even when both are too
        // short.
        if (passphrase != repeat) return SetError("Passphrases do not match.");
        if (PassphraseScoring.Score(passphrase) == PassphraseStrength.TooShort)
            return SetError("Use at least 10 characters. This is not your MelveLia login.");
        if (_pendingSecretKey is null) return SetError("Secret Key was not prepared.");

        KitConfirming = true;
        KitSaved = false;
        // The kit text comes from the pending key. KitSaved is reset so every shown kit must be
        // confirmed as saved again.
        EmergencyKitText = SecretKeyKit.Format(_pendingSecretKey);
        Error = null;
        Raise();
        return null;
    }

    public void BackFromKit()
    {
        KitConfirming = false;
        KitSaved = false;
        EmergencyKitText = null;
        Error = null;
        Raise();
    }

    public void SetKitSaved(bool saved)
    {
        if (KitSaved == saved) return;
        KitSaved = saved;
        Error = null;
        Raise();
    }

    public async Task CreateVaultAsync(string passphrase)
    {
        // Ignored unless the kit step is showing.
        if (!KitConfirming) return;
        if (!KitSaved)
        {
            SetError("Save the emergency kit first.");
            return;
        }
        var sk = _pendingSecretKey;
        if (sk is null)
        {
            SetError("Secret Key was not prepared.");
            return;
        }

        SetBusy(true);
        try
        {
            // The passphrase copy is cleared whether or not create succeeds.
            var chars = passphrase.ToCharArray();
            try
            {
                // Task.Run keeps CreateAsync off the UI thread. The catch below clears the char
                // copy.
                await Task.Run(() => _vault.CreateAsync(chars, sk)).ConfigureAwait(false);
            }
            finally
            {
                Array.Clear(chars);
            }
            // The key is wiped only after create succeeded. On failure it stays pending, so the
            // kit already shown still matches on a retry.
            sk.Wipe();
            _pendingSecretKey = null;

            var noDeviceCopy = DeviceSecretKeyMissingNotice();
            var lists = await ReadListsAsync().ConfigureAwait(false);
            Apply(() =>
            {
                SetEntries(lists);
                View = AppView.List;
                KitConfirming = false;
                KitSaved = false;
                EmergencyKitText = null;
                // The count is the live list just read: 5 entries reads "Vault created. 5 sample
                // logins are ready."
                Notice = JoinNotices($"Vault created. {lists.Live.Count} sample logins are ready.", noDeviceCopy);
                Error = null;
                Busy = false;
            });

            // Full, not steady: a fresh vault seals the generated sample logins, and the first
            // write should be a complete picture.
            SyncSoon(null, null, PullMode.Full);
        }
        catch (Exception ex)
        {
            Apply(() => { Error = ex.Message; Busy = false; });
        }
    }

    public void BeginSecretKey()
    {
        if (EnteringSecretKey) return;
        EnteringSecretKey = true;
        Error = null;
        Raise();
    }

    public void BackFromSecretKey()
    {
        if (!EnteringSecretKey) return;
        EnteringSecretKey = false;
        Error = null;
        Raise();
    }

    // Neither connected to sync nor holding a sync state file.
    private bool LocalOnlyVault => !SyncConnected && !File.Exists(VaultPaths.SyncStateFile);

    // Whether this unlock should upgrade the keyring to a dkp2 wrap: a local-only vault
    // always, a connected one only when sync can be attempted. A failed check is logged and
    // asked again at the next unlock.
    private bool WantsDkp2Keyring()
    {
        try
        {
            // NeedsKeyringUpgrade is asked first, so the sync conditions only matter for a vault
            // that needs it.
            return _vault.NeedsKeyringUpgrade && (LocalOnlyVault || (CanAttemptSync && !SyncNotIncluded));
        }
        catch (Exception ex)
        {
            VaultSyncService.LogDkp2(
                $"keyring: not checked, to try at the next unlock: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    // Run after a good unlock. Upgrades an old keyring to a dkp2 wrap -- for a local-only
    // vault on this PC alone, otherwise through the account's passphrase change, taking the
    // account's keyring when another device got there first. A local-only vault also has its
    // items resealed. Best effort, and logged: a failure is retried at the next unlock.
    private async Task UpgradeToDkp2Async(char[]? passphrase)
    {
        // Captured once: the reseal test below needs it again after the async work.
        var localOnly = LocalOnlyVault;
        // With no passphrase there is no keyring step, but a local-only vault is still resealed
        // below.
        if (passphrase is not null)
        {
            try
            {
                var result = await VaultWorkAsync(async () =>
                {
                    var upgrade = await _vault.PrepareUpgradedKeyringAsync(passphrase).ConfigureAwait(false);
                    if (localOnly)
                    {
                        await _vault.UseOwnKeyringAsync(upgrade).ConfigureAwait(false);
                        return (Means: upgrade.KdfSpec.Describe() + " with a dkp2 wrap, this PC only",
                            FromAccount: false);
                    }
                    // One timeout covers the change and, if that is refused, the fetch and take of
                    // the account keyring.
                    using var timeout = new CancellationTokenSource(Dkp2KeyringTimeout);
                    try
                    {
                        await VaultSyncService.ChangePassphraseAsync(_vault, upgrade, timeout.Token)
                            .ConfigureAwait(false);
                        return (Means: upgrade.KdfSpec.Describe() + " with a dkp2 wrap, account and this PC",
                            FromAccount: false);
                    }
                    catch (PassphraseChangeRefusedException)
                    {
                        // Another device changed the account's keyring first: take that one if
                        // this passphrase opens it.
                        var account = await VaultSyncService.AccountKeyringAsync(timeout.Token).ConfigureAwait(false);
                        if (account is not null
                            && await VaultSyncService.TakeUpgradedKeyringAsync(
                                _vault, passphrase, account, timeout.Token).ConfigureAwait(false))
                        {
                            return (Means: account.KdfSpec.Describe() + " with a dkp2 wrap," +
                                " the account's, from another device", FromAccount: true);
                        }
                        // Rethrown when the account has no keyring or this passphrase does not
                        // open it. The outer catch logs it for the next unlock.
                        throw;
                    }
                }).ConfigureAwait(false);
                // Taking the account's keyring makes the last-seen rewrap stale, as after an
                // adopting unlock.
                if (result.FromAccount) Apply(() => { _rewrapped = null; });
                VaultSyncService.LogDkp2($"keyring: now {result.Means}");
            }
            catch (Exception ex)
            {
                VaultSyncService.LogDkp2(
                    $"keyring: not upgraded, to try at the next unlock: {ex.GetType().Name}: {ex.Message}");
            }
        }
        // The reseal runs only for a local-only vault, and runs even when the keyring step failed
        // or was skipped.
        if (!localOnly) return;
        try
        {
            var resealed = await VaultWorkAsync(() => _vault.ResealLocallyAsync()).ConfigureAwait(false);
            if (resealed > 0) VaultSyncService.LogDkp2($"items: {resealed} re-sealed as dkp2, this PC only");
        }
        catch (Exception ex)
        {
            VaultSyncService.LogDkp2(
                $"items: not re-sealed, to try at the next unlock: {ex.GetType().Name}: {ex.Message}");
        }
    }

    public async Task<bool> UnlockAsync(string passphrase, string? secretKeyText)
    {
        if (Busy) return false;
        // Rejected before anything runs, with the fields still filled in.
        if (NeedsTypedSecretKey && !EnteringSecretKey)
        {
            // On the first submit with a Secret Key needed, a filled passphrase only moves to the
            // key step, without unlocking.
            if (string.IsNullOrEmpty(passphrase)) { SetError("Enter the vault passphrase."); return false; }
            BeginSecretKey();
            return false;
        }
        if (EnteringSecretKey && string.IsNullOrEmpty(passphrase))
        {
            SetError("Enter the vault passphrase as well. The Secret Key does not replace it.");
            return false;
        }
        // NeedsTypedSecretKey can be false while EnteringSecretKey is true, after the mismatch
        // message below. The key field may then be empty.
        if (EnteringSecretKey && NeedsTypedSecretKey && string.IsNullOrWhiteSpace(secretKeyText))
        {
            SetError("Enter the Secret Key from your emergency kit.");
            return false;
        }

        // A whitespace-only key is passed as null, the same as no typed key.
        if (string.IsNullOrWhiteSpace(secretKeyText)) secretKeyText = null;
        SetBusy(true);
        // Captured before the unlock resets these flags, for the failure message below.
        var typed = EnteringSecretKey;
        var neededSk = NeedsTypedSecretKey;
        // A copy of the passphrase for the dkp2 upgrade, taken only when it is wanted and
        // wiped in the finally on any path.
        char[]? forDkp2 = null;
        try
        {
            try
            {
                var chars = passphrase.ToCharArray();
                // The account keyring the unlock may try when this PC's own wrap does not open.
                var changedElsewhere = ChangedElsewhere();
                UnlockOutcome outcome;
                try
                {
                    outcome = await Task.Run(async () =>
                    {
                        var opened = await _vault.UnlockAsync(chars, secretKeyText, changedElsewhere)
                            .ConfigureAwait(false);
                        // An adopted account keyring replaced this PC's wrap: tell sync in the
                        // same step as the open.
                        if (opened?.Adopted is { } account && opened.ReplacedWrap is { } replaced)
                        {
                            // Runs only when the open adopted the account's keyring and replaced
                            // this PC's wrap.
                            await VaultSyncService.AdoptedAtUnlockAsync(_vault, replaced, account.WrappedDek)
                                .ConfigureAwait(false);
                        }
                        // Runs in the same task as the open, before the lists are read.
                        if (!_vault.LocalStateTrusted)
                            await VaultSyncService.DisarmCheckpointAtUntrustedUnlockAsync(_vault)
                                .ConfigureAwait(false);
                        // Checked while chars still holds the passphrase. The clone is the only
                        // copy that outlives the finally below.
                        if (WantsDkp2Keyring()) forDkp2 = (char[])chars.Clone();
                        return opened;
                    }).ConfigureAwait(false);
                }
                finally
                {
                    // Cleared whether or not the unlock threw.
                    Array.Clear(chars);
                }

                var noDeviceCopy = DeviceSecretKeyMissingNotice();
                var lists = await ReadListsAsync().ConfigureAwait(false);
                Apply(() =>
                {
                    SetEntries(lists);
                    View = AppView.List;
                    NeedsTypedSecretKey = false;
                    EnteringSecretKey = false;
                    // The file now holds the account's key.
                    if (outcome.Adopted is not null) _rewrapped = null;
                    Notice = JoinNotices(
                        !_vault.LocalStateTrusted
                            ? "This vault file was changed by something other than MelveLia. " +
                              "Your logins are intact and unread (they are sealed individually), " +
                              "but the list of them is being rebuilt from the server, and nothing " +
                              "will be deleted until it has."
                            : null,
                        outcome.Adopted is null ? null
                            : "Your vault passphrase was changed on another device, and this PC " +
                              "now uses the new one. Your old passphrase no longer opens it.",
                        noDeviceCopy);
                    Error = null;
                    Busy = false;
                });
                // Both run after the page is applied, so the list shows first. Pins are migrated
                // before the keyring upgrade, and sync comes last.
                await MigratePinsAsync(lists).ConfigureAwait(false);
                await UpgradeToDkp2Async(forDkp2).ConfigureAwait(false);

                // Full, not steady.
                SyncSoon(null, null, PullMode.Full);
                return true;
            }
            catch (ThrottledException th)
            {
                // Whole seconds, at least one: 2500 ms gives 2s, and 300 ms gives 1s.
                var secs = Math.Max(1, th.RetryAfterMs / 1000);
                Apply(() => { Error = $"Too many tries. Wait {secs}s. The store was not wiped."; Busy = false; });
            }
            catch (UnlockFailedException ex)
            {
                Apply(() =>
                {
                    // These branches depend on the exact wording of the exception messages.
                    if (ex.Message.Contains("secret key required", StringComparison.Ordinal))
                    {
                        NeedsTypedSecretKey = true;
                        EnteringSecretKey = true;
                        Error = "Enter the Secret Key from your emergency kit.";
                    }
                    else if (string.Equals(ex.Message,
                        "wrong passphrase, or the Secret Key saved on this PC is not this vault's. Enter the Secret Key from your emergency kit to tell which.",
                        StringComparison.Ordinal))
                    {
                        // The saved Secret Key may be another vault's: ask for the typed one.
                        EnteringSecretKey = true;
                        Error = "That did not open the vault. Check the passphrase first: if you changed it recently, it is the new one that opens this vault. If you are sure it is right, the Secret Key saved on this PC may not be this vault's. Type the one from your emergency kit below. It is used instead of the saved copy, and replaces it if it works.";
                    }
                    else
                    {
                        Error = typed || neededSk ? "Wrong passphrase or Secret Key." : "Wrong passphrase.";
                    }
                    Busy = false;
                });
            }
            catch (Exception ex)
            {
                Apply(() => { Error = ex.Message; Busy = false; });
            }
            // No sync after a failed unlock: it holds no key.
            return false;
        }
        finally
        {
            // The dkp2 copy is wiped after the upgrade, or on any failure before it.
            if (forDkp2 is not null) Array.Clear(forDkp2);
        }
    }

    // The account keyring handed to the unlock: fetched from the account when recovery can
    // publish, otherwise the last one this window saw; null when the account missed this
    // PC's own last change.
    private Func<Task<SyncKeyring?>> ChangedElsewhere()
    {
        // Captured when the unlock starts. The returned callback runs later, inside the unlock.
        var lastSeen = _rewrapped;
        var canAsk = RecoveryCanPublish;
        var lastSynced = VaultSyncService.LastSyncedWrapUnverified();
        return async () =>
        {
            SyncKeyring? account;
            // With no way to ask the account, or when the fetch fails, the last keyring this
            // window saw is used.
            if (!canAsk) account = lastSeen;
            else
            {
                try
                {
                    using var timeout = new CancellationTokenSource(AccountKeyringTimeout);
                    account = await VaultSyncService.AccountKeyringAsync(timeout.Token).ConfigureAwait(false);
                }
                catch (Exception) { account = lastSeen; }
            }
            return account is not null
                && PasswordSyncPlanner.AccountMissedOwnChange(lastSynced, account)
                    ? null
                    : account;
        };
    }

    public async Task<string?> SetWindowsHelloAsync(bool on)
    {
        if (!_vault.IsUnlocked)
        {
            return SetError("Unlock the vault first. This re-wraps the Secret Key and needs it in memory.");
        }

        SetBusy(true);
        try
        {
            var error = await Task.Run(() =>
            {
                // Prepared before the setting changes: a failure leaves it as it was.
                var prepareError = _keystore.PrepareWindowsHello(on);
                if (prepareError is not null) return prepareError;

                // Saved before the rewrap, and put back to the other value if the rewrap throws or
                // leaves no device copy.
                _keystore.Settings.Save(on);
                try
                {
                    _vault.RewrapDeviceSecretKey();
                }
                catch (Exception ex)
                {
                    _keystore.Settings.Save(!on);
                    return ex.Message;
                }

                // The rewrap left this PC without its own copy of the Secret Key: put the
                // setting back and say so.
                if (_vault.HasSecretKey && !_vault.HasDeviceSecretKey)
                {
                    _keystore.Settings.Save(!on);
                    return "This PC no longer keeps its own copy of the Secret Key. Nothing is lost " +
                           "(your logins are untouched), but the next unlock will ask for the Secret " +
                           "Key from your emergency kit.";
                }

                // Windows Hello is forgotten only when turning it off, and only after every check
                // passed.
                if (!on) _keystore.ForgetWindowsHello();
                return null;
            }).ConfigureAwait(false);

            Apply(() => { Error = error; Busy = false; });
            return error;
        }
        catch (Exception ex)
        {
            Apply(() => { Error = ex.Message; Busy = false; });
            return ex.Message;
        }
    }

    // Leaves the unlocked state entirely: the vault is sealed and the Secret Key disposed.
    // The seal's own wipe checks expiry first, so a destroyed vault stays destroyed rather
    // than passing as sealed.
    public void Lock() => Lock(clipboardMustClearNow: false);

    // The shutdown path: the same sealing, with the clipboard cleared for shutdown and no
    // wait on the destroy gate. Everything else is the ordinary Lock, unchanged.
    public void Lock(bool clipboardMustClearNow)
    {
        SecretsOnScreen.HideAll();
        CancelImportPush();
        ImportState = null;
        // At shutdown the budget is zero, so nothing waits on the destroy gate.
        WipeKeyRespectingDestroy(clipboardMustClearNow ? TimeSpan.Zero : DestroyGateBudget);
        if (clipboardMustClearNow) _clipboard.ClearForShutdown(); else _clipboard.ClearNow();
        if (_pendingSecretKey is not null) _pendingSecretKey.Wipe();
        _pendingSecretKey = null;
        // Files carried into other apps this session are swept with it.
        SweepOpenedFiles();
        // The search and filter do not outlive the session.
        Filter = VaultListing.AfterLock();
        _breach.Forget(); // a later unlock checks fresh
        // Runs after the wipe and the filter reset, so the lists come back empty and Refilter uses
        // the post-lock filter.
        SetEntries(VaultLists.Empty);
        _organize.Clear(); // session-only, nothing asked of disk
        _lastUsed = null; // this session's store: nothing straddles a lock/unlock
        Busy = false;
        Editing = null;
        Error = null;
        Notice = null;
        Warning = null;
        PendingDropCount = null;
        PendingDeleteCount = null;
        CancelRecoveryCode();
        CancelRecovery();
        EnteringSecretKey = false;
        KitConfirming = false;
        View = AppView.Unlock;
        // Whether the next unlock needs the Secret Key typed.
        NeedsTypedSecretKey = _vault.NeedsTypedSecretKey();
        Raise();
    }

    // Opens the settings page on the named tab, if any, remembering where to come back to.
    public void OpenSettings(string? tab = null)
    {
        SettingsTab = tab;
        // The tab changes even when settings is already open. The return target is kept, so
        // settings never becomes its own back.
        if (View == AppView.Settings) return;
        _returnFromSettings = View;
        View = AppView.Settings;
        Error = null;
        Raise();
    }

    public void CloseSettings()
    {
        if (View != AppView.Settings) return;
        View = _returnFromSettings;
        Error = null;
        Raise();
    }

    // Only while unlocked. Opened from settings, its back goes where settings would have gone.
    public void OpenOrganize()
    {
        if (!Unlocked || View == AppView.Organize) return;
        // Opened from settings, this skips settings and goes back to the page settings came from.
        _returnFromOrganize = View == AppView.Settings ? _returnFromSettings : View;
        View = AppView.Organize;
        Error = null;
        Raise();
    }

    public void CloseOrganize()
    {
        if (View != AppView.Organize) return;
        View = _returnFromOrganize;
        Error = null;
        Raise();
    }

    // The import page, only from an unlocked vault: a locked window has no destination to
    // write to.
    public void OpenImport()
    {
        if (!Unlocked)
        {
            SetError("Unlock the vault before importing.");
            return;
        }
        if (View == AppView.Import) return;
        _returnFromImport = View;
        View = AppView.Import;
        ImportState = null;
        Error = null;
        Notice = null;
        Raise();
    }

    // Going back cancels any push still running.
    public void CloseImport()
    {
        if (View != AppView.Import) return;
        CancelImportPush();
        View = _returnFromImport;
        ImportState = null;
        Error = null;
        Raise();
    }

    // Shown before the file is parsed.
    public void BeginImportReading(string fileName)
    {
        ImportState = ImportProgress.Reading(fileName);
        Error = null;
        Raise();
    }

    public void ClearImportProgress()
    {
        if (ImportState is null) return;
        ImportState = null;
        Raise();
    }

    public void CancelImportPush()
    {
        // Cancel can meet a source already disposed. That exception is swallowed so Lock and
        // CloseImport do not fail here.
        try { _importPush?.Cancel(); } catch (ObjectDisposedException) { }
    }

    // Cancels whatever connect wait is running.
    public void CancelConnectWait()
    {
        try { _connectWait?.Cancel(); } catch (ObjectDisposedException) { }
        Raise();
    }
}
