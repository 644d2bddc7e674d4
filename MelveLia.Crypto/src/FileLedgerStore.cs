using System.Text.Json;

namespace MelveLia.Crypto;

/// <summary>
/// The encrypted vault's in-progress-file ledger, kept BESIDE the vault and apart from it.
/// Every read and write of it goes through this one seam, so its shape is written down here
/// and nowhere else.
///
/// It holds a row per upload still in flight, a row per credential waiting to commit and a
/// row per refused file (with why and how large). One file on purpose, not one per import,
/// read and written under one process-wide lock. A ledger that cannot be read reads as none
/// at all: progress is merely invisible and nothing is lost.
/// </summary>
public sealed class FileLedgerStore
{
    /// <summary>The name the ledger is kept under, next to the vault file.</summary>
    public const string FileName = "password-files.json";

    public FileLedgerStore(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        Path = System.IO.Path.Combine(directory, FileName);
    }

    /// <summary>Where the ledger lives (a JSON document).</summary>
    public string Path { get; }

    /// <summary>
    /// Static, so every store in the process shares this lock, even stores for different
    /// directories.
    /// </summary>
    static readonly object Gate = new();

    // snake_case property names on disk
    static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    // NOTE: this read-modify-write is process-local. It serializes the app's OWN imports —
    // another process changing the ledger between our load and our write would still be
    // lost. Update below is the only intended writer; code that wants to touch the ledger
    // goes through that.

    /// <summary>What is in the ledger now.</summary>
    public FileLedger Load()
    {
        // Taking the same lock as Update means a Load in this process never runs in the middle of
        // a write.
        lock (Gate) return LoadLocked();
    }

    /// <summary>
    /// Reads, applies <paramref name="change"/>, and writes back — unless <paramref name="change"/>
    /// turned out to change nothing, in which case the file is left untouched (so a tick that
    /// was already in step is not a pointless write). Returns what the ledger is after.
    /// </summary>
    public FileLedger Update(Func<FileLedger, FileLedger> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        lock (Gate)
        {
            var before = LoadLocked();
            var after = change(before);
            // Returning before without writing relies on Equals comparing the ledgers by content;
            // if it compared references, every Update would rewrite the file.
            if (after.Equals(before)) return before;
            // The directory may not exist yet. It cannot be null here because Path was combined
            // from a non-blank directory.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            DurableFile.WriteAllText(Path, JsonSerializer.Serialize(new Shape(after), JsonOpts));
            return after;
        }
    }

    FileLedger LoadLocked()
    {
        try
        {
            // A missing file is simply an empty ledger, as on first run.
            if (!File.Exists(Path)) return FileLedger.Empty;
            var shape = JsonSerializer.Deserialize<Shape>(File.ReadAllText(Path), JsonOpts);
            if (shape is null) return FileLedger.Empty;
            // a row with no entry or no name is not something to be told about
            var uploads = (shape.Uploads ?? [])
                .Where(u => u is not null && Has(u.EntryId) && Has(u.Id))
                .ToList();
            var settle = (shape.Settle ?? [])
                .Where(s => s is not null && Has(s.EntryId) && Has(s.Id))
                .ToList();
            // a reason this build does not know reads as no row at all
            var refused = (shape.Refused ?? [])
                .Where(r => r is not null && Has(r.EntryId) && Has(r.Id))
                .Select(r => Enum.TryParse<FileRefusal>(r.Reason, out var why)
                    ? new FileLedgerRefused(r.EntryId, r.Id, why, r.MaxBytes)
                    : null)
                .OfType<FileLedgerRefused>()
                .ToList();
            return new FileLedger
            {
                Uploads = new EquatableList<FileLedgerUpload>(uploads),
                Settle = new EquatableList<FileLedgerSettle>(settle),
                Refused = new EquatableList<FileLedgerRefused>(refused),
            };
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException
            or NotSupportedException)
        {
            // An unreadable ledger reads as empty, so the next Update starts from empty and
            // overwrites it, unless the change leaves it empty. Exceptions of any other type still
            // propagate.
            return FileLedger.Empty;
        }
    }

    /// <summary>
    /// Null and empty both count as absent.
    /// </summary>
    internal static bool Has(string? s) => !string.IsNullOrEmpty(s);

    // the on-disk shape, written out here and nowhere else — saved as is, so a change is
    // a change to THIS and (when an old copy is in the wild) to Load with it
    sealed class Shape
    {
        public int V { get; set; } = 1;
        public List<FileLedgerUpload>? Uploads { get; set; }
        public List<FileLedgerSettle>? Settle { get; set; }
        public List<RefusedRow>? Refused { get; set; } // an older JSON just has none

        /// <summary>
        /// The deserializer needs this constructor.
        /// </summary>
        public Shape() { }
        public Shape(FileLedger l)
        {
            Uploads = [.. l.Uploads];
            Settle = [.. l.Settle];
            // The reason is stored by name, and LoadLocked reads it back by name with
            // Enum.TryParse.
            Refused = [.. l.Refused.Select(r => new RefusedRow
                { EntryId = r.EntryId, Id = r.Id, Reason = r.Reason.ToString(), MaxBytes = r.MaxBytes })];
        }
    }

    sealed class RefusedRow
    {
        public string? EntryId { get; set; }
        public string? Id { get; set; }
        public string? Reason { get; set; }
        /// <summary>
        /// A row written without max_bytes loads as -1.
        /// </summary>
        public long MaxBytes { get; set; } = -1;
    }
}
