/*
 * Attaches sealed files to vault logins and carries them to the server in stages, tracked in a
 * file ledger and an outbox directory of blobs. Adding seals the plaintext, writes the blob to the
 * outbox, lists it in the ledger as an upload, then edits the login's extras; if that edit fails,
 * the outbox and ledger steps are undone. SendUploadsAsync later pushes each listed blob, dropping
 * it from ledger and outbox once stored, or taking the file back out of the login if the server
 * refuses it. SettleAsync then sends commit or delete calls for files whose login is fully pushed,
 * and clears the ledger entries the server has answered.
 */
using System.Text.Json.Nodes;
using MelveLia.Crypto.Http;

namespace MelveLia.Crypto;

public sealed class LoginFileSync
{
    /// <summary>
    /// Subdirectory of the constructor's directory where sealed blobs wait until they are uploaded
    /// or taken back.
    /// </summary>
    public const string OutboxDirectoryName = "file-outbox";

    /// <summary>
    /// Holds pending uploads, settle entries and refusals. Methods read it afresh with Load each
    /// time instead of keeping a copy, and change it only through Update.
    /// </summary>
    private readonly FileLedgerStore _ledger;
    /// <summary>
    /// Supplies a new file's added time when the caller gives none; defaults to the current UTC
    /// time in Unix milliseconds.
    /// </summary>
    private readonly Func<long> _nowMs;

    /// <summary>
    /// Ledger and outbox share one root, so both must be given the same directory on every run to
    /// stay paired.
    /// </summary>
    public LoginFileSync(string directory, Func<long>? nowMs = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _ledger = new FileLedgerStore(directory);
        Outbox = new LoginFileStore(Path.Combine(directory, OutboxDirectoryName));
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public LoginFileStore Outbox { get; }

    /// <summary>The ledger as it stands.</summary>
    public FileLedger Ledger() => _ledger.Load();

    /// <summary>The blob ids the ledger holds.</summary>
    public IReadOnlySet<string> Held() => _ledger.Load().Held;

    /// <summary>Whether one more file would be refused, and why.</summary>
    public static FileAddRefusal? CheckAdd(string? extras, long size, RemoteFileLimits? limits = null)
    {
        // A negative size is a caller error and throws; every other limit is reported as a refusal
        // value, with null meaning allowed.
        ArgumentOutOfRangeException.ThrowIfNegative(size);
        // The 100-file cap is tested first, so a full login reports AtCap even when the file is
        // also too large.
        if (LoginFiles.Count(extras) >= 100)
            return FileAddRefusal.AtCap;
        // Limits apply to the sealed blob's length, not the plaintext, and 536870912 bytes (512
        // MiB) is a fixed local ceiling.
        var bytes = Dkf1.BlobLength(size);
        if (bytes > 536870912L)
            return FileAddRefusal.TooLarge;
        // Without server limits only the local count and size ceilings apply.
        if (limits is null)
            return null;
        // A negative server value means no such limit. Example: limit 1000, used 900, blob 150
        // gives 1050 > 1000, so StorageFull.
        if (limits.MaxFileBytes >= 0 && bytes > limits.MaxFileBytes)
            return FileAddRefusal.TooLarge;
        if (limits.StorageLimitBytes >= 0 && limits.StorageUsedBytes + bytes > limits.StorageLimitBytes)
            return FileAddRefusal.StorageFull;
        return null;
    }

    /// <summary>Seal <paramref name="plaintext"/> and add it to login <paramref name="entryId"/>'s item.</summary>
    public Task<JsonObject> AddAsync(PasswordVault vault, string entryId, string name, string type,
        byte[] plaintext, RemoteFileLimits? limits)
        => AddAsync(vault, entryId, name, type, plaintext, limits, binnedToo: false, edit: true);

    /// <summary>
    /// Like AddAsync, but the change is not marked as an edit and the caller may keep an earlier
    /// added time.
    /// </summary>
    public Task<JsonObject> CopyAsync(PasswordVault vault, string entryId, string name, string type,
        long? addedAtMs, byte[] plaintext, RemoteFileLimits? limits)
        => AddAsync(vault, entryId, name, type, plaintext, limits, binnedToo: false, edit: false,
            addedAtMs: addedAtMs);

    /// <summary>
    /// Adds every imported file and counts, rather than throws, TooLarge and StorageFull refusals;
    /// other refusals still throw and end the import.
    /// </summary>
    public async Task<ImportFilesOutcome> AddImportedAsync(PasswordVault vault,
        IReadOnlyList<(string EntryId, ImportedLoginFiles Login)> logins, RemoteFileLimits? limits,
        Func<string, string> typeOf)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(logins);
        ArgumentNullException.ThrowIfNull(typeOf);
        // A private copy of the limits, so storage used can grow with each added file without
        // changing the caller's object.
        var bytesLeft = limits is null ? null
            : new RemoteFileLimits
            {
                MaxFileBytes = limits.MaxFileBytes,
                StorageLimitBytes = limits.StorageLimitBytes,
                StorageUsedBytes = limits.StorageUsedBytes,
            };
        var added = 0;
        var gained = new HashSet<string>(StringComparer.Ordinal);
        var tooLarge = 0;
        var maxBytes = -1L;
        var storageFull = 0;
        var pastCap = new List<(string, int)>();
        // False sorts before true, so logins not in the bin get the storage first; OrderBy is
        // stable, so input order holds within each group.
        foreach (var (entryId, login) in logins.OrderBy(static l => l.Login.Binned))
        {
            if (login.PastCap > 0) pastCap.Add((login.Title, login.PastCap));
            // Names are index-aligned with login.Files, and records below are keyed by that same
            // index.
            var names = ImportKey.Names(login.Files);
            var records = new Dictionary<int, JsonObject>();
            for (var i = 0; i < login.Files.Count; i++)
            {
                var file = login.Files[i];
                var name = names[i];
                // A file that arrived without bytes counts as too large, reported against the
                // current per-file cap.
                if (file.Bytes is not { } bytes)
                {
                    tooLarge++;
                    maxBytes = Cap(bytesLeft);
                    continue;
                }
                try
                {
                    // binnedToo lets files land on logins in the bin, which the public add paths
                    // refuse.
                    records[i] = await AddAsync(vault, entryId, name, typeOf(name), bytes, bytesLeft,
                        binnedToo: true, edit: false).ConfigureAwait(false);
                    added++;
                    gained.Add(entryId);
                    // Example: used 900 and a blob of 150 makes later files in this import see
                    // 1050 used.
                    if (bytesLeft is not null)
                        bytesLeft.StorageUsedBytes += Dkf1.BlobLength(bytes.Length);
                }
                catch (FileAddRefusedException e) when (e.Reason == FileAddRefusal.TooLarge)
                {
                    tooLarge++;
                    maxBytes = e.MaxBytes;
                }
                catch (FileAddRefusedException e) when (e.Reason == FileAddRefusal.StorageFull)
                {
                    storageFull++;
                }
            }
            // Maps each version ref to the records actually added for its file indexes; failed
            // files drop out and versions left with no file are omitted.
            var onVersions = login.VersionFiles
                .Select(v => (RefId: v.Key,
                    Files: new List<JsonObject>(v.Value.Where(records.ContainsKey)
                        .Select(i => records[i]))))
                .Where(v => v.Files.Count > 0)
                .ToDictionary(static v => v.RefId, static v => (IReadOnlyList<JsonObject>)v.Files, StringComparer.Ordinal);
            // History is only rewritten when at least one version gained a file.
            if (onVersions.Count > 0)
            {
                await vault.ChangeFilesAsync(entryId,
                    s => ItemHistory.WithVersionFiles(s.ExtrasJson, onVersions, JsonOpts),
                    edit: false).ConfigureAwait(false);
            }
        }
        return new ImportFilesOutcome(added, tooLarge, maxBytes, storageFull)
        {
            PastCap = pastCap,
            Gained = gained,
        };
    }

    /// <summary>
    /// Same cap Refuse puts on a TooLarge refusal: the server's per-file limit if set, capped at
    /// the local ceiling.
    /// </summary>
    private static long Cap(RemoteFileLimits? limits)
        => limits is { MaxFileBytes: >= 0 }
            ? Math.Min(limits.MaxFileBytes, 536870912L)
            : 536870912L;

    /// <summary>
    /// Checks the login once before sealing, so no blob is written for a file that would be
    /// refused, and again inside the change callback against the entry as it then stands.
    /// </summary>
    private async Task<JsonObject> AddAsync(PasswordVault vault, string entryId, string name,
        string type, byte[] plaintext, RemoteFileLimits? limits, bool binnedToo, bool edit,
        long? addedAtMs = null)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentException.ThrowIfNullOrEmpty(entryId);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(plaintext);
        if (string.IsNullOrWhiteSpace(name))
            throw new FileAddRefusedException(FileAddRefusal.NameEmpty);
        Refuse(await vault.GetAsync(entryId).ConfigureAwait(false), plaintext.Length, limits, binnedToo);
        var (file, blob) = Dkf1.Seal(plaintext);
        // The blob is in the outbox before the ledger lists the upload; SendUploadsAsync takes
        // back any listed upload whose blob is gone.
        Outbox.Write(file.Id, blob);
        _ledger.Update(l => l.WithUpload(new FileLedgerUpload(entryId, file.Id, blob.Length)));
        JsonObject? added = null;
        LoginEntry? before = null;
        LoginEntry? saved;
        try
        {
            saved = await vault.ChangeFilesAsync(entryId, current =>
            {
                // Measured again — a sync applied between the first read and here.
                Refuse(current, plaintext.Length, limits, binnedToo);
                // The entry as it was just before this add, used below to build the ledger's
                // record of the add.
                before = current;
                // Renames the file if the login already has one of that name.
                var unique = LoginFiles.UniqueName(LoginFiles.Names(current.ExtrasJson), name);
                added = file.ToRecord(unique, type, addedAtMs ?? _nowMs());
                return LoginFiles.WithAdded(current.ExtrasJson, added, JsonOpts);
            }, edit).ConfigureAwait(false);
            // A null result means the login is gone; throwing here sends it through the rollback
            // below.
            if (saved is null)
                throw new KeyNotFoundException(entryId);
        }
        catch
        {
            // Any failure, including a refusal raised in the callback, removes the upload and its
            // blob before the exception goes on.
            _ledger.Update(l => l.WithoutUpload(file.Id));
            Outbox.Delete(file.Id);
            throw;
        }
        // Queues a settle entry so the server hears about the file once the login is pushed, and
        // records the add with the saved revision.
        _ledger.Update(l => l.WithSettle(new FileLedgerSettle(entryId, file.Id))
            .WithAdded(file.Id, l.OnlyFilesSince(entryId, file.Id, before), saved.Rev));
        return added;
    }

    /// <summary>
    /// Returns whether the login named the blob. A blob never uploaded is wiped from the item's
    /// history with no edit marked; a sent one is removed as an edit.
    /// </summary>
    public async Task<bool> RemoveAsync(PasswordVault vault, string entryId, string blobId)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentException.ThrowIfNullOrEmpty(entryId);
        ArgumentException.ThrowIfNullOrEmpty(blobId);
        // Read before the change, so the choice of removal matches the ledger at the start of the
        // call.
        var unsent = _ledger.Load().Uploads.Any(u => u.Id == blobId);
        var named = false;
        await vault.ChangeFilesAsync(entryId, current =>
        {
            named = LoginFiles.Ids(current.ExtrasJson).Contains(blobId);
            return unsent
                ? ItemHistory.WithFileGone(current.ExtrasJson, blobId, JsonOpts)
                : LoginFiles.WithRemoved(current.ExtrasJson, blobId, JsonOpts);
        }, edit: !unsent).ConfigureAwait(false);
        // Both cases queue a settle; SettleAsync later commits or deletes depending on whether the
        // login's history still holds the blob.
        _ledger.Update(l => l.WithoutUpload(blobId).WithSettle(new FileLedgerSettle(entryId, blobId)));
        Outbox.Delete(blobId);
        return named;
    }

    /// <summary>
    /// Throws NameEmpty or NameTaken like the add paths; an unknown blob id leaves the login
    /// unchanged and raises nothing.
    /// </summary>
    public async Task RenameAsync(PasswordVault vault, string entryId, string blobId, string name)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentException.ThrowIfNullOrEmpty(entryId);
        ArgumentException.ThrowIfNullOrEmpty(blobId);
        ArgumentNullException.ThrowIfNull(name);
        if (string.IsNullOrWhiteSpace(name))
            throw new FileAddRefusedException(FileAddRefusal.NameEmpty);
        await vault.ChangeFilesAsync(entryId, current =>
        {
            // The taken-name test below removes this file first, so keeping its own name is not
            // refused.
            var record = LoginFiles.RecordOf(current.ExtrasJson, blobId);
            if (record is null)
                return current.ExtrasJson;
            // Refuse like the add paths: another file already carries that name.
            if (LoginFiles.Names(LoginFiles.WithRemoved(current.ExtrasJson, blobId, JsonOpts))
                .Contains(name, StringComparer.Ordinal))
                throw new FileAddRefusedException(FileAddRefusal.NameTaken);
            if (record["name"] is JsonValue v && v.TryGetValue<string>(out var held)
                && held == name)
                return current.ExtrasJson; // Nothing new.
            return LoginFiles.WithRenamed(current.ExtrasJson, blobId, name, JsonOpts);
        }, edit: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns counts sent and refused plus how many uploads were left untried when a transient
    /// failure stopped the pass.
    /// </summary>
    public async Task<UploadPass> SendUploadsAsync(PasswordVault vault, PasswordFileClient client,
        LoginFileStore? keep, Func<CancellationToken, Task> reauthenticate, CancellationToken ct = default,
        PasswordFileParts? parts = null)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(client);
        var sent = 0;
        var refused = 0;
        var uploads = _ledger.Load().Uploads;
        for (var i = 0; i < uploads.Count; i++)
        {
            var u = uploads[i];
            if (!_ledger.Load().Uploads.Any(x => x.Id == u.Id)) // taken back mid-pass
                continue;
            // A missing blob or a login no longer in the vault takes the upload back without
            // recording a refusal.
            var blob = Outbox.Read(u.Id);
            if (blob is null || !await HasLoginAsync(vault, u.EntryId).ConfigureAwait(false))
            {
                await TakeBackAsync(vault, u, null).ConfigureAwait(false);
                continue;
            }
            FileUpload answer;
            try
            {
                // For part uploads the stored upload id is read from the ledger on every attempt,
                // and each newly opened id is saved there, so a retry or a later pass can resume.
                answer = await PasswordApiRetry.SendAsync(c => parts is null
                            ? client.UploadAsync(u.Id, u.EntryId, blob, c)
                            : parts.UploadAsync(u.Id, u.EntryId, blob, _ledger.Load().Uploads
                                    .FirstOrDefault(x => x.Id == u.Id)?.UploadId,
                                open => _ledger.Update(l => l.WithUploadId(u.Id, open)), c),
                    reauthenticate, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (Transient(e, ct))
            {
                // Example: 5 uploads failing transiently at i = 2 report 3 left, the current one
                // included; non-transient errors propagate.
                return new UploadPass(sent, refused, uploads.Count - i);
            }
            if (answer.Result == FileUploadResult.Stored)
            {
                // Order: ledger first, then the optional keep copy, then the outbox blob.
                _ledger.Update(l => l.WithoutUpload(u.Id));
                keep?.Write(u.Id, blob);
                Outbox.Delete(u.Id);
                sent++;
                continue;
            }
            if (answer.Result == FileUploadResult.LoginInBin)
            {
                // A positive count means every waiting upload for this login was refused together,
                // this one included; otherwise it is refused alone below.
                var followed = await FollowBinAsync(vault, u).ConfigureAwait(false);
                if (followed > 0)
                {
                    refused += followed;
                    continue;
                }
            }
            // Any result not listed here, other than Stored, is recorded as IdTaken.
            var refusal = answer.Result switch
            {
                FileUploadResult.TooLarge => FileRefusal.TooLarge,
                FileUploadResult.StorageFull => FileRefusal.StorageFull,
                FileUploadResult.LoginInBin => FileRefusal.LoginInBin,
                _ => FileRefusal.IdTaken,
            };
            // -1 marks a refusal that came with no size limit.
            await TakeBackAsync(vault, u, new FileLedgerRefused(u.EntryId, u.Id, refusal,
                answer.MaxBytes ?? -1)).ConfigureAwait(false);
            refused++;
        }
        return new UploadPass(sent, refused, 0);
    }

    /// <summary>
    /// rows are the logins to check; settle entries for ids absent from rows count as done and are
    /// cleared.
    /// </summary>
    public async Task<int> SettleAsync(IReadOnlyList<LoginEntry> rows, PasswordFileClient client,
        Func<CancellationToken, Task> reauthenticate, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(client);
        var due = _ledger.Load().Settle;
        if (due.Count == 0) return 0;
        var byId = new Dictionary<string, LoginEntry>(StringComparer.Ordinal);
        // TryAdd keeps the first row for a repeated id.
        foreach (var r in rows) byId.TryAdd(r.Id, r);
        var done = new List<FileLedgerSettle>();
        var commits = new List<FileLedgerSettle>();
        var deletes = new List<FileLedgerSettle>();
        foreach (var s in due)
        {
            if (!byId.TryGetValue(s.EntryId, out var login)) { done.Add(s); continue; }
            // Settles for logins with unpushed changes wait for a later call.
            if (!FullyPushed(login)) continue;
            if (ItemHistory.HeldFileIds(login.ExtrasJson).Contains(s.Id))
                commits.Add(s);
            else
                deletes.Add(s);
        }
        // Commits go before deletes, in batches of 500. Example: 650 commits and 50 deletes send
        // 500 commits, then 150 commits with 50 deletes.
        var all = commits.Select(s => (s, commit: true)).Concat(deletes.Select(s => (s, commit: false))).ToList();
        for (var at = 0; at < all.Count; at += 500)
        {
            var part = all.Skip(at).Take(500).ToList();
            var batchCommits = part.Where(x => x.commit).Select(x => x.s).ToList();
            var batchDeletes = part.Where(x => !x.commit).Select(x => x.s).ToList();
            FileBatchReply reply;
            try
            {
                reply = await PasswordApiRetry.SendAsync(
                    t => client.BatchAsync(
                        [.. batchCommits.Select(s => new FileCommit(s.EntryId, s.Id))],
                        [.. batchDeletes.Select(s => new FileDelete(s.EntryId, s.Id))],
                        t),
                    reauthenticate, ct).ConfigureAwait(false);
            }
            catch (PasswordApiException e) when (e.StatusCode == 403 && batchDeletes.Count > 0)
            {
                // A 403 on a batch with deletes retries its commits alone; its deletes stay
                // queued, and a batch of only deletes is skipped.
                if (batchCommits.Count == 0) continue;
                var commitsReply = await PasswordApiRetry.SendAsync(
                    t => client.BatchAsync([.. batchCommits.Select(s => new FileCommit(s.EntryId, s.Id))],
                        [], t),
                    reauthenticate, ct).ConfigureAwait(false);
                reply = new FileBatchReply { Commit = commitsReply.Commit };
                // Cleared so the loop below does not read delete results the retry never returned.
                batchDeletes = [];
            }
            for (var i = 0; i < batchCommits.Count; i++)
                if (CommitDone.Contains(reply.Commit[i].Result)) done.Add(batchCommits[i]);
            for (var i = 0; i < batchDeletes.Count; i++)
                if (DeleteDone.Contains(reply.Delete[i].Result)) done.Add(batchDeletes[i]);
        }
        _ledger.Update(l => l.WithoutSettle(done));
        return done.Count;
    }

    /// <summary>
    /// Queues a settle entry for each pair, all in one ledger update.
    /// </summary>
    public void NoteReleased(IReadOnlyList<(string EntryId, string BlobId)> released)
    {
        ArgumentNullException.ThrowIfNull(released);
        if (released.Count == 0) return;
        _ledger.Update(l =>
        {
            foreach (var (entryId, blobId) in released) l = l.WithSettle(new FileLedgerSettle(entryId, blobId));
            return l;
        });
    }

    public void DismissRefused(IEnumerable<string> blobIds)
    {
        ArgumentNullException.ThrowIfNull(blobIds);
        _ledger.Update(l => l.WithoutRefused(blobIds));
    }

    private static void Refuse(LoginEntry entry, long size, RemoteFileLimits? limits, bool binnedToo)
    {
        // A login in the bin refuses new files unless binnedToo is set.
        if (entry.IsDeleted && !binnedToo)
            throw new FileAddRefusedException(FileAddRefusal.LoginInBin);
        // TooLarge carries the effective per-file cap, e.g. a server limit of 10 MiB gives 10 MiB
        // and no limits give 512 MiB; other reasons carry -1.
        if (CheckAdd(entry.ExtrasJson, size, limits) is { } reason)
            throw new FileAddRefusedException(reason,
                reason == FileAddRefusal.TooLarge
                    ? limits is { MaxFileBytes: >= 0 }
                        ? Math.Min(limits.MaxFileBytes, 536870912L)
                        : 536870912L
                    : -1);
    }

    /// <summary>
    /// Strips the file from the login's extras and history without marking an edit, then clears its
    /// upload and settle entries, records the refusal if one is given, and deletes the blob.
    /// </summary>
    private async Task TakeBackAsync(PasswordVault vault, FileLedgerUpload u, FileLedgerRefused? refused)
    {
        await vault.ChangeFilesAsync(u.EntryId,
            current => ItemHistory.WithFileGone(current.ExtrasJson, u.Id, JsonOpts),
            edit: false).ConfigureAwait(false);
        _ledger.Update(l =>
        {
            l = l.WithoutUpload(u.Id).WithoutSettle([new FileLedgerSettle(u.EntryId, u.Id)]);
            return refused is null ? l : l.WithRefused(refused);
        });
        Outbox.Delete(u.Id);
    }

    /// <summary>
    /// Refuses all of a login's waiting uploads and drops its local item, but only if the upload
    /// has OnlySince and every waiting upload of that login has RevAfter.
    /// </summary>
    private async Task<int> FollowBinAsync(PasswordVault vault, FileLedgerUpload u)
    {
        if (u.OnlySince is not { } since)
            return 0;
        var waiting = _ledger.Load().Uploads.Where(x => x.EntryId == u.EntryId).ToList();
        if (waiting.Count == 0 || !waiting.All(x => x.RevAfter is not null))
            return 0;
        // Example: RevAfter values 7 and 8 require the login's current revision to be 8.
        var last = waiting.Max(x => x.RevAfter!.Value);
        var follow = false;
        var saved = await vault.ChangeFilesAsync(u.EntryId, current =>
        {
            // The login's pushed revision must still equal OnlySince, with no revision beyond the
            // latest upload and no drop by sync; otherwise extras stay as they are.
            follow = current.PushedRev == since && current.Rev == last && !current.DroppedBySync;
            if (!follow) return current.ExtrasJson;
            var extras = current.ExtrasJson;
            foreach (var w in waiting)
                extras = ItemHistory.WithFileGone(extras, w.Id, JsonOpts);
            return extras;
        }, edit: false).ConfigureAwait(false);
        if (!follow || saved is null) return 0;
        // Drops the local copy of the login at the revision just saved.
        await vault.DropLocalItemsAsync([u.EntryId],
            new Dictionary<string, int>(StringComparer.Ordinal) { [u.EntryId] = saved.Rev }).ConfigureAwait(false);
        _ledger.Update(l =>
        {
            foreach (var w in waiting)
                l = l.WithoutUpload(w.Id).WithoutSettle([new FileLedgerSettle(w.EntryId, w.Id)])
                    .WithRefused(new FileLedgerRefused(w.EntryId, w.Id, FileRefusal.LoginInBin, -1));
            return l;
        });
        foreach (var w in waiting)
            Outbox.Delete(w.Id);
        return waiting.Count;
    }

    /// <summary>
    /// Only KeyNotFoundException means the login is gone; other failures propagate.
    /// </summary>
    private static async Task<bool> HasLoginAsync(PasswordVault vault, string id)
    {
        try
        {
            await vault.GetAsync(id).ConfigureAwait(false);
            return true;
        }
        catch (KeyNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Cancellation counts as transient only when the caller's token did not request it; 401 and
    /// 403 API errors are not transient, so they propagate.
    /// </summary>
    private static bool Transient(Exception ex, CancellationToken ct)
        => ex switch
        {
            OperationCanceledException => !ct.IsCancellationRequested,
            HttpRequestException => true,
            PasswordApiException pe => pe.StatusCode is not (401 or 403),
            _ => ex is PasswordSyncException,
        };

    /// <summary>
    /// PushedRev above zero requires at least one push; the revision must also equal the pushed
    /// one, with no drop by sync.
    /// </summary>
    private static bool FullyPushed(LoginEntry login)
        => login.PushedRev > 0 && login.Rev == login.PushedRev && !login.DroppedBySync;

    /// <summary>
    /// Server answers after which a commit is not retried.
    /// </summary>
    private static readonly HashSet<string> CommitDone = ["committed", "not_found", "wrong_entry"];

    /// <summary>
    /// Server answers after which a delete is not retried.
    /// </summary>
    private static readonly HashSet<string> DeleteDone = ["deleted", "not_found", "wrong_entry"];

    /// <summary>
    /// Default options, shared by every extras rewrite here.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new();
}
