using System.Text.Json;
using MelveLia.App.Sync;
using MelveLia.App.Vault;
using MelveLia.Crypto;
using MelveLia.Tests.KdbxHost;

namespace MelveLia.Tests.App.Sync;

// One class, so the app's folder and the account's handler (both static) are never shared by two tests at once.
public class VaultSyncTests
{
    /// <summary>
    /// Wrap and Unwrap return plain copies, so vault files copied to another folder unlock there as
    /// well.
    /// </summary>
    sealed class PlainKeystore : IDeviceKeystore
    {
        public byte[] Wrap(byte[] secret) => [.. secret];
        public byte[] Unwrap(byte[] wrapped) => [.. wrapped];
        public bool CanUnwrap(byte[] wrapped) => true;
    }

    const string Pass = "a long enough passphrase";
    readonly AccountServer _account = new();

    /// <summary>
    /// Every HTTP call the app makes during this test reaches this test's own account.
    /// </summary>
    public VaultSyncTests() => PinnedHttp.Replaced = () => _account;

    // A PC: its app folder holding a signed-in session, and its vault.
    sealed record Pc(string Dir, PasswordVault Vault);

    static Pc Connected(string dir)
    {
        // The token is valid for an hour, so no refresh happens unless the account rejects
        // "token".
        File.WriteAllText(Path.Combine(dir, "oauth-session.bin"), JsonSerializer.Serialize(new
        {
            origin = AccountServer.Origin, access_token = "token", refresh_token = "refresh",
            expires_at_ms = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds(), scope = "passwords",
        }));
        // A low iteration count keeps each create and unlock quick.
        var vault = new PasswordVault(Path.Combine(dir, "passwords-store.json"), new PlainKeystore(), kdfIterations: 1000);
        return new Pc(dir, vault);
    }

    // Two PCs holding the same vault, each with its own login not yet synced.
    async Task<(Pc A, Pc B)> TwoPcs()
    {
        var a = Connected(Directory.CreateTempSubdirectory("melvelia-sync").FullName);
        await a.Vault.CreateAsync(Pass.ToCharArray());
        var bDir = Directory.CreateTempSubdirectory("melvelia-sync").FullName;
        // Only the passwords-* files are copied, so B shares A's vault and key but gets its own
        // session from Connected.
        foreach (var f in Directory.GetFiles(a.Dir, "passwords-*")) File.Copy(f, Path.Combine(bDir, Path.GetFileName(f)));
        var b = Connected(bDir);
        await b.Vault.UnlockAsync(Pass.ToCharArray());
        await a.Vault.UpsertAsync(new LoginEntry { Id = Guid.NewGuid().ToString(), Title = "Mail" });
        await b.Vault.UpsertAsync(new LoginEntry { Id = Guid.NewGuid().ToString(), Title = "Bank" });
        return (a, b);
    }

    static Task<SyncOutcome> Sync(Pc pc, PullMode pull = PullMode.Full)
    {
        // VaultPaths points at a single folder for the whole process, so every call on a PC first
        // points it at that PC's folder.
        VaultPaths.UseDirectory(pc.Dir);
        return VaultSyncService.SyncAsync(pc.Vault, false, null, default, pull);
    }

    static async Task<string[]> Titles(Pc pc) => [.. (await pc.Vault.ListItemsAsync()).Select(e => e.Title).Order()];

    // A recovery code set on the PC and published to the account.
    static async Task<byte[]> SetRecoveryCode(Pc pc)
    {
        var secret = RecoveryCode.NewSecret();
        VaultPaths.UseDirectory(pc.Dir);
        await VaultSyncService.SetRecoveryCodeAsync(pc.Vault, pc.Vault.SetRecoveryCode(secret, false));
        return secret;
    }

    [Fact]
    public async Task A_first_sync_pushes_and_pulls_and_a_second_pulls_only_what_changed()
    {
        var (a, b) = await TwoPcs();
        await Sync(a);
        Assert.NotNull(_account.Keyring);
        var outcome = await Sync(b);

        Assert.Subset((await Titles(b)).ToHashSet(), new HashSet<string> { "Bank", "Mail" });
        // B already held Bank, so Mail is the only row it lacks.
        Assert.Equal(1, outcome.Imported);
        Assert.Equal((await Titles(b)).Length, _account.Entries.Count);

        await Sync(a);
        // The highest At is the cursor A took on its last sync. A delta pull must start from
        // exactly there.
        int seen = _account.Entries.Values.Max(e => e.At);
        var bank = (await b.Vault.ListItemsAsync()).Single(e => e.Title == "Bank");
        await b.Vault.UpsertAsync(bank with { Title = "Bank 2" });
        await Sync(b);

        // Cleared so that only the delta sync's requests are checked. Having no POST shows A had
        // nothing to push.
        _account.Seen.Clear();
        await Sync(a, PullMode.Delta);
        Assert.Equal(await Titles(b), await Titles(a));
        var list = _account.Seen.Single(s => s.Path.StartsWith("/api/native/v1/passwords/entries"));
        Assert.EndsWith("?cursor=" + seen, list.Path);
        Assert.DoesNotContain(_account.Seen, s => s.Method == HttpMethod.Post);
    }

    [Fact]
    public async Task A_rev_conflict_keeps_both_versions()
    {
        var (a, b) = await TwoPcs();
        await Sync(a);
        await Sync(b);
        await Sync(a);
        var mail = (await a.Vault.ListItemsAsync()).Single(e => e.Title == "Mail");
        await a.Vault.UpsertAsync(mail with { Title = "Mail (A)" });
        var onB = (await b.Vault.ListItemsAsync()).Single(e => e.Id == mail.Id);
        await b.Vault.UpsertAsync(onB with { Title = "Mail (B)" });

        // A syncs first, so its edit is the one the account holds. B's put then conflicts, and A's
        // version comes back as a copy tied to the original id.
        await Sync(a);
        var outcome = await Sync(b);

        var titles = await Titles(b);
        Assert.Contains("Mail (B)", titles);
        Assert.Single(outcome.ConflictCopies);
        Assert.StartsWith("Mail (A)", outcome.ConflictCopies[0].Title);
        Assert.Equal(mail.Id, outcome.ConflictCopies[0].ConflictOfId);
        await Sync(a);
        Assert.Equal(await Titles(b), await Titles(a));
    }

    [Fact]
    public async Task An_account_without_sync_in_its_plan_is_said_so()
    {
        var (a, _) = await TwoPcs();
        // Every request is answered with 403 and this error, before any routing.
        _account.Before = _ => new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.Forbidden)
            { Content = new StringContent("{\"error\":\"sync_not_included\"}") };
        await Assert.ThrowsAsync<SyncNotIncludedException>(() => Sync(a));
    }

    [Fact]
    public async Task A_device_link_is_set_up_with_a_minted_code_and_redeemed_from_a_link()
    {
        var pc = Connected(Directory.CreateTempSubdirectory("melvelia-sync").FullName);
        VaultPaths.UseDirectory(pc.Dir);
        Assert.False(await DeviceLinks.AnyLinkedAsync());

        await DeviceLinks.SetUpAsync();
        Assert.Contains(_account.Seen, s => s.Method == HttpMethod.Post && s.Path == "/api/native/v1/device-link/code");
        Assert.True(DeviceLinkAskState.Load(Path.Combine(pc.Dir, DeviceLinkAskState.FileName)).Asked);

        Assert.False(await DeviceLinks.RedeemAsync("not a code"));
        Assert.True(await DeviceLinks.RedeemAsync("code-42"));
        Assert.Contains(_account.Seen, s => s.Path.EndsWith("/redeem") && s.Body == NativeDeviceLinkApi.RedeemBody("code-42"));
        Assert.True(await DeviceLinks.AnyLinkedAsync());
        Assert.True(DeviceLinkAskState.Load(Path.Combine(pc.Dir, DeviceLinkAskState.FileName)).SawLinked);
    }

    [Fact]
    public async Task Passwords_are_entitled_only_by_the_accounts_answer_and_a_stale_token_is_renewed()
    {
        var pc = Connected(Directory.CreateTempSubdirectory("melvelia-sync").FullName);
        VaultPaths.UseDirectory(pc.Dir);
        Assert.False(VaultSyncService.PasswordsEntitled);
        int changed = 0;
        VaultSyncService.PasswordsEntitlementChanged = () => changed++;
        // Any /api/ call made with the original "token" gets 401. Recovering from that needs the
        // /oauth/token route, which hands out "token2".
        _account.Before = r => r.Headers.Authorization?.Parameter == "token" && r.RequestUri!.AbsolutePath.StartsWith("/api/")
            ? new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized) : null;
        try
        {
            _account.Passwords = true;
            await VaultSyncService.RefreshAccountEmailAsync();
            Assert.True(VaultSyncService.PasswordsEntitled);
            Assert.Equal(("a@example.com", 1), (VaultSyncService.AccountEmail, changed));
            // Exactly one refresh, and it sends the stored refresh token.
            Assert.Single(_account.Seen, s => s.Path == "/oauth/token" && s.Body!.Contains("refresh_token=refresh"));
            Assert.Equal("token2", await VaultSyncService.TryAccessTokenAsync());

            _account.Passwords = false;
            await VaultSyncService.RefreshAccountEmailAsync();
            // The entitlement callback fires once on each change: false to true, then true to
            // false.
            Assert.Equal((false, 2), (VaultSyncService.PasswordsEntitled, changed));
            Assert.Equal(DisconnectOutcome.ForgottenHere, await VaultSyncService.DisconnectAsync());
            Assert.False(VaultSyncService.IsConnected);
            Assert.Null(await VaultSyncService.TryAccessTokenAsync());

            // Signing out while the account is still being read leaves the PC signed out.
            Connected(pc.Dir);
            // Disconnects while the /account request is in flight, before its answer reaches the
            // app.
            _account.Before = r => { if (r.RequestUri!.AbsolutePath.EndsWith("/account")) VaultSyncService.DisconnectAsync().Wait(); return null; };
            await VaultSyncService.RefreshAccountEmailAsync();
            Assert.False(VaultSyncService.IsConnected);
        }
        finally { VaultSyncService.PasswordsEntitlementChanged = null; }
    }

    [Fact]
    public async Task Logins_the_account_no_longer_holds_go_only_once_a_large_removal_is_confirmed()
    {
        var (a, _) = await TwoPcs();
        for (int i = 0; i < 5; i++) await a.Vault.UpsertAsync(new LoginEntry { Id = Guid.NewGuid().ToString(), Title = "Old " + i });
        await Sync(a);
        int count = _account.Entries.Count;
        // Emptying the account makes every local row look removed elsewhere.
        _account.Entries.Clear();

        // The sync removes nothing and reports how many rows it would drop. Passing that count
        // back as the last argument confirms the removal.
        var refused = await Assert.ThrowsAsync<PasswordSyncDropRefusedException>(() => Sync(a));
        Assert.Equal(count, refused.Count);
        Assert.Equal(count, (await a.Vault.ListItemsAsync()).Count);
        VaultPaths.UseDirectory(a.Dir);
        var outcome = await VaultSyncService.SyncAsync(a.Vault, false, null, default, PullMode.Full, refused.Count);
        Assert.Equal(count, outcome.Dropped);
        Assert.Empty(await a.Vault.ListItemsAsync());
    }

    [Fact]
    public async Task A_row_edited_while_its_push_ran_stays_ahead_of_the_rev_the_account_took()
    {
        var (a, _) = await TwoPcs();
        var mail = (await a.Vault.ListItemsAsync()).Single(e => e.Title == "Mail");
        await a.Vault.UpsertAsync(mail with { Title = "Mail 2" });
        // The push of mail.Rev was taken as mail.Rev + 5. For example, rev 1 confirmed as 6 leaves
        // the edited row at 7, still ahead and still owed.
        await a.Vault.ConfirmPushedRevsAsync(new Dictionary<string, (int, int)> { [mail.Id] = (mail.Rev, mail.Rev + 5) });
        var row = a.Vault.ExportSyncBundle().Items.Single(i => i.Id == mail.Id);
        Assert.Equal((mail.Rev + 5, mail.Rev + 6), (row.PushedRev, row.Rev));
    }

    [Fact]
    public async Task A_new_pc_adopts_the_accounts_vault_and_another_replaces_the_accounts_copy()
    {
        var (a, b) = await TwoPcs();
        await Sync(a);
        var c = Connected(Directory.CreateTempSubdirectory("melvelia-sync").FullName);
        VaultPaths.UseDirectory(c.Dir);
        AdoptCounts? asked = null;
        // The callback records the counts it is shown and agrees to the adoption.
        var adopted = await VaultSyncService.AdoptServerVaultAsync(Pass.ToCharArray(), c.Vault, a.Vault.EmergencyKit()!,
            counts => Task.FromResult((asked = counts) is not null));
        Assert.Equal(await Titles(a), await Titles(c));
        Assert.Equal(_account.Entries.Count, asked!.Value.ArrivingRows);
        Assert.NotNull(adopted.DeviceSecretKey);

        VaultPaths.UseDirectory(b.Dir);
        // With true, B's rows replace the account's rows: afterwards the account holds exactly B's
        // ids, and A's Mail is gone from B.
        await VaultSyncService.SyncAsync(b.Vault, true, null, default, PullMode.Full);
        Assert.Equal((await b.Vault.ListItemsAsync()).Select(e => e.Id).Order(), _account.Entries.Keys.Order());
        Assert.DoesNotContain("Mail", await Titles(b));
    }

    [Fact]
    public async Task A_purge_here_is_removed_from_the_account_and_does_not_come_back()
    {
        var (a, _) = await TwoPcs();
        await Sync(a);
        var mail = (await a.Vault.ListItemsAsync()).Single(e => e.Title == "Mail");
        await a.Vault.DeleteAsync(mail.Id);
        var purged = await a.Vault.PurgeBinAsync();
        VaultPaths.UseDirectory(a.Dir);
        // The purged ids are recorded as owed deletes, so the next sync sends them to the account.
        VaultSyncService.RecordLocalDeletes(a.Vault, purged.Owed, purged.Floors, purged.Revs);

        var outcome = await Sync(a);
        Assert.DoesNotContain(mail.Id, _account.Entries.Keys);
        Assert.DoesNotContain("Mail", await Titles(a));
        await Sync(a);
        // The removal started here, so the sync has nothing to drop.
        Assert.Equal(0, outcome.Dropped);
        Assert.DoesNotContain("Mail", await Titles(a));
    }

    [Fact]
    public async Task A_purge_of_a_login_another_pc_changed_since_comes_back_into_the_bin()
    {
        var (a, b) = await TwoPcs();
        await Sync(a);
        await Sync(b);
        var mail = (await b.Vault.ListItemsAsync()).Single(e => e.Title == "Mail");
        await b.Vault.UpsertAsync(mail with { Title = "Mail 2" });
        await Sync(b);
        await a.Vault.DeleteAsync(mail.Id);
        var purged = await a.Vault.PurgeBinAsync();
        VaultPaths.UseDirectory(a.Dir);
        VaultSyncService.RecordLocalDeletes(a.Vault, purged.Owed, purged.Floors, purged.Revs);

        // B changed Mail after A last pulled it. The account's newer version therefore comes back
        // into A's bin, and the account keeps the row.
        var outcome = await Sync(a);
        Assert.Equal("Mail 2", Assert.Single(outcome.TakenBack!).Title);
        Assert.Equal(["Mail 2"], (await a.Vault.ListDeletedItemsAsync()).Select(e => e.Title));
        Assert.Contains(mail.Id, _account.Entries.Keys);
    }

    [Fact]
    public async Task A_passphrase_changed_on_another_pc_is_handed_back_and_taken_with_the_new_passphrase()
    {
        var (a, b) = await TwoPcs();
        await Sync(a);
        await Sync(b);
        const string Next = "another long passphrase";
        var upgrade = await a.Vault.PrepareUpgradedKeyringAsync(Pass.ToCharArray(), Next.ToCharArray());
        VaultPaths.UseDirectory(a.Dir);
        await VaultSyncService.ChangePassphraseAsync(a.Vault, upgrade, default);

        var outcome = await Sync(b);
        // The sync hands back the new wrapped key and does not take it on its own.
        Assert.Equal(upgrade.WrappedDek, outcome.Rewrapped?.WrappedDek);
        // The old passphrase no longer opens the handed-back key.
        await Assert.ThrowsAsync<UnlockFailedException>(() =>
            VaultSyncService.AdoptChangedPassphraseAsync(b.Vault, Pass.ToCharArray(), outcome.Rewrapped!, null));
        await VaultSyncService.AdoptChangedPassphraseAsync(b.Vault, Next.ToCharArray(), outcome.Rewrapped!, null);
        // Once the new key is taken, the next sync has nothing more to hand back.
        Assert.Null((await Sync(b)).Rewrapped);
        b.Vault.Lock();
        await b.Vault.UnlockAsync(Next.ToCharArray());
    }

    [Fact]
    public async Task A_passphrase_and_secret_key_changed_on_another_pc_are_taken_with_the_new_key()
    {
        var (a, b) = await TwoPcs();
        await Sync(a);
        var secret = await SetRecoveryCode(a);
        // B holds no copy of the Secret Key, so recovering there makes a new one.
        File.Delete(Path.Combine(b.Dir, "passwords-sk.device"));
        VaultPaths.UseDirectory(b.Dir);
        var (recovered, counts) = await VaultSyncService.OpenAccountRecoveryAsync(b.Vault, secret);
        const string Next = "a recovered passphrase";
        await VaultSyncService.RecoverOntoThisPcAsync(b.Vault, recovered, b.Vault.WrapRecovered(recovered, Next.ToCharArray()), counts);

        var outcome = await Sync(a);
        await VaultSyncService.AdoptChangedPassphraseAsync(a.Vault, Next.ToCharArray(), outcome.Rewrapped!, recovered.NewEmergencyKit);
        // A vault read fresh from disk opens with the new passphrase, so the adopted key was
        // saved, not only held in memory.
        var fresh = new PasswordVault(Path.Combine(a.Dir, "passwords-store.json"), new PlainKeystore(), kdfIterations: 1000);
        await fresh.UnlockAsync(Next.ToCharArray());
    }

    [Fact]
    public async Task A_recovery_code_set_on_one_pc_recovers_the_accounts_vault_on_another()
    {
        var (a, b) = await TwoPcs();
        await Sync(a);
        var secret = await SetRecoveryCode(a);
        Assert.False(string.IsNullOrEmpty((string?)_account.Keyring!["wrapped_recovery"]));

        VaultPaths.UseDirectory(b.Dir);
        var (recovered, counts) = await VaultSyncService.OpenAccountRecoveryAsync(b.Vault, secret);
        Assert.Equal(_account.Entries.Count, counts.ArrivingRows);
        const string Next = "a recovered passphrase";
        await VaultSyncService.RecoverOntoThisPcAsync(b.Vault, recovered, b.Vault.WrapRecovered(recovered, Next.ToCharArray()), counts);
        Assert.Equal(await Titles(a), await Titles(b));
        b.Vault.Lock();
        await b.Vault.UnlockAsync(Next.ToCharArray());
        // Recovery on B published a new wrapped key, so A's copy no longer matches the account.
        Assert.NotEqual(a.Vault.ExportSyncBundle().Keyring.WrappedDek, (string)_account.Keyring["wrapped_dek"]!);
    }

    [Fact]
    public async Task A_recovery_is_refused_when_the_account_changed_since_its_counts_or_holds_another_vault()
    {
        var (a, b) = await TwoPcs();
        await Sync(a);
        var secret = await SetRecoveryCode(a);
        VaultPaths.UseDirectory(b.Dir);
        var (recovered, counts) = await VaultSyncService.OpenAccountRecoveryAsync(b.Vault, secret);
        // The account gains a row after the counts were taken, so recovering with those counts is
        // refused.
        await a.Vault.UpsertAsync(new LoginEntry { Id = Guid.NewGuid().ToString(), Title = "Shop" });
        await Sync(a);
        string keyring = _account.Keyring!.ToJsonString();
        const string Next = "a recovered passphrase";
        VaultPaths.UseDirectory(b.Dir);
        await Assert.ThrowsAsync<RecoveryRefusedException>(() => VaultSyncService.RecoverOntoThisPcAsync(b.Vault, recovered,
            b.Vault.WrapRecovered(recovered, Next.ToCharArray()), counts));

        var c = Connected(Directory.CreateTempSubdirectory("melvelia-sync").FullName);
        await c.Vault.CreateAsync(Pass.ToCharArray());
        // C's own vault is set up with the same recovery code. The code opens C's vault, but C's
        // vault is not the account's.
        await c.Vault.SetRecoveryWrapAsync(c.Vault.SetRecoveryCode(secret, false));
        VaultPaths.UseDirectory(c.Dir);
        using var own = await c.Vault.OpenWithRecoveryCodeAsync(secret);
        await Assert.ThrowsAsync<RecoveryRefusedException>(() =>
            VaultSyncService.AdoptRecoveryAsync(c.Vault, own, Next.ToCharArray(), VaultSyncService.Account()));
        // Neither refused recovery changed the account's keyring.
        Assert.Equal(keyring, _account.Keyring!.ToJsonString());
    }

    [Fact]
    public async Task An_export_leaves_out_and_counts_a_file_neither_this_pc_nor_the_account_holds()
    {
        var pc = Connected(Directory.CreateTempSubdirectory("melvelia-sync").FullName);
        VaultPaths.UseDirectory(pc.Dir);
        // The sealed bytes are thrown away, so no reader can supply this file.
        var (file, _) = Dkf1.Seal("1111"u8.ToArray());
        LoginEntry[] logins = [new() { Title = "Mail",
            ExtrasJson = LoginFiles.WithAdded(null, file.ToRecord("codes.txt", "text/plain", 1), new JsonSerializerOptions()) }];
        using var host = new Helper();
        var result = KdbxHostExport.Run(host.Process.StandardInput.BaseStream, host.Process.StandardOutput.BaseStream,
            new KdbxCreateRequest("pw", "MelveLia"), logins, null, CancellationToken.None,
            await VaultSyncService.ExportFileReaderAsync(logins));
        // The login is written, and its one file is left out and counted.
        Assert.Equal((1, 1), (result.Entries, result.FilesLeftOut));
        Assert.NotEmpty(result.File);
    }
}
