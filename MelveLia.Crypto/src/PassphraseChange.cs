namespace MelveLia.Crypto;

/// <summary>
/// Changing the vault's passphrase: the new wrap is made here, published to the account when
/// there is one, and only then kept on this PC, so a refusal leaves both as they were.
/// </summary>
public static class PassphraseChange
{
    /// <summary>Where a change reached.</summary>
    public enum Published
    {
        /// <summary>Only this PC holds the vault: nothing to publish.</summary>
        LocalOnly,

        /// <summary>The account was changed (a recovery code, <see cref="RecoveryCodeChange"/>).</summary>
        Account,

        /// <summary>The account holds the new wrap: the other devices will ask for the new passphrase.</summary>
        Published,

        /// <summary>Changed on this PC only: the account did not get it, and the next sync takes it there.</summary>
        DidNotReach,
    }

    /// <summary>The account a change is published to: its client, and how its session is renewed.</summary>
    public sealed record Account(PasswordApiClient Api, Func<CancellationToken, Task> Reauthenticate);

    /// <summary>Checks <paramref name="current"/>, wraps the vault key under <paramref name="next"/>, and
    /// publishes that wrap to <paramref name="account"/> before keeping it here.</summary>
    /// <exception cref="UnlockFailedException"><paramref name="current"/> is not the passphrase.</exception>
    /// <exception cref="PassphraseChangeRefusedException">The account's keyring moved elsewhere; nothing changed.</exception>
    /// <exception cref="PassphraseChangeHalfDoneException">One side changed and the other did not.</exception>
    public static async Task<Published> ApplyAsync(PasswordVault vault, char[] current, char[] next,
        Account? account, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(next);

        // The keyring is read before the change is prepared, so the match below compares the
        // account with what this PC held until now.
        SyncKeyring local = vault.ExportSyncBundle().Keyring;
        // This checks current, and keeps nothing yet.
        SyncKeyring changed = await vault.PrepareUpgradedKeyringAsync(current, next).ConfigureAwait(false);

        RemoteKeyring? remote = account is null ? null : await PasswordApiRetry.SendAsync(
            c => account.Api.GetKeyringAsync(c), account.Reauthenticate, ct).ConfigureAwait(false);
        // A null remote means the account holds no keyring, so there is nothing to match against
        // and the change stays on this PC.
        if (account is null || remote is null)
        {
            await vault.UseOwnKeyringAsync(changed).ConfigureAwait(false);
            return Published.LocalOnly;
        }

        // Only these two results refuse. Any other match goes on to publish.
        switch (PasswordSyncPlanner.Match(local, remote.ToSync()))
        {
            case VaultMatch.Rewrapped:
                throw new PassphraseChangeRefusedException(
                    "Your passphrase was changed on another device. Enter the new one under Sync first, then try again.");
            case VaultMatch.Different:
                throw new PassphraseChangeRefusedException(
                    "Your MelveLia account holds a different vault, so nothing was changed.");
        }

        try
        {
            // The write carries remote.Rev, so if another device wrote after the read, the 409
            // thrown is not caught below and propagates with nothing kept here.
            await PasswordApiRetry.SendAsync(
                c => account.Api.PutKeyringAsync(changed, remote.Rev, c), account.Reauthenticate, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or PasswordApiException { StatusCode: >= 500 }
            || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // The write may or may not have landed: this PC keeps the change, and the next sync
            // settles the account.
            await vault.UseOwnKeyringAsync(changed).ConfigureAwait(false);
            // false means the account is not known to have the new passphrase.
            throw new PassphraseChangeHalfDoneException(false, ex);
        }

        try
        {
            // The change is kept here only after the account took it, so a refused write leaves
            // both sides unchanged.
            await vault.UseOwnKeyringAsync(changed).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // true means the account has the new passphrase and this PC does not.
            throw new PassphraseChangeHalfDoneException(true, ex);
        }
        return Published.Published;
    }

    /// <summary>What to tell the user once a change reached <paramref name="published"/>.</summary>
    public static string NoticeFor(Published published) => published switch
    {
        Published.LocalOnly => "Passphrase changed on this PC.",
        Published.Account => "Passphrase changed in your MelveLia account.",
        Published.Published => "Your MelveLia account uses the new passphrase. Your other devices will ask for it too.",
        _ => "Passphrase changed on this PC, but your MelveLia account could not be reached. The next sync takes it there.",
    };
}

/// <summary>The passphrase could not be changed, and nothing was.</summary>
public sealed class PassphraseChangeRefusedException : Exception
{
    public PassphraseChangeRefusedException(string message) : base(message) { }
}

/// <summary>
/// One side holds the new passphrase and the other does not. <see cref="OtherDevicesKnows"/> says
/// which: true when the account has it and this PC could not keep it.
/// </summary>
public sealed class PassphraseChangeHalfDoneException : Exception
{
    public PassphraseChangeHalfDoneException(bool otherDevicesKnows, Exception inner) : base(
        (otherDevicesKnows
            ? "Your MelveLia account uses the new passphrase, but this PC could not save its copy."
            : "This PC uses the new passphrase, but your MelveLia account did not get it.")
        + " The next sync makes the two agree.", inner)
    {
        OtherDevicesKnows = otherDevicesKnows;
    }

    public bool OtherDevicesKnows { get; }
}
