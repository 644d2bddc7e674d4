using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelveLia.App.Vault;
using MelveLia.Crypto;
using MelveLia.Crypto.Http;

namespace MelveLia.App.Sync;

// The vault's sync with the account: keyring, pull, conflicts, deletions and push.
public static partial class VaultSyncService
{
    // More removals than this in one sync are asked about first.
    private const int DropsWithoutAsking = 5;
    private const string NotIncludedWord = "sync_not_included";
    private const string NotIncludedText =
        "Password sync is not included in your MelveLia plan. Your vault stays encrypted on this PC.";

    /// <summary>
    /// Syncs <paramref name="vault"/> with the account: the keyring first, then the account's entries (all of
    /// them, or what changed since the last sync), the losing side of each rev conflict kept as a copy, the
    /// removals, and this PC's changes pushed. With <paramref name="replace"/> the account's copy is made
    /// this PC's instead.
    /// </summary>
    /// <exception cref="SyncNotIncludedException">The account's plan has no password sync.</exception>
    /// <exception cref="PasswordSyncDropRefusedException">More logins would go than may without asking.</exception>
    public static async Task<SyncOutcome> SyncAsync(PasswordVault vault, bool replace, SyncProgressSink? sink,
        CancellationToken ct, PullMode pull, int? confirmedDropCount = null, int? confirmedDeleteCount = null,
        bool restoreHeld = false)
    {
        ArgumentNullException.ThrowIfNull(vault);
        using var account = await OpenAccountAsync(ct).ConfigureAwait(false);
        try
        {
            var state = LoadState();
            if (restoreHeld)
            {
                // Owed removals are forgotten along with their floors, so the held logins come
                // back on the full pull this forces.
                foreach (string id in state.Owed) state.Floors.Remove(id);
                state.Owed.Clear();
                state.Revs.Clear();
            }
            var bundle = vault.ExportSyncBundle();
            // The keyring is settled before any entry; a different vault on the account throws
            // here and nothing else runs.
            var (rewrapped, recoveryLost) = await SyncKeyringAsync(account, bundle.Keyring, state, replace, ct)
                .ConfigureAwait(false);
            // Any one of these reads the whole account; otherwise only changes since the saved
            // cursor.
            bool full = replace || restoreHeld || pull == PullMode.Full || state.Cursor is null;
            var listed = await ListAsync(account, full ? null : state.Cursor, ct).ConfigureAwait(false);
            var remote = listed.Items.ToDictionary(i => i.Id, StringComparer.Ordinal);
            var local = bundle.Items.ToDictionary(i => i.Id, StringComparer.Ordinal);
            // Local revs as exported, before any merge, so later steps judge what this PC had.
            var planned = local.ToDictionary(p => p.Key, p => p.Value.Rev, StringComparer.Ordinal);

            int imported = 0, dropped = 0, held = 0;
            List<LoginEntry> copies = [], resurrected = [], kept = [], takenBack = [];
            if (replace)
            {
                // Replacing means every account row this PC lacks is deleted at its listed rev,
                // purged ones included, so the owed list is cleared without being sent.
                var gone = remote.Keys.Where(id => !local.ContainsKey(id)).ToList();
                await PasswordBulkDelete.RunAsync(account.Api, gone, false, account.Reauthenticate, null,
                    listed.Items.ToDictionary(i => i.Id, i => i.Rev), ct).ConfigureAwait(false);
                state.Owed.Clear();
                state.Revs.Clear();
            }
            else
            {
                // A remote row this PC changed since it last pushed is a conflict: this PC's side goes up
                // over it, and the account's is kept beside it as a copy.
                var losers = listed.Items.Where(r => local.TryGetValue(r.Id, out var mine)
                    && mine.Rev != mine.PushedRev && r.Rev > mine.PushedRev && r.Payload != mine.Payload)
                    .ToDictionary(r => r.Id, StringComparer.Ordinal);
                // A row purged here stays out while its removal is owed to the account.
                var taken = listed.Items.Where(r => !losers.ContainsKey(r.Id) && !state.Owed.Contains(r.Id)).ToList();
                var applied = await vault.MergeRemoteItemsAsync(taken, planned, state.Floors).ConfigureAwait(false);
                // Counts rows that are new here or newer than this PC's, less the refused and the
                // kept. It can go below zero, which is why the outcome uses Math.Max; for example
                // 3 newer, 1 refused and 1 kept give 1.
                imported = taken.Count(r => !local.TryGetValue(r.Id, out var mine) || mine.Rev < r.Rev)
                    - applied.Refused.Count - applied.KeptLocal.Count;
                kept.AddRange(applied.KeptLocal);
                NoteRefused(applied.Refused);
                // Where both sides say the same, this PC takes the account's rev instead of a conflict.
                var folded = new Dictionary<string, int>(StringComparer.Ordinal);
                // Losers with the same content on both sides are dropped from the conflicts;
                // folded carries the revs they take.
                foreach (string same in await vault.RefoldAsync(losers, planned, folded).ConfigureAwait(false))
                    losers.Remove(same);
                copies.AddRange(await vault.PreserveConflictLosersAsync(losers, null, folded).ConfigureAwait(false));

                // A full listing treats any row this PC once pushed and the account no longer
                // lists as removed; a delta listing uses only the deleted ids this PC holds. Ids
                // owed to the account are skipped either way.
                var gone = (listed.Bootstrap
                        ? local.Values.Where(l => l.PushedRev > 0 && !remote.ContainsKey(l.Id)).Select(l => l.Id)
                        : listed.DeletedIds.Where(local.ContainsKey))
                    .Where(id => !state.Owed.Contains(id)).ToList();
                // A removed row changed here since its push is moved to the bin rather than
                // dropped.
                var changedHere = gone.Where(id => local[id].Rev != local[id].PushedRev).ToList();
                resurrected.AddRange((await vault.BinResurrectedAsync(changedHere).ConfigureAwait(false)).Binned);
                var drop = gone.Except(changedHere).ToList();
                // More than 5 drops need confirmedDropCount to equal the exact count: 6 drops need
                // 6, and if the count becomes 7 the sync asks again. State and cursor are not
                // saved, so the next sync lists the same rows again.
                if (drop.Count > DropsWithoutAsking && confirmedDropCount != drop.Count)
                    throw new PasswordSyncDropRefusedException(drop.Count);
                if (drop.Count > 0)
                {
                    var left = await vault.DropLocalItemsAsync(drop, planned).ConfigureAwait(false);
                    kept.AddRange(left.KeptLocal);
                    // Rows the vault kept locally do not count as dropped.
                    dropped = drop.Count - left.KeptLocal.Count;
                }

                // This PC's purges reach the account, unless there are more than may go without asking.
                if (state.Owed.Count > DropsWithoutAsking && confirmedDeleteCount != state.Owed.Count)
                    held = state.Owed.Count;
                else if (state.Owed.Count > 0)
                {
                    var refused = await PasswordBulkDelete.RunAsync(account.Api, state.Owed.ToList(), false,
                        account.Reauthenticate, null, state.Revs, ct).ConfigureAwait(false);
                    // Only the floors of ids the account accepted are removed; the refused ones
                    // keep theirs for the merge below.
                    foreach (string id in state.Owed.Except(refused).ToList()) state.Floors.Remove(id);
                    state.Owed.Clear();
                    state.Revs.Clear();
                    // One the account refused, another device having changed it since, comes back into the bin.
                    var back = await vault.MergeRemoteItemsAsync(listed.Items.Where(r => refused.Contains(r.Id)),
                        planned, state.Floors).ConfigureAwait(false);
                    takenBack.AddRange(back.Entries.Where(e => refused.Contains(e.Id)));
                    foreach (var entry in takenBack) await vault.DeleteAsync(entry.Id).ConfigureAwait(false);
                }
            }

            // The push comes after every pull step, so conflicts and drops are settled first. In a
            // delta pull remote holds only changed rows.
            await PushAsync(vault, account, remote, state, replace, sink, ct).ConfigureAwait(false);
            await SyncFilesAsync(vault, account, ct).ConfigureAwait(false);
            // A missing or empty cursor keeps the previous one.
            state.Cursor = listed.Cursor is { Length: > 0 } cursor ? cursor : state.Cursor;
            // State is saved only here, so an exception anywhere above leaves the last saved
            // cursor and owed list in place.
            SaveState(state);
            return new SyncOutcome(Math.Max(0, imported), dropped, held, copies, resurrected, kept, takenBack, rewrapped,
                recoveryLost);
        }
        catch (PasswordApiException ex) when (ex.Error == NotIncludedWord)
        {
            throw new SyncNotIncludedException(NotIncludedText);
        }
    }

    /// <summary>Notes ids purged on this PC, and the rev the account last took of each, so the next sync removes
    /// them from the account too unless another device changed them since.</summary>
    public static void RecordLocalDeletes(PasswordVault vault, IReadOnlyList<string> owed,
        IReadOnlyDictionary<string, long> floors, IReadOnlyDictionary<string, int> revs)
    {
        ArgumentNullException.ThrowIfNull(vault);
        var state = LoadState();
        // A union, so recording the same id twice is harmless; later floors and revs overwrite
        // earlier ones.
        state.Owed.UnionWith(owed);
        foreach (var (id, floor) in floors) state.Floors[id] = floor;
        foreach (var (id, rev) in revs) state.Revs[id] = rev;
        SaveState(state);
    }

    // Brings the keyrings in line: the account's is written when it has none, when this PC's own change
    // never reached it, or when replacing; a wrap changed elsewhere is handed back for the person to adopt.
    private static async Task<(SyncKeyring? Rewrapped, bool RecoveryLost)> SyncKeyringAsync(AccountLink account,
        SyncKeyring mine, SyncState state, bool replace, CancellationToken ct)
    {
        var remote = await account.SendAsync(c => account.Api.GetKeyringAsync(c), ct).ConfigureAwait(false);
        var theirs = remote?.ToSync();
        // No keyring on the account counts as Different, but the check below needs a keyring to
        // throw, so this PC's is written.
        var match = theirs is null ? VaultMatch.Different : PasswordSyncPlanner.Match(mine, theirs);
        if (match == VaultMatch.Same)
        {
            state.LastSyncedWrap = mine.WrappedDek;
            // Lost when this PC still holds the recovery wrap it last saw and the account's no
            // longer matches it.
            bool lost = state.Recovery is { Length: > 0 } had && mine.WrappedRecovery == had
                && theirs!.WrappedRecovery != had;
            state.Recovery = theirs!.WrappedRecovery;
            return (null, lost);
        }
        if (remote is not null && !replace && match == VaultMatch.Different)
            throw new PasswordSyncException("Your MelveLia account holds a different vault. Adopt it, or replace it with this PC's, in Settings.");
        // A wrap changed on another device is handed back for adopting, and nothing is written.
        if (remote is not null && !replace && !PasswordSyncPlanner.AccountMissedOwnChange(state.LastSyncedWrap, theirs!))
            return (theirs, false);
        await account.SendAsync(async c =>
        {
            await account.Api.PutKeyringAsync(mine, remote?.Rev ?? 0, c,
                mine.WrappedRecovery is null ? RecoveryWrite.Keep : RecoveryWrite.Set).ConfigureAwait(false);
            return 0;
        }, ct).ConfigureAwait(false);
        state.LastSyncedWrap = mine.WrappedDek;
        state.Recovery = mine.WrappedRecovery;
        return (null, false);
    }

    // Sends what changed here: new rows created, changed ones put over the rev the account holds (a rev
    // past both sides when they differ), and the revs the account took confirmed in the vault.
    private static async Task PushAsync(PasswordVault vault, AccountLink account,
        IReadOnlyDictionary<string, SyncCipherItem> remote, SyncState state, bool replace, SyncProgressSink? sink,
        CancellationToken ct)
    {
        // Rows whose removal is owed are never pushed back up.
        var rows = vault.ExportSyncBundle().Items.Where(i => !state.Owed.Contains(i.Id)).ToList();
        // New rows are those never pushed (or all rows when replacing) that the account did not
        // list.
        var creates = rows.Where(i => (i.PushedRev == 0 || replace) && !remote.ContainsKey(i.Id)).ToList();
        var puts = rows.Where(i => !creates.Contains(i) && (i.Rev != i.PushedRev
                || replace && remote.TryGetValue(i.Id, out var r) && r.Payload != i.Payload))
            .Select(i =>
            {
                // The account's listed rev, else the rev this PC last pushed. Local rev 4 against
                // account rev 6 is sent as 7, expecting 6.
                int expected = remote.TryGetValue(i.Id, out var r) ? r.Rev : i.PushedRev;
                return new SyncPut(i with { Rev = Math.Max(i.Rev, expected + 1) }, expected);
            })
            .ToList();
        int total = creates.Count + puts.Count, done = 0;
        sink?.Report(new SyncPush(0, total));
        var confirmed = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
        // The revs as exported, before any bump, paired below with the rev actually sent.
        var sentRev = rows.ToDictionary(i => i.Id, i => i.Rev, StringComparer.Ordinal);
        var refused = await PasswordBulkCreate.RunAsync(account.Api, creates, account.Reauthenticate,
            n => sink?.Report(new SyncPush(done += n, total)), ct).ConfigureAwait(false);
        foreach (var ok in creates.Where(i => !refused.Contains(i.Id)))
            confirmed[ok.Id] = (ok.Rev, ok.Rev);
        // At most 500 rows per request.
        foreach (var chunk in puts.Chunk(500))
        {
            var reply = await account.SendAsync(c => account.Api.PutEntriesAsync(chunk, c), ct).ConfigureAwait(false);
            var now = chunk.ToDictionary(p => p.Item.Id, p => p.Item.Rev, StringComparer.Ordinal);
            // A rev_conflict means the account moved meanwhile: the next sync settles that row.
            foreach (var ok in reply.Where(r => r.Result == "updated"))
                confirmed[ok.Id] = (sentRev[ok.Id], now[ok.Id]);
            sink?.Report(new SyncPush(done += chunk.Length, total));
        }
        if (confirmed.Count > 0)
            await vault.ConfirmPushedRevsAsync(confirmed).ConfigureAwait(false);
    }

    private sealed record Listing(List<SyncCipherItem> Items, List<string> DeletedIds, string? Cursor, bool Bootstrap);

    // Every page of the account's entries, from the cursor or, without one, all of them.
    private static async Task<Listing> ListAsync(AccountLink account, string? cursor, CancellationToken ct)
    {
        var items = new Dictionary<string, SyncCipherItem>(StringComparer.Ordinal);
        List<string> deleted = [];
        string? after = null, last = null;
        // A listing without a cursor is always a full one; any page can also mark it so.
        bool bootstrap = cursor is null;
        do
        {
            var page = await account.SendAsync(c => account.Api.ListEntriesAsync(cursor, after, c), ct).ConfigureAwait(false);
            // A row listed on more than one page keeps its last listing.
            foreach (var e in page.Entries) items[e.Id] = new SyncCipherItem(e.Id, e.Rev, e.Payload, e.Kind);
            deleted.AddRange(page.DeletedIds);
            bootstrap |= page.Bootstrap;
            // The cursor of the last page is the one saved.
            last = page.Cursor;
            after = page.NextAfter;
        } while (!string.IsNullOrEmpty(after));
        return new Listing(items.Values.ToList(), deleted, last, bootstrap);
    }

    private static void NoteRefused(IReadOnlyList<SeqRefusal> refused)
    {
        if (refused.Count == 0) return;
        try
        {
            // A refusal log that cannot be written does not fail the sync.
            File.AppendAllLines(VaultPaths.SyncRefusalsLogFile, refused.Select(r =>
                $"{DateTimeOffset.UtcNow:O} refused {r.Id} rev {r.Rev}: seq {r.Seq} under {r.Base}"
                + (r.OlderEnvelope ? ", an older envelope" : "") + (r.Purged ? ", purged here" : "")));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // --- the account connection and the sync state ----------------------------------------

    /// <summary>One session's client of the account's password routes.</summary>
    private sealed class AccountLink(HttpClient http, PasswordApiClient api, PasswordFileClient files) : IDisposable
    {
        public PasswordApiClient Api { get; } = api;
        public PasswordFileClient Files { get; } = files;
        public Func<CancellationToken, Task> Reauthenticate { get; } = VaultSyncService.Reauthenticate(http);

        public Task<T> SendAsync<T>(Func<CancellationToken, Task<T>> send, CancellationToken ct) =>
            PasswordApiRetry.SendAsync(send, Reauthenticate, ct);

        /// <summary>
        /// Disposing the link disposes its HttpClient and, with it, the handler.
        /// </summary>
        public void Dispose() => http.Dispose();
    }

    private static async Task<AccountLink> OpenAccountAsync(CancellationToken ct)
    {
        var session = await FreshSessionAsync(false, ct).ConfigureAwait(false);
        // Every account request goes through PinnedHttp's handler, with a 100-second timeout.
        var http = new HttpClient(PinnedHttp.Handler()) { Timeout = TimeSpan.FromSeconds(100) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        return new AccountLink(http, new PasswordApiClient(http, session.Origin), new PasswordFileClient(http, session.Origin));
    }

    /// <summary>What this PC remembers between syncs (<see cref="VaultPaths.SyncStateFile"/>).</summary>
    internal sealed class SyncState
    {
        [JsonPropertyName("cursor")] public string? Cursor { get; set; }
        [JsonPropertyName("last_synced_wrap")] public string? LastSyncedWrap { get; set; }
        [JsonPropertyName("recovery")] public string? Recovery { get; set; }
        [JsonPropertyName("owed")] public HashSet<string> Owed { get; set; } = new(StringComparer.Ordinal);
        [JsonPropertyName("floors")] public Dictionary<string, long> Floors { get; set; } = new(StringComparer.Ordinal);
        [JsonPropertyName("revs")] public Dictionary<string, int> Revs { get; set; } = new(StringComparer.Ordinal);
    }

    private static SyncState LoadState()
    {
        try
        {
            // A missing file, a JSON null or malformed JSON gives empty state: no cursor, so the
            // next sync is a full pull, and no owed removals. I/O errors reach the caller.
            return File.Exists(VaultPaths.SyncStateFile)
                ? JsonSerializer.Deserialize<SyncState>(File.ReadAllText(VaultPaths.SyncStateFile)) ?? new SyncState()
                : new SyncState();
        }
        catch (JsonException) { return new SyncState(); }
    }

    private static void SaveState(SyncState state)
    {
        string tmp = VaultPaths.SyncStateFile + ".tmp";
        // Written to a temporary file and moved over, so the state file is never left half
        // written.
        File.WriteAllText(tmp, JsonSerializer.Serialize(state));
        File.Move(tmp, VaultPaths.SyncStateFile, overwrite: true);
    }
}
