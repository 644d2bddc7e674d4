namespace MelveLia.Kdbx.Host;

/// <summary>One request, as <see cref="HostProtocol.Parse"/> reads it and <see cref="Session.Handle"/> runs it.</summary>
internal abstract record Request
{
    private Request() { }

    public sealed record Hello : Request { public static readonly Hello Instance = new(); }

    public sealed record Open(string Format, string Path, string Password, string? KeyfilePath,
        bool WantKinds, bool WantWebsites, bool WantFiles, bool Tags, bool History, bool Favorite, bool Passkeys) : Request
    {
        public string? KeyFilePath => KeyfilePath;
        public bool Kinds => WantKinds;
        public bool Websites => WantWebsites;
        public bool Files => WantFiles;
    }

    public sealed record Entries(int Offset, int Limit, bool Versions) : Request;

    public sealed record Attachment(int Ref, int Index) : Request;

    public sealed record Attach(int Ref, int Index, byte[] Data, bool Last) : Request;

    public sealed record Create(string Format, string Password, string Name) : Request;

    public sealed record Add(IReadOnlyList<VaultWriteEntry> Items) : Request;

    public sealed record Save : Request { public static readonly Save Instance = new(); }

    public sealed record Chunk(int Index) : Request;

    public sealed record Close : Request { public static readonly Close Instance = new(); }
}
