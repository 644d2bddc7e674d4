using System.Security.Cryptography;

namespace MelveLia.Kdbx.Host;

// State across a connection's requests: at most one database open for reading and at most one
// export in progress. Requests handle one at a time, but the host loop and its shutdown watcher
// can both reach into this, so access is serialized behind the gate.
sealed class Session : IDisposable {
    private const int ChunkBytes = 256 * 1024;
    private const long MaxCollectionBytes = 256L * 1024 * 1024;
    private const int MaxCollectionCount = 100_000;

    private readonly object _gate = new();

    private bool _disposed;
    private string _format = "";

    // --- reading ------------------------------------------------------------------------------------
    private VaultContents _database;
    private bool _websites;
    private bool _tags;
    private bool _history;
    private bool _favorite;

    // --- writing ------------------------------------------------------------------------------------
    private readonly KdbxWriteOptions _writeOptions;
    private List<VaultWriteEntry> _staged;
    private KdbxCredentials _credentials;
    private KdbxWriteOptions _options;
    private VaultFile _file;

    // The files every staged entry names, arriving from MelveLia over `attach`. They are wiped as
    // soon as the database is built, so peak memory is the entries plus the files once.
    private Dictionary<int, StagedFile> _files;
    private long _fileBytes;

    public Session() : this(new KdbxWriteOptions())
    {
    }

    internal Session(KdbxWriteOptions writeOptions)
    {
        _writeOptions = writeOptions;
    }

    // Runs one request. Anything the vault does that is not its format problem to answer escapes as a
    // ProtocolException, which the host answers with bad_request.
    public string Handle(Request request) => request switch
    {
        Request.Hello => HostProtocol.Hello(),
        Request.Open r => Open(r),
        Request.Entries r => Entries(r),
        Request.Attachment r => Attachment(r),
        Request.Attach r => Attach(r),
        Request.Create r => Create(r),
        Request.Add r => Add(r),
        Request.Save => Save(),
        Request.Chunk r => Chunk(r),
        Request.Close => Close(),
        _ => throw new ProtocolException("bad_request", "unknown request type"),
    };

    // --- reading ------------------------------------------------------------------------------------

    private string Open(Request.Open request)
    {
        // The previous database goes first, so it is not held while the new one is decrypted.
        lock (_gate)
        {
            CloseDatabase();
        }

        // Decrypt outside the gate: a large KDBX can take seconds to unlock, and every other
        // request must not have to wait for it.
        var database = VaultReader.Open(request.Format, request.Path, request.Password,
            request.KeyFilePath, request.Kinds, request.Files, request.History);

        lock (_gate)
        {
            // The importer is going away; take nothing new and leave nothing decrypted behind.
            if (_disposed)
            {
                database.Dispose();
                throw new ProtocolException("internal", "the importer is shutting down");
            }

            CloseDatabase();
            if (!request.Passkeys) database.DropPasskeys();
            _database = database;
            _websites = request.Websites;
            _tags = request.Tags;
            _history = request.History;
            _favorite = request.Favorite;

            return HostProtocol.Opened(database.Entries.Count, database.Info, database.Warnings,
                database.Attachments, database);
        }
    }

    private string Entries(Request.Entries request)
    {
        lock (_gate)
        {
            var database = _database
                ?? throw new ProtocolException("bad_request", "no database is open");

            // A page whose JSON would not fit in one frame is refused rather than truncated, and
            // MelveLia retries with a smaller limit. MelveLia asks in bounded pages already; this is the
            // backstop for entries with very long notes.
            //
            // 1 MiB, a quarter of the frame cap: a page costs several times its JSON to hold, since the
            // entry list and its projections coexist while it is built. The offset is clamped as well
            // as the limit, so an offset past the end gives an empty page and a stop rather than an
            // error MelveLia would have to special-case.
            var offset = Math.Clamp(request.Offset, 0, database.Entries.Count);
            var limit = Math.Min(request.Limit, database.Entries.Count - offset);
            var page = new List<VaultEntry>(limit);
            for (var i = 0; i < limit; i++) page.Add(database.Entries[offset + i]);

            var next = offset + limit;
            var models = HostProtocol.Entries(page, next >= database.Entries.Count ? null : next,
                _websites, _tags, _history, request.Versions, _favorite);

            if (System.Text.Encoding.UTF8.GetByteCount(models) > 1024 * 1024)
            {
                throw new VaultException(VaultError.Malformed,
                    "that page does not fit in one frame; retry with a smaller limit");
            }

            return models;
        }
    }

    // One chunk of an attachment, mirroring [Chunk] for a saved export: bounded frames rather than
    // one message, since a full-size passkey can run to roughly a megabyte of base64.
    private string Attachment(Request.Attachment request)
    {
        lock (_gate)
        {
            var database = _database
                ?? throw new ProtocolException("bad_request", "no database is open");
            var bytes = database.File(request.Ref)
                ?? throw new ProtocolException("bad_request", "no entry holds that file");

            var chunks = Math.Max(1, Chunks(bytes.Length));
            if (request.Index < 0 || request.Index >= chunks)
            {
                throw new ProtocolException("bad_request", "no such chunk");
            }

            var at = request.Index * ChunkBytes;
            var length = Math.Min(ChunkBytes, bytes.Length - at);
            return HostProtocol.Attachment(request.Ref, request.Index,
                bytes.AsSpan(at, length), last: request.Index == chunks - 1);
        }
    }

    // --- writing ------------------------------------------------------------------------------------

    // One chunk of one file, out of MelveLia, which reads them from wherever they live. Chunks arrive in
    // order per ref, and a file lives only between its first and last chunk.
    private string Attach(Request.Attach request)
    {
        lock (_gate)
        {
            var attached = false;
            try
            {
                if (_file is not null)
                {
                    throw new ProtocolException("bad_request", "this export has already been saved; create another");
                }

                var files = _files ?? throw new ProtocolException("bad_request", "no export has been created");
                if (!files.TryGetValue(request.Ref, out var file))
                {
                    if (request.Index != 0)
                    {
                        throw new ProtocolException("bad_request", "a file starts at chunk 0");
                    }

                    file = new StagedFile();
                    files[request.Ref] = file;
                }
                else
                {
                    if (file.Bytes is not null)
                    {
                        throw new ProtocolException("bad_request", "that file has already been attached");
                    }

                    if (request.Index != file.Chunks.Count)
                    {
                        throw new ProtocolException("bad_request", "chunks must arrive in order");
                    }
                }

                if (_fileBytes + request.Data.Length > MaxCollectionBytes)
                {
                    throw new VaultException(VaultError.Malformed,
                        "those files are too large to write to one file");
                }

                // Ownership moves to the export now; [WipeFiles] wipes everything it still holds.
                file.Chunks.Add(request.Data);
                attached = true;
                file.Length += request.Data.Length;
                _fileBytes += request.Data.Length;

                if (request.Last) file.Complete();
                return HostProtocol.Attached(request.Ref, request.Index, file.Length, request.Last);
            }
            catch
            {
                // A chunk that never reached the export's hands leaves with us.
                if (!attached) CryptographicOperations.ZeroMemory(request.Data);
                throw;
            }
        }
    }

    private string Create(Request.Create request)
    {
        if (!VaultWriter.CanWrite(request.Format))
        {
            throw new VaultException(VaultError.UnsupportedFormat,
                "MelveLia cannot write that format: " + request.Format);
        }

        lock (_gate)
        {
            CloseDraft();
            _credentials = KdbxCredentials.FromPassword(request.Password.AsSpan());
            _staged = new List<VaultWriteEntry>();
            _files = new Dictionary<int, StagedFile>();
            _fileBytes = 0;
            _options = _writeOptions with { DatabaseName = request.Name };
            _format = request.Format;
            return HostProtocol.Created();
        }
    }

    private string Add(Request.Add request)
    {
        lock (_gate)
        {
            if (_file is not null)
            {
                throw new ProtocolException("bad_request", "this export has already been saved; create another");
            }

            var staged = _staged ?? throw new ProtocolException("bad_request", "no export has been created");
            if (staged.Count + request.Items.Count > MaxCollectionCount)
            {
                throw new VaultException(VaultError.Malformed,
                    "that is more entries than MelveLia will write to one file");
            }

            // Every file an entry names must already be here, so the export never refers to a file
            // that was not attached.
            foreach (var item in request.Items)
            {
                foreach (var file in item.Entry.Files)
                {
                    if (_files is null || !_files.TryGetValue(file.Ref, out var found) || found.Bytes is null)
                    {
                        throw new ProtocolException("bad_request", "an entry names a file that has not been attached");
                    }
                }
            }

            staged.AddRange(request.Items);
            return HostProtocol.Added(request.Items.Count, staged.Count);
        }
    }

    private string Save()
    {
        lock (_gate)
        {
            if (_file is not null)
            {
                throw new ProtocolException("bad_request", "this export has already been saved; create another");
            }

            var staged = _staged ?? throw new ProtocolException("bad_request", "no export has been created");
            var credentials = _credentials ?? throw new ProtocolException("bad_request", "no export has been created");

            var files = (_files ?? new Dictionary<int, StagedFile>())
                .Where(f => f.Value.Bytes is not null)
                .ToDictionary(f => f.Key, f => f.Value.Bytes);

            _file = VaultWriter.Write(_format, staged, credentials, _options, files);
            _staged = null;
            WipeFiles();
            return HostProtocol.Saved(_file, Chunks(_file.Bytes.Length));
        }
    }

    private string Chunk(Request.Chunk request)
    {
        lock (_gate)
        {
            var file = _file ?? throw new ProtocolException("bad_request", "nothing has been saved");
            var chunks = Chunks(file.Bytes.Length);
            if (request.Index < 0 || request.Index >= chunks)
            {
                throw new ProtocolException("bad_request", "no such chunk");
            }

            var at = request.Index * ChunkBytes;
            var length = Math.Min(ChunkBytes, file.Bytes.Length - at);
            return HostProtocol.Chunk(request.Index, file.Bytes.AsSpan(at, length).ToArray(),
                last: request.Index == chunks - 1);
        }
    }

    private static int Chunks(int bytes) =>
        (bytes + ChunkBytes - 1) / ChunkBytes;

    private string Close()
    {
        lock (_gate)
        {
            CloseDatabase();
            CloseDraft();
            return HostProtocol.Closed();
        }
    }

    private void CloseDatabase()
    {
        _database?.Dispose();
        _database = null;
    }

    private void CloseDraft()
    {
        _credentials?.Dispose();
        _credentials = null;
        _file?.Dispose();
        _file = null;
        _staged = null;
        _options = null;
        _format = "";
        WipeFiles();
    }

    private void WipeFiles()
    {
        foreach (var file in _files?.Values ?? Enumerable.Empty<StagedFile>())
        {
            file.Wipe();
        }

        _files = null;
        _fileBytes = 0;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            CloseDatabase();
            CloseDraft();
        }
    }

    // The bytes of one file as they arrive, then assembled once joined. Arriving in chunks is the point:
    // MelveLia streams them out of its own storage rather than handing over one copy, so the client never
    // holds them twice on its side and the host holds them once.
    private sealed class StagedFile
    {
        public List<byte[]> Chunks { get; } = [];
        public long Length { get; set; }
        public byte[] Bytes { get; private set; }

        public void Complete()
        {
            var whole = new byte[Length];
            var at = 0;
            foreach (var chunk in Chunks)
            {
                chunk.CopyTo(whole, at);
                at += chunk.Length;
                CryptographicOperations.ZeroMemory(chunk);
            }

            Chunks.Clear();
            Bytes = whole;
        }

        public void Wipe()
        {
            foreach (var chunk in Chunks) CryptographicOperations.ZeroMemory(chunk);
            Chunks.Clear();
            if (Bytes is not null) CryptographicOperations.ZeroMemory(Bytes);
            Bytes = null;
        }
    }
}
