/*
 * Holds the recovery-code and attached-file actions of VaultController. Each recovery method
 * parses the typed code with RecoveryCode.TryParse, stops with a message on a Malformed or Typo
 * result, and otherwise returns null on success or a message to show. ConfirmRecoveryCodeAsync
 * stores the code in _pendingRecovery once it has been retyped correctly. RecoverFromAccountAsync
 * and UnlockWithRecoveryCodeAsync recover a vault and keep the result in _recovered. OpenFileAsync
 * reads an attachment, writes it through Opened, and hands the path to the shell. It reports
 * through Error instead of a return value.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using MelveLia.App.Sync;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

public sealed partial class VaultController
{
    // -------------------------------------------------------------- recovery code

    /// <summary>Checks the retyped recovery code against the one shown and stores it; null when it was stored.</summary>
    public async Task<string?> ConfirmRecoveryCodeAsync(string typed)
    {
        // A null _pendingRecovery means no code from the previous step is held, so there is
        // nothing to confirm.
        var secret = _pendingRecovery;
        if (secret is null) return "Start again: the code is no longer held here.";
        if (!Unlocked) return "Unlock the vault first.";
        switch (MelveLia.Crypto.RecoveryCode.TryParse(typed, out var parsed))
        {
            case RecoveryParse.Malformed:
                return "Type the whole code: DKRC and 28 letters and digits.";
            case RecoveryParse.Typo:
                return "That has a typo. Check it against the code you saved.";
        }
        // FixedTimeEquals takes the same time wherever the bytes differ. The typed copy is wiped
        // at once, but secret stays because it is stored next.
        var same = CryptographicOperations.FixedTimeEquals(parsed, secret);
        parsed.Wipe();
        if (!same) return "That is a different code. Type the one shown on the previous step.";
        // RecoveryCodeSet is read before the change runs, so SetRecoveryCode gets the state from
        // before this call.
        var replacing = RecoveryCodeSet;
        var error = await ChangeRecoveryAsync(() => Vault!.SetRecoveryCode(secret, replacing)).ConfigureAwait(false);
        if (error is null)
        {
            // CancelRecoveryCode runs only on success; when ChangeRecoveryAsync returns an error,
            // the method returns with no call to it.
            CancelRecoveryCode();
            Apply(() => Raise());
        }
        return error;
    }

    /// <summary>Recovers the vault held in the connected account with its recovery code; null when it worked.</summary>
    public async Task<string?> RecoverFromAccountAsync(string typed)
    {
        // Both an allowed sync origin and a live connection are required.
        if (!SyncOriginAllowed || !SyncConnected) return "Connect a MelveLia account first.";
        switch (MelveLia.Crypto.RecoveryCode.TryParse(typed, out var secret))
        {
            case RecoveryParse.Malformed:
                return "That is not a recovery code. It is DKRC and 28 letters and digits.";
            case RecoveryParse.Typo:
                return "That code has a typo. Check it against the one you saved.";
        }
        // CancelRecovery runs only after the code has parsed, so a malformed or mistyped code
        // leaves current recovery state untouched.
        CancelRecovery();
        SetBusy(true);
        try
        {
            var (recovered, counts) = await VaultWorkAsync(() => RecoverAccountVaultAsync(secret)).ConfigureAwait(false);
            _recovered = recovered;
            _recoveryCounts = counts;
            Apply(() => SetBusy(false));
            return null;
        }
        catch (RecoveryRefusedException e)
        {
            Apply(() => SetBusy(false));
            return e.Message;
        }
        catch (CryptoException)
        {
            Apply(() => SetBusy(false));
            return "This is not the current recovery code for the vault in your MelveLia account. If you replaced it, use the newest one.";
        }
        catch (Exception e)
        {
            Apply(() => SetBusy(false));
            return "Nothing was changed. " + e.Message;
        }
        finally
        {
            // The parsed secret is wiped on every path, success and each catch alike.
            secret.Wipe();
        }
    }

    /// <summary>Opens the locked vault with its recovery code; null when it worked.</summary>
    public async Task<string?> UnlockWithRecoveryCodeAsync(string typed)
    {
        if (Unlocked) return "The vault is already unlocked.";
        switch (MelveLia.Crypto.RecoveryCode.TryParse(typed, out var secret))
        {
            case RecoveryParse.Malformed:
                return "That is not a recovery code. It is DKRC and 28 letters and digits.";
            case RecoveryParse.Typo:
                return "That code has a typo. Check it against the one you saved.";
        }
        CancelRecovery();
        SetBusy(true);
        try
        {
            // Unlike the account path, only the recovered result is kept here; _recoveryCounts is
            // not set.
            _recovered = await VaultWorkAsync(() => RecoverLocalVaultAsync(secret)).ConfigureAwait(false);
            Apply(() => SetBusy(false));
            return null;
        }
        catch (RecoveryRefusedException e)
        {
            Apply(() => SetBusy(false));
            return e.Message;
        }
        catch (CryptoException)
        {
            Apply(() => SetBusy(false));
            return "This is not this vault's current recovery code. If you replaced it, use the newest one.";
        }
        catch (Exception e)
        {
            Apply(() => SetBusy(false));
            return "Nothing was changed. " + e.Message;
        }
        finally
        {
            secret.Wipe();
        }
    }

    // -------------------------------------------------------------- files

    /// <summary>Writes an attached file out and opens it with the app this PC uses for its kind.</summary>
    public async Task OpenFileAsync(LoginFileRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A second open while work is running is dropped without a message.
        if (Busy) return;
        var refusal = WontOpenText(row);
        if (refusal is not null)
        {
            Error = refusal;
            Raise();
            return;
        }
        // The name is checked before any bytes are read, so a refused kind is never written out.
        if (RunsAProgram(row.Name))
        {
            Error = "MelveLia does not open “" + row.Name + "”, because files of this kind can run a program. Save it to this PC if you trust it, and open it from there.";
            Raise();
            return;
        }
        SetBusy(true);
        try
        {
            var bytes = await VaultSyncService.ReadFileAsync(row.File, default).ConfigureAwait(false);
            string path;
            try
            {
                path = Opened.Write(row.Name, bytes);
            }
            finally
            {
                // The read bytes are cleared whether or not Write throws.
                Array.Clear(bytes);
            }
            string? error = null;
            try
            {
                // UseShellExecute lets the system open the path with the app tied to its kind.
                // Start may return null, and the Process is disposed without waiting for the app.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
            }
            catch (Win32Exception e) when (e.NativeErrorCode is 1155 or 1156)
            {
                error = "No app on this PC opens this kind of file.";
            }
            // On success Error becomes empty, which clears any earlier message.
            Apply(() => { Error = error ?? ""; Busy = false; });
        }
        catch (Exception e)
        {
            Apply(() => { Error = OpenFailedText(e); Busy = false; });
        }
    }
}
