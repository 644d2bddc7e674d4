using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelveLia.Crypto;

/// <summary>
/// The paired browser extensions, kept in one file in the app's folder: wrapped by the caller's
/// protect/unprotect (DPAPI for the current user), and each pairing carrying a MAC under the vault
/// (<see cref="ILocalStateAuthenticator.LocalStateMac"/>), so a pairing another vault or another
/// program wrote does not check out. A file that cannot be unwrapped reads as no pairings.
/// </summary>
public sealed class NativeHostPairings(string folder, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect,
    ILocalStateAuthenticator localState)
{
    public const string FileName = "native-host-pairings.dat";
    private const string Purpose = "browser pairing";

    private readonly object _gate = new();
    private List<Pairing>? _all;

    public sealed record Pairing(string Id, string PublicKey, string Browser, DateTimeOffset Created, string? Mac);

    public IReadOnlyList<Pairing> All
    {
        // This returns a copy, so callers never hold the cached list the lock guards.
        get { lock (_gate) return [.. Loaded()]; }
    }

    /// <summary>Whether the pairing is the one this vault recorded; null while the vault is locked.</summary>
    public bool? Verified(Pairing pairing)
        => localState.LocalStateMac(Purpose, Signed(pairing)) is { } mac
            ? pairing.Mac is not null && CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(mac), Encoding.ASCII.GetBytes(pairing.Mac))
            : null;

    public Pairing? Find(byte[] key)
    {
        string text = Convert.ToBase64String(key);
        lock (_gate) return Loaded().FirstOrDefault(p => p.PublicKey == text);
    }

    /// <summary>A pairing can be recorded only while the vault is open.</summary>
    public bool CanAdd => localState.LocalStateMac(Purpose, []) is not null;

    /// <summary>Records the key, in place of any earlier pairing of it; null while the vault is locked.</summary>
    public Pairing? Add(byte[] key, string? browser)
    {
        var unsigned = new Pairing(Guid.NewGuid().ToString("N"), Convert.ToBase64String(key),
            string.IsNullOrWhiteSpace(browser) ? "browser" : browser.Trim(), DateTimeOffset.UtcNow, null);
        // The MAC is made outside the lock. It covers id, key, browser and creation time, so
        // changing any of them breaks Verified.
        if (localState.LocalStateMac(Purpose, Signed(unsigned)) is not { } mac) return null;
        var pairing = unsigned with { Mac = mac };
        lock (_gate)
        {
            var all = Loaded();
            all.RemoveAll(p => p.PublicKey == pairing.PublicKey);
            all.Add(pairing);
            Save(all);
        }
        return pairing;
    }

    public void Remove(string id)
    {
        lock (_gate)
        {
            var all = Loaded();
            if (all.RemoveAll(p => p.Id == id) > 0) Save(all);
        }
    }

    private string Path => System.IO.Path.Combine(folder, FileName);

    private static byte[] Signed(Pairing p)
        => Encoding.UTF8.GetBytes($"{p.Id}\n{p.PublicKey}\n{p.Browser}\n{p.Created.ToUnixTimeMilliseconds()}");

    private List<Pairing> Loaded()
    {
        // The list is read once per instance; later changes by another process are not seen.
        if (_all is not null) return _all;
        try
        {
            _all = File.Exists(Path)
                ? JsonSerializer.Deserialize<List<Pairing>>(unprotect(Convert.FromBase64String(File.ReadAllText(Path)))) ?? []
                : [];
        }
        catch (Exception e) when (e is CryptographicException or FormatException or JsonException or IOException)
        {
            // An unreadable file caches as empty, and the next Add overwrites it.
            _all = [];
        }
        return _all;
    }

    private void Save(List<Pairing> all)
    {
        DurableFile.WriteAllText(Path, Convert.ToBase64String(protect(JsonSerializer.SerializeToUtf8Bytes(all))));
    }
}
