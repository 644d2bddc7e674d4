namespace MelveLia.Crypto;

/// <summary>
/// Setting or taking away a vault's recovery code *after* the vault already has a
/// MelveLia account to share it through.
///
/// It needs exactly one hermetic piece (mint or strip the wrap, which is
/// <see cref="PasswordVault.SetRecoveryWrapAsync"/>) and one transport call, and lives
/// beside <see cref="PassphraseChange"/>.
/// </summary>
public static class RecoveryCodeChange {
  /// <summary>Publish a vault's new recovery code — or the fact that it has none.</summary>
  /// <param name="wrappedRecovery">The wrap to mint and push, or <c>null</c> to remove the code.</param>
  /// <param name="reauthenticate">
  /// Alerts the token is gone — <see cref="PasswordApiRetry.SendAsync{T}"/>; see that method.
  /// </param>
  public static async Task<PassphraseChange.Published> PublishAsync(
      PasswordVault vault,
      PasswordApiClient api,
      string? wrappedRecovery,
      Func<CancellationToken, Task> reauthenticate,
      CancellationToken ct = default) {

    // Both arguments are checked before any network call, so a null fails fast and the account is
    // never touched.
    ArgumentNullException.ThrowIfNull(vault);
    ArgumentNullException.ThrowIfNull(api);

    // Captured once, up front.
    SyncKeyring local = vault.ExportSyncBundle().Keyring;

    // Uses the same retry wrapper and reauthenticate callback as the put below. A null result
    // means the account holds no keyring.
    RemoteKeyring? remote = await PasswordApiRetry.SendAsync(
      c => api.GetKeyringAsync(c),
      reauthenticate,
      ct).ConfigureAwait(false);

    if (remote == null) {
      // No account keyring at all: there is no other copy to collide with, so only the
      // local copy changes.
      await vault.SetRecoveryWrapAsync(wrappedRecovery).ConfigureAwait(false);
      // Tells the caller nothing went over the wire.
      return PassphraseChange.Published.LocalOnly;
    }

    // Only Rewrapped and Different refuse. Every other outcome falls to default and publishes.
    switch (PasswordSyncPlanner.Match(local, remote.ToSync())) {
      case VaultMatch.Rewrapped:
        // Their passphrase changed since we last synced: our copy's passphrase wrap is
        // under a code they no longer hold. Same refusal PassphraseChange makes.
        throw new RecoveryChangeRefusedException(
          "Your passphrase was changed on another device. Enter the new one under Sync " +
          "first, then try again.");
      case VaultMatch.Different:
        // The account holds a different vault, so there is nothing to publish and
        // nothing to overwrite.
        throw new RecoveryChangeRefusedException(
          "Your MelveLia account holds a different vault, so nothing was changed.");
      default:
        // Only the recovery wrap differs from the keyring captured before the fetch; everything
        // else goes up as this device holds it.
        var put = local with { WrappedRecovery = wrappedRecovery };
        // The put carries the revision fetched above. A null wrap is sent as Removed and anything
        // else as Set, so the account is told which of the two this is.
        await PasswordApiRetry.SendAsync(
          c => api.PutKeyringAsync(
            put, remote.Rev, c,
            wrappedRecovery == null ? RecoveryWrite.Removed : RecoveryWrite.Set),
          reauthenticate,
          ct).ConfigureAwait(false);
        // The account has already moved at this point, so a failure to save the local
        // copy is reported as a half-done change rather than absorbed.
        try {
          // The local save runs only after the account accepted the put, so the account is never
          // behind this PC.
          await vault.SetRecoveryWrapAsync(wrappedRecovery).ConfigureAwait(false);
        } catch (Exception ex) {
          // The flag only picks the wording; the original failure rides along as the inner
          // exception.
          throw new RecoveryChangeHalfDoneException(wrappedRecovery != null, ex);
        }
        return PassphraseChange.Published.Account;
    }
  }
}

/// <summary>
/// The account now holds one truth about this vault's recovery code — and it is not the
/// one on this PC.
///
/// Distinct from <see cref="RecoveryChangeRefusedException"/> on purpose: a refusal means
/// nothing happened. This means the account was updated and the local half then failed;
/// the next sync makes the two sides agree.
/// </summary>
public sealed class RecoveryChangeHalfDoneException : Exception {
  /// <summary>
  /// set selects the "set up" or "removed" sentence; both end with the same note about the next
  /// sync.
  /// </summary>
  public RecoveryChangeHalfDoneException(bool set, Exception inner) : base(
    (set
      ? "Your recovery code is set up in your account, but this PC could not save its copy."
      : "Your recovery code is removed from your account, but this PC could not update its copy.")
    + " The next sync brings it here.", inner) { }
}

/// <summary>
/// The recovery code could not be changed, and nothing was.
/// </summary>
public sealed class RecoveryChangeRefusedException : Exception {
  public RecoveryChangeRefusedException(string message) : base(message) { }
}
