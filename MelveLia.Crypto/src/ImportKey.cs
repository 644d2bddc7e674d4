using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MelveLia.Crypto;

/// <summary>
/// What makes two imports the SAME credential — the key that keeps an export you run twice
/// from coming out as two items.
///
/// A key is the credential's <see cref="Core"/> — kind, title, account, secret, websites,
/// TOTP secret, extra data, notes, folder and custom fields — followed by its files (name,
/// size and digest). Every part is framed by its length, so no two different credentials
/// build the same key.
/// </summary>
internal static class ImportKey
{
    /// <summary>
    /// A candidate's whole key: its <see cref="Core"/>, then its <paramref name="files"/>
    /// ordered by name, size and digest. A file without a digest is marked with <c>-</c>.
    /// <paramref name="masked"/> is handed on to <see cref="Core"/>.
    /// </summary>
    public static string Of(LoginEntry entry, IReadOnlyList<FileKey> files, bool masked = true)
    {
        ArgumentNullException.ThrowIfNull(files);
        var sb = new StringBuilder(Core(entry, masked));
        // Sorting makes the key independent of file order. Same-named files are ordered by size,
        // then digest.
        var keys = files.OrderBy(f => f.Name, StringComparer.Ordinal)
            .ThenBy(f => f.Size).ThenBy(f => f.Digest, StringComparer.Ordinal).ToList();
        // The count comes first, so no files ("#0;") can't blur into what follows.
        Count(sb, keys.Count);
        foreach (var (name, size, digest) in keys)
        {
            Part(sb, name); Part(sb, size.ToString(CultureInfo.InvariantCulture));
            // The dash is left unframed. A framed digest always starts with a digit, so the two
            // never read alike.
            if (digest is null) sb.Append('-'); else Part(sb, digest);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The credential without its files: kind, title and account (trimmed, lower case), the
    /// password, the websites (URL trimmed and lower case, with their match mode — duplicates
    /// dropped and sorted, so their order does not matter), the TOTP secret, the extra data
    /// by key, the notes, the folder and the custom fields. With <paramref name="masked"/>
    /// each custom field also records whether it is concealed.
    /// </summary>
    public static string Core(LoginEntry entry, bool masked = true)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var sb = new StringBuilder();
        Part(sb, entry.Kind);
        // Title and account are folded, so " GitHub" and "github" match. The password is compared
        // exactly.
        Part(sb, Fold(entry.Title));
        Part(sb, Fold(entry.Username));
        Part(sb, entry.Password);
        // Distinct runs after folding, so "A.com" and "a.com " with the same match mode count
        // once.
        var sites = LoginWebsites.Of(entry)
            .Select(w => (Url: Fold(w.Url), Match: LoginWebsites.NameOf(w.Match)))
            .Distinct()
            .OrderBy(w => w.Url, StringComparer.Ordinal)
            .ThenBy(w => w.Match, StringComparer.Ordinal)
            .ToList();
        Count(sb, sites.Count);
        foreach (var (url, match) in sites) { Part(sb, url); Part(sb, match); }
        Part(sb, entry.TotpSecret);
        // key ORDER does not matter — two containers walking the same data in a
        // different order are the same credential; the count still does
        var pairs = entry.Data.OrderBy(p => p.Key, StringComparer.Ordinal).ToList();
        Count(sb, pairs.Count);
        foreach (var (key, value) in pairs) { Part(sb, key); Part(sb, value); }
        Part(sb, entry.Notes);
        Part(sb, entry.Folder);
        var fields = (entry.CustomFields ?? FieldList.Empty)
            .Select(f => (f.Name, f.Value, Concealed: masked && f.Concealed))
            .OrderBy(f => f.Name, StringComparer.Ordinal)
            .ThenBy(f => f.Value, StringComparer.Ordinal)
            .ThenBy(f => f.Concealed)
            .ToList();
        Count(sb, fields.Count);
        foreach (var (name, value, concealed) in fields)
        {
            Part(sb, name); Part(sb, value);
            // Without masked no marker is written, so a masked key never equals an unmasked one.
            if (masked) sb.Append(concealed ? '*' : '=');
        }
        return sb.ToString();
    }

    /// <summary>One incoming import's whole key. A passkey is keyed by its rpId and
    /// credential id; anything else by its stored form and — for a login — its files.
    /// <paramref name="masked"/>: see <see cref="Core"/>.</summary>
    public static string Row(ImportedEntry row, bool masked = true)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Only rpId and credential id key a passkey, so a renamed copy still matches.
        if (row.Passkey is { } pk)
        {
            var w = new StringBuilder();
            Part(w, "passkey");
            Part(w, pk.RpId);
            Part(w, pk.CredentialId);
            return w.ToString();
        }
        var stored = VaultImport.AsStored(row);
        // Only a login's files enter the key; any other kind keys as having none.
        return Of(stored, row.IsLogin ? FilesOf(row.Files) : [], masked);
    }

    /// <summary>
    /// A holding's files as their keys: name, size and digest. A file with no digest is
    /// keyed by its position instead, a stand-in no imported file carries.
    /// </summary>
    public static IReadOnlyList<FileKey> FilesOf(LoginEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var keys = new List<FileKey>();
        keys.AddRange(LoginFiles.Keys(entry.ExtrasJson).Select((f, i) =>
            new FileKey(f.name, f.size, f.digest ?? "!" + i.ToString(CultureInfo.InvariantCulture))));
        return new EquatableList<FileKey>(keys);
    }

    /// <summary>
    /// An import's files as their keys: the names they will be saved under
    /// (<see cref="Names"/>), their sizes and their digests (<see cref="DigestOf"/>).
    /// </summary>
    public static IReadOnlyList<FileKey> FilesOf(IReadOnlyList<ImportedFile> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        var names = Names(files);
        var keys = new List<FileKey>();
        // names[i] lines up with files[i], since Names keeps their order and count.
        keys.AddRange(files.Select((f, i) => new FileKey(names[i], f.Size, DigestOf(f))));
        return new EquatableList<FileKey>(keys);
    }

    /// <summary>
    /// The digest of an import's file: the SHA-256 of its bytes when they were read, else
    /// its host reference, else <c>null</c>.
    /// </summary>
    static string? DigestOf(ImportedFile file)
    {
        // Read bytes win over a host reference. The "ref:" prefix has a colon, which base64 never
        // does, so the two kinds never collide.
        return file.Bytes is { } bytes ? Dkp2.B64(SHA256.HashData(bytes))
            : file.HostRef is { } hostRef ? "ref:" + hostRef.ToString(CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// A candidate's files under the names they will be saved with
    /// (<see cref="LoginFiles.UniqueName"/>, in the order they are saved) — an empty name
    /// becomes <c>file</c>.
    /// </summary>
    public static IReadOnlyList<string> Names(IReadOnlyList<ImportedFile> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        var used = new List<string>(files.Count);
        foreach (var f in files)
        {
            // A blank or whitespace-only name becomes "file"; any other name is kept untrimmed.
            var name = f.Name.Trim().Length > 0 ? f.Name : "file";
            // Each name is made unique against the earlier ones, so the order here must match the
            // save order.
            used.Add(LoginFiles.UniqueName(used, name));
        }
        return used;
    }

    /// <summary>
    /// Which of the <paramref name="wants"/> are NOT among <paramref name="has"/>, as their
    /// POSITIONS, counting each occurrence once. <c>null</c> when every one is covered, and
    /// also when the holding keeps a file that none of the <paramref name="wants"/> claimed.
    /// </summary>
    public static IReadOnlyList<int>? Missing(IReadOnlyList<FileKey> has, IReadOnlyList<FileKey> wants)
    {
        ArgumentNullException.ThrowIfNull(has);
        ArgumentNullException.ThrowIfNull(wants);
        var pool = new Dictionary<FileKey, int>(); // the HOLDING's copies, eaten as the imports claim theirs
        // Counts copies, so a holding with the same file twice can cover two wants.
        foreach (var f in has) pool[f] = pool.GetValueOrDefault(f) + 1;
        var missing = new List<int>();
        for (var i = 0; i < wants.Count; i++)
        {
            // Example: has [A, A], wants [A, B, A] gives [1]. Has [A, C], wants [A, B] gives null,
            // because C stays unclaimed.
            if (pool.GetValueOrDefault(wants[i]) > 0) pool[wants[i]]--; else missing.Add(i);
        }
        // No misses also returns null.
        if (missing.Count != 0 && !pool.Values.Any(n => n > 0)) return missing;
        return null;
    }

    /// <summary>
    /// Invariant lower case, so keys don't depend on the current culture.
    /// </summary>
    static string Fold(string value) => value.Trim().ToLowerInvariant();

    /// <summary>
    /// Value equality makes it a dictionary key. A null digest only equals another null.
    /// </summary>
    internal readonly record struct FileKey(string Name, long Size, string? Digest = null);

    // The LENGTH frames every part, so no two different credentials build the same core;
    // # starts a count and ; ends it.
    static void Part(StringBuilder sb, string value)
        => sb.Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value);

    static void Count(StringBuilder sb, int count)
        => sb.Append('#').Append(count.ToString(CultureInfo.InvariantCulture)).Append(';');
}
