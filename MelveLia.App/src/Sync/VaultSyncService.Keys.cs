using MelveLia.App.Vault;
using MelveLia.Crypto;

namespace MelveLia.App.Sync;

/// <summary>What adopting the account's vault left: its items, the Secret Key it was opened with (the caller
/// wipes it; null when the typed one could not be read back), and the unused items, null until Organize works
/// them out for the adopted items.</summary>
public sealed record AdoptedVault(IReadOnlyList<LoginEntry> Items, byte[]? DeviceSecretKey,
    IReadOnlyList<UnusedItem>? Unused = null)
{
    /// <summary>
    /// Read-only exactly when the typed Secret Key could not be parsed back.
    /// </summary>
    public bool ReadOnly => DeviceSecretKey is null;
}

// The keyring's side of the account: passphrase changes, adoption and recovery.
public static partial class VaultSyncService
{
    /// <summary>The account's keyring, or null when it holds none.</summary>
    public static async Task<SyncKeyring?> AccountKeyringAsync(CancellationToken ct)
    {
        using var account = await OpenAccountAsync(ct).ConfigureAwait(false);
        return (await account.SendAsync(c => account.Api.GetKeyringAsync(c), ct).ConfigureAwait(false))?.ToSync();
    }

    /// <summary>Publishes <paramref name="upgrade"/>, a keyring of this vault, over the account's, then keeps
    /// it here. Refused when the account's keyring is not this PC's.</summary>
    /// <exception cref="PassphraseChangeRefusedException">Another device changed the account's keyring first.</exception>
    public static async Task ChangePassphraseAsync(PasswordVault vault, SyncKeyring upgrade, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(upgrade);
        var mine = vault.ExportSyncBundle().Keyring;
        await PublishKeyringAsync(upgrade, ct, remote =>
        {
            // An account with no keyring is accepted. A rewrapped or different one is refused
            // before anything is written.
            if (remote is not null && PasswordSyncPlanner.Match(mine, remote.ToSync()) != VaultMatch.Same)
                throw new PassphraseChangeRefusedException(
                    "Your passphrase was changed on another device. Enter the new one under Sync first, then try again.");
        }).ConfigureAwait(false);
        // The account is written before this PC, so an error here leaves the account holding the
        // upgrade.
        await vault.UseOwnKeyringAsync(upgrade).ConfigureAwait(false);
    }

    /// <summary>Takes the account's keyring another device upgraded, when <paramref name="passphrase"/> opens it.</summary>
    public static async Task<bool> TakeUpgradedKeyringAsync(PasswordVault vault, char[] passphrase, SyncKeyring account,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(vault);
        // The token is checked only here; the take itself cannot be cancelled.
        ct.ThrowIfCancellationRequested();
        // On false nothing is changed, and the wrap is noted only after the take succeeds.
        if (!await vault.TakeAccountKeyringAsync(passphrase, account).ConfigureAwait(false)) return false;
        NoteSyncedWrap(account.WrappedDek);
        return true;
    }

    /// <summary>Puts the passphrase changed on another device to work here.</summary>
    /// <exception cref="UnlockFailedException">The passphrase (or Secret Key) does not open the account's keyring.</exception>
    public static async Task AdoptChangedPassphraseAsync(PasswordVault vault, char[] passphrase, SyncKeyring keyring,
        string? secretKey)
    {
        ArgumentNullException.ThrowIfNull(vault);
        if (!await vault.TakeAccountKeyringAsync(passphrase, keyring, secretKey).ConfigureAwait(false))
            throw new UnlockFailedException("wrong passphrase or Secret Key");
        NoteSyncedWrap(keyring.WrappedDek);
    }

    /// <summary>An unlock opened the vault with the account's keyring in place of <paramref name="replacedWrap"/>:
    /// the account's wrap is now the one this PC last synced.</summary>
    public static Task AdoptedAtUnlockAsync(PasswordVault vault, string replacedWrap, string wrappedDek)
    {
        ArgumentNullException.ThrowIfNull(vault);
        // Only the replaced wrap's length is logged, never its content.
        LogDkp2($"keyring: the account's wrap opened the vault and replaced this PC's ({replacedWrap.Length} chars)");
        NoteSyncedWrap(wrappedDek);
        return Task.CompletedTask;
    }

    /// <summary>The vault file was changed outside MelveLia: the next sync reads the whole account again
    /// instead of trusting the cursor it left.</summary>
    public static Task DisarmCheckpointAtUntrustedUnlockAsync(PasswordVault vault)
    {
        ArgumentNullException.ThrowIfNull(vault);
        var state = LoadState();
        // Without a cursor the next sync already reads everything, so the state is left unwritten.
        if (state.Cursor is null) return Task.CompletedTask;
        // A null cursor forces a full pull on the next sync.
        state.Cursor = null;
        SaveState(state);
        return Task.CompletedTask;
    }

    /// <summary>The account wrap this PC last synced, as its state file says (not checked against the account).</summary>
    public static string? LastSyncedWrapUnverified() => LoadState().LastSyncedWrap;

    /// <summary>Opens the account's vault with a recovery code, and counts what adopting it brings.</summary>
    public static async Task<(RecoveredVault Recovered, AdoptCounts Counts)> OpenAccountRecoveryAsync(PasswordVault vault,
        byte[] secret)
    {
        ArgumentNullException.ThrowIfNull(vault);
        // Not cancellable: a default token is passed.
        var (keyring, items) = await AccountVaultAsync(default).ConfigureAwait(false);
        var recovered = vault.OpenRecovery(secret, keyring, items);
        // The account's item count is given as both the first and the last figure; the middle one
        // is this PC's stored count, or zero with no vault.
        return (recovered, new AdoptCounts(items.Count, vault.Exists ? vault.StoredEntryCount() : 0, items.Count));
    }

    /// <summary>Sets a recovered vault up under <paramref name="next"/>, published to <paramref name="account"/>
    /// first when there is one.</summary>
    /// <exception cref="RecoveryRefusedException">The account's keyring is another vault's, or was rewrapped elsewhere.</exception>
    /// <exception cref="RecoveryHalfDoneException">The account took the keyring and this PC did not.</exception>
    public static async Task<PassphraseChange.Published> AdoptRecoveryAsync(PasswordVault vault, RecoveredVault recovered,
        char[] next, PassphraseChange.Account? account)
    {
        ArgumentNullException.ThrowIfNull(vault);
        // Wrapped before any request, so a failure here changes nothing on either side.
        var keyring = vault.WrapRecovered(recovered, next);
        if (account is null)
        {
            await vault.AdoptRecoveredAsync(recovered, keyring).ConfigureAwait(false);
            return PassphraseChange.Published.LocalOnly;
        }
        var remote = await PasswordApiRetry.SendAsync(c => account.Api.GetKeyringAsync(c), account.Reauthenticate)
            .ConfigureAwait(false);
        var mine = recovered.Keyring with { DekId = keyring.DekId };
        // An account with no keyring counts as Same, so the keyring is published with expected rev
        // 0.
        switch (remote is null ? VaultMatch.Same : PasswordSyncPlanner.Match(mine, remote.ToSync()))
        {
            case VaultMatch.Rewrapped:
                throw new RecoveryRefusedException("Your passphrase was changed on another device, so nothing was "
                    + "changed. Unlock with the new one, or recover from your MelveLia account instead.");
            case VaultMatch.Different:
                throw new RecoveryRefusedException("Your MelveLia account holds a different vault, so nothing was changed.");
        }
        await PasswordApiRetry.SendAsync(c => account.Api.PutKeyringAsync(keyring, remote?.Rev ?? 0, c),
            account.Reauthenticate).ConfigureAwait(false);
        // Only after the account took the keyring; a failure from here on is reported as half
        // done.
        await TakeRecoveredAsync(vault, recovered, keyring).ConfigureAwait(false);
        NoteSyncedWrap(keyring.WrappedDek);
        return PassphraseChange.Published.Published;
    }

    /// <summary>Sets the account's vault, opened by its recovery code, up on this PC under <paramref name="rewrapped"/>,
    /// published to the account first; refused when the account's items no longer match the counts shown.</summary>
    /// <exception cref="RecoveryRefusedException">The account changed since the counts were shown; nothing was published.</exception>
    /// <exception cref="RecoveryHalfDoneException">The account took the keyring and this PC did not.</exception>
    public static async Task RecoverOntoThisPcAsync(PasswordVault vault, RecoveredVault recovered, SyncKeyring rewrapped,
        AdoptCounts shown)
    {
        ArgumentNullException.ThrowIfNull(vault);
        // Only the account's item count is compared with the one shown.
        if ((await AccountVaultAsync(default).ConfigureAwait(false)).Items.Count != shown.ArrivingRows)
            throw new RecoveryRefusedException(
                "The account changed while you were recovering, so nothing was changed. Start the recovery again.");
        // The check accepts whatever keyring the account holds.
        await PublishKeyringAsync(rewrapped, default, _ => { }).ConfigureAwait(false);
        await TakeRecoveredAsync(vault, recovered, rewrapped).ConfigureAwait(false);
        // Deleted before NoteSyncedWrap, which writes a new state file holding only the wrap. The
        // old vault's cursor, owed removals and floors do not carry over, so the next sync is a
        // full pull.
        File.Delete(VaultPaths.SyncStateFile);
        NoteSyncedWrap(rewrapped.WrappedDek);
    }

    // Sets the recovered vault up here once the account holds its keyring: a failure now is half done.
    private static async Task TakeRecoveredAsync(PasswordVault vault, RecoveredVault recovered, SyncKeyring keyring)
    {
        try { await vault.AdoptRecoveredAsync(recovered, keyring).ConfigureAwait(false); }
        catch (Exception ex)
        {
            throw new RecoveryHalfDoneException("Your MelveLia account now uses the new passphrase, but this PC could not "
                + "set the vault up. Recover it from the account again with your recovery code.", ex);
        }
    }

    /// <summary>Writes a new recovery wrap (or none) to the account, then keeps it here.</summary>
    public static async Task SetRecoveryCodeAsync(PasswordVault vault, string? next)
    {
        ArgumentNullException.ThrowIfNull(vault);
        var account = Account();
        await RecoveryCodeChange.PublishAsync(vault, account.Api, next, account.Reauthenticate).ConfigureAwait(false);
    }

    /// <summary>Replaces this PC's vault with the account's, opened with the passphrase and Secret Key, once
    /// <paramref name="confirmWithCounts"/> agrees to what it replaces.</summary>
    public static async Task<AdoptedVault> AdoptServerVaultAsync(char[] passphrase, PasswordVault vault,
        string secretKeyText, Func<AdoptCounts, Task<bool>> confirmWithCounts)
    {
        ArgumentNullException.ThrowIfNull(vault);
        try
        {
            var (keyring, items) = await AccountVaultAsync(default).ConfigureAwait(false);
            var adopted = await vault.AdoptRemoteAsync(passphrase, secretKeyText, keyring, items, confirmWithCounts)
                .ConfigureAwait(false);
            File.Delete(VaultPaths.SyncStateFile);
            NoteSyncedWrap(keyring.WrappedDek);
            byte[]? secretKey;
            // Parsed only after the adoption succeeded. A key that cannot be parsed gives null,
            // which makes the result read-only, and does not undo the adoption.
            try { secretKey = SecretKeyKit.Parse(secretKeyText.Trim()); }
            catch (Exception) { secretKey = null; }
            return new AdoptedVault(adopted, secretKey);
        }
        catch (PasswordApiException ex) when (ex.Error == NotIncludedWord)
        {
            throw new SyncNotIncludedException(NotIncludedText);
        }
    }

    // The account's keyring and all its entries.
    private static async Task<(SyncKeyring Keyring, IReadOnlyList<SyncCipherItem> Items)> AccountVaultAsync(CancellationToken ct)
    {
        using var account = await OpenAccountAsync(ct).ConfigureAwait(false);
        // Items are always listed in full from no cursor, after the keyring is known to exist.
        var remote = await account.SendAsync(c => account.Api.GetKeyringAsync(c), ct).ConfigureAwait(false)
            ?? throw new PasswordSyncException("Your MelveLia account holds no vault yet.");
        return (remote.ToSync(), (await ListAsync(account, null, ct).ConfigureAwait(false)).Items);
    }

    // Writes `keyring` over the account's after `check` has seen what the account holds.
    private static async Task PublishKeyringAsync(SyncKeyring keyring, CancellationToken ct, Action<RemoteKeyring?> check)
    {
        using var account = await OpenAccountAsync(ct).ConfigureAwait(false);
        var remote = await account.SendAsync(c => account.Api.GetKeyringAsync(c), ct).ConfigureAwait(false);
        // A throwing check stops the publish before the put.
        check(remote);
        await account.SendAsync(async c =>
        {
            // The keyring is written against the rev just read, or 0 when the account had none.
            await account.Api.PutKeyringAsync(keyring, remote?.Rev ?? 0, c).ConfigureAwait(false);
            // The return value exists only because SendAsync needs a Task<T>.
            return 0;
        }, ct).ConfigureAwait(false);
        NoteSyncedWrap(keyring.WrappedDek);
    }

    private static void NoteSyncedWrap(string wrap)
    {
        // Load, change and save, so the rest of the state is kept.
        var state = LoadState();
        state.LastSyncedWrap = wrap;
        SaveState(state);
    }
}
