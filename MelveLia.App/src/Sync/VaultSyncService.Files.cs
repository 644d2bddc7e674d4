using System.Collections.Concurrent;
using MelveLia.App.Vault;
using MelveLia.Crypto;
using MelveLia.Crypto.Http;

namespace MelveLia.App.Sync;

// The files on logins: sent up and settled with each sync, read back from this PC or the account.
public static partial class VaultSyncService
{
    /// <summary>
    /// Used as a set, and the byte value is never read. It lasts for the process, so an id stays
    /// missing until restart.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Missing = new(StringComparer.Ordinal);

    /// <summary>The files the account answered it no longer holds, this session.</summary>
    public static IReadOnlySet<string> MissingFileIds => Missing.Keys.ToHashSet(StringComparer.Ordinal);

    /// <summary>The account's file limits as last read; null before they were.</summary>
    public static RemoteFileLimits? KnownFileLimits { get; private set; }

    public static LoginFileSync FileSync(string directory) => new(directory);

    /// <summary>The sealed copies kept on this PC when Settings says to keep files.</summary>
    public static LoginFileStore FileStore(string directory) => new(Path.Combine(directory, "login-files"));

    /// <summary>The account's file limits now, or the last known ones when it cannot be asked.</summary>
    public static async Task<RemoteFileLimits?> FileLimitsNowAsync()
    {
        // When not connected, or the origin is one sync refuses, nothing is sent and the last
        // known limits are returned, which are null if never read.
        if (!IsConnected || !CanSyncOrigin()) return KnownFileLimits;
        try
        {
            using var account = await OpenAccountAsync(default).ConfigureAwait(false);
            KnownFileLimits = await account.SendAsync(c => account.Files.LimitsAsync(c), default).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or PasswordApiException or PasswordSyncException
            or TaskCanceledException) { }
        return KnownFileLimits;
    }

    /// <summary>A file's content: from this PC's copy or the outbox, else fetched from the account (and
    /// kept when Settings says so).</summary>
    /// <exception cref="LoginFileGoneException">Neither this PC nor the account holds it.</exception>
    /// <exception cref="Dkf1RefusedException">The blob does not pass its check.</exception>
    public static async Task<byte[]> ReadFileAsync(Dkf1File file, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(file);
        string dir = VaultPaths.DirectoryPath;
        var store = FileStore(dir);
        // This PC's kept copy first, then an upload still waiting in the outbox; the account is
        // asked only when neither holds the blob.
        byte[]? blob = store.Read(file.Id) ?? FileSync(dir).Outbox.Read(file.Id);
        if (blob is null)
        {
            using var account = await OpenAccountAsync(ct).ConfigureAwait(false);
            blob = await account.SendAsync(c => account.Files.DownloadAsync(file.Id, c), ct).ConfigureAwait(false);
            if (blob is null)
            {
                // Recorded before throwing, so MissingFileIds reports it from now on.
                Missing[file.Id] = 0;
                throw new LoginFileGoneException(file.Id);
            }
            // The sealed blob is kept, never the opened content.
            if (new KeepFilesSettings(dir).KeepOnThisPc) store.Write(file.Id, blob);
        }
        // Every blob passes Dkf1.Open, including ones read from this PC.
        return Dkf1.Open(file, blob);
    }

    /// <summary>Reads every file of <paramref name="entries"/> before an export writes them; null when they have none.
    /// One that cannot be read is not in the reader, so the export leaves it out and counts it.</summary>
    public static async Task<Func<Dkf1File, byte[]>?> ExportFileReaderAsync(IReadOnlyList<LoginEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var read = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var file in FilesOf(entries))
        {
            try { read[file.Id] = await ReadFileAsync(file).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
        }
        // Null whenever nothing could be read, including when every file failed.
        return read.Count == 0 ? null : file => read[file.Id];
    }

    /// <summary>Brings this PC's copies in line with Settings: every file of the vault fetched and kept, or
    /// the kept copies let go. <paramref name="advanced"/> hears each file done.</summary>
    public static async Task KeepFilesAsync(PasswordVault vault, Action<int>? advanced)
    {
        ArgumentNullException.ThrowIfNull(vault);
        string dir = VaultPaths.DirectoryPath;
        var store = FileStore(dir);
        if (!new KeepFilesSettings(dir).KeepOnThisPc)
        {
            // Turning keeping off removes every kept copy at once.
            if (Directory.Exists(store.Directory)) Directory.Delete(store.Directory, recursive: true);
            return;
        }
        // Only files not kept yet. ReadFileAsync stores each one it fetches because keeping is on.
        foreach (var file in FilesOf(await vault.ListItemsAsync().ConfigureAwait(false)).Where(f => !store.Has(f.Id)))
        {
            // Only the side effect of storing is wanted, so the opened content is wiped straight
            // away.
            try { (await ReadFileAsync(file).ConfigureAwait(false)).Wipe(); }
            catch (Exception ex) when (ex is LoginFileGoneException or Dkf1RefusedException or HttpRequestException
                or PasswordApiException) { }
            // Called for failed files as well, so the count still reaches the total.
            advanced?.Invoke(1);
        }
    }

    private static IEnumerable<Dkf1File> FilesOf(IEnumerable<LoginEntry> entries) =>
        entries.SelectMany(e => LoginFiles.FileRecords(e.ExtrasJson)).Select(Dkf1File.FromRecord).OfType<Dkf1File>();

    // The file half of a sync: queued uploads sent, then the account told which blobs the rows now hold.
    private static async Task SyncFilesAsync(PasswordVault vault, AccountLink account, CancellationToken ct)
    {
        string dir = VaultPaths.DirectoryPath;
        var files = FileSync(dir);
        var keep = new KeepFilesSettings(dir).KeepOnThisPc ? FileStore(dir) : null;
        // Uploads are sent first, and the item list for settling is read only after they finish.
        // Kept copies are passed on only when Settings keeps files.
        await files.SendUploadsAsync(vault, account.Files, keep, account.Reauthenticate, ct).ConfigureAwait(false);
        await files.SettleAsync(await vault.ListItemsAsync().ConfigureAwait(false), account.Files, account.Reauthenticate, ct)
            .ConfigureAwait(false);
    }
}
