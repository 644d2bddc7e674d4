namespace MelveLia.Crypto;

/// <summary>
/// One message from the browser extension, as <see cref="NativeHostProtocol.ParseRequest"/> reads
/// it. Every origin in it is already a page origin (<see cref="NativeHostProtocol.TryParsePageOrigin"/>).
/// </summary>
public abstract record NativeHostRequest
{
    /// <summary>
    /// With a private constructor, only the nested records can derive, so the set of request kinds
    /// is closed.
    /// </summary>
    private NativeHostRequest() { }

    /// <summary>Is the app there, is the vault unlocked, is this browser paired.</summary>
    public sealed record Status : NativeHostRequest;

    /// <summary>The Unlock button: bring the vault forward (or start the app).</summary>
    public sealed record Unlock : NativeHostRequest;

    /// <summary>The logins a fill on this page could offer; no passwords.</summary>
    public sealed record Logins(string Origin) : NativeHostRequest;

    /// <summary>
    /// One saved login, by Id, to fill on the page at Origin.
    /// </summary>
    public sealed record Fill(string Id, string Origin) : NativeHostRequest;

    /// <summary>A sign-in the browser saw submitted, to keep as a new login.</summary>
    public sealed record Save(string Origin, string Url, string Title, string Username, string Password) : NativeHostRequest;

    /// <summary>A changed password for a saved login, with the username the person is asked about.</summary>
    public sealed record Update(string Id, string Origin, string Username, string Password) : NativeHostRequest;

    /// <summary>The page's address added to a saved login's websites.</summary>
    public sealed record AddWebsite(string Id, string Origin) : NativeHostRequest;

    /// <summary>A suggested password: a reserved login in the vault, its password parked in the host
    /// until the sign-up goes through. <see cref="Change"/> is the login it would change, if any;
    /// <see cref="Changes"/> is the extension's own note, handed back with the draft.</summary>
    public sealed record SaveDraft(string Origin, string Password, string Title, string? Change, string? Changes) : NativeHostRequest;

    /// <summary>A parked draft, asked for again by a restarted extension worker.</summary>
    public sealed record Draft(string Id, string Origin) : NativeHostRequest;

    /// <summary>
    /// The parked draft Id, finished with the username the sign-up used and an optional note.
    /// </summary>
    public sealed record FinishDraft(string Id, string Origin, string Username, string? Note) : NativeHostRequest;

    /// <summary>
    /// The parked draft Id, applied to the saved login named by Login.
    /// </summary>
    public sealed record ChangeFromDraft(string Id, string Origin, string Login) : NativeHostRequest;

    /// <summary>
    /// The parked draft Id, dropped.
    /// </summary>
    public sealed record DiscardDraft(string Id, string Origin) : NativeHostRequest;

    /// <summary>Pairing: the extension's public key and the browser it runs in.</summary>
    public sealed record Pair(string PublicKey, string? Browser) : NativeHostRequest;

    /// <summary>The extension holding the line for Auto-Type's page checks, with the focused tab's
    /// origin when it is a website.</summary>
    public sealed record AutoType(string? Origin) : NativeHostRequest;
}
