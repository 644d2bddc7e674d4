using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelveLia.Crypto;

/// <summary>
/// Pairing a browser extension: it sends its public key (an ECDSA P-256 key as base64 SPKI), both
/// sides show the same code made from that key, and once the person approves the key is kept in
/// <see cref="NativeHostPairings"/>.
/// </summary>
public static class NativeHostPairing
{
    /// <summary>How long the pairing question waits for the person.</summary>
    public static TimeSpan AssociateTimeout { get; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The first mark found wins. "chrome" comes last, because strings from Edge and Opera also
    /// contain it.
    /// </summary>
    private static readonly (string Mark, string Name)[] Browsers =
        [("edg", "edge"), ("opr", "opera"), ("opera", "opera"), ("brave", "brave"), ("vivaldi", "vivaldi"),
         ("chromium", "chromium"), ("chrome", "chrome")];

    /// <summary>The browser a pairing named, as a word: "edge", "chrome", ...; null when it names
    /// none of them.</summary>
    public static string? BrowserName(string? browser)
        => browser is null ? null
            : Browsers.FirstOrDefault(b => browser.Contains(b.Mark, StringComparison.OrdinalIgnoreCase)).Name;

    public static bool TryReadPublicKey(string? publicKey, [NotNullWhen(true)] out byte[]? key)
    {
        key = null;
        try
        {
            // A null key decodes as empty and fails the import below.
            byte[] spki = Convert.FromBase64String(publicKey ?? "");
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out int read);
            // Trailing bytes after the key, or a curve that is not 256-bit, are refused. The bytes
            // as sent are kept, so Find matches on exactly this encoding.
            if (read != spki.Length || ecdsa.KeySize != 256) return false;
            key = spki;
            return true;
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>The code both sides show: six digits from the key's SHA-256, as "123 456".</summary>
    public static string Code(byte[] key)
    {
        // This uses the first four bytes of the hash, big-endian. For example, n = 7089 shows as
        // "007 089".
        uint n = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(SHA256.HashData(key)) % 1_000_000;
        return $"{n / 1000:000} {n % 1000:000}";
    }
}

/// <summary>One connection's pairing: which pairing its extension showed, and the pairing question.</summary>
public sealed class NativeHostPairingSession(NativeHostPairings pairings)
{
    private NativeHostPairings.Pairing? _paired;

    public static bool Handles(NativeHostRequest? request) => request is NativeHostRequest.Pair;

    /// <summary>The extension on this connection is paired (and the pairing not removed since).</summary>
    public bool IsPaired => _paired is { } one && pairings.All.Any(p => p.Id == one.Id);

    /// <summary>Paired, and the pairing checks out under the open vault.</summary>
    public bool IsTrusted => IsPaired && pairings.Verified(_paired!) == true;

    /// <summary>A known key is paired at once; a new one, or one whose pairing no longer checks out,
    /// only once the person approves its code. Only the browser helper may pair, and only while the
    /// vault is unlocked.</summary>
    public NativeHostServed Serve(NativeHostRequest request, NativeHostConnectionLimit limit,
        Func<NativeHostPairingPrompt, NativeHostPairingAnswer> ask)
    {
        // The rate limit comes first, so even refused and malformed requests use up the allowance.
        if (!limit.TryTake())
            return new(NativeHostProtocol.ErrorJson("busy"), $"refused: too many requests from {limit.Caller}");
        if (limit.Caller != NativeHostCaller.NativeMessaging)
            return new(NativeHostProtocol.ErrorJson("refused"), "pair: refused, not the browser helper");
        if (request is not NativeHostRequest.Pair pair || !NativeHostPairing.TryReadPublicKey(pair.PublicKey, out var key))
            return new(NativeHostProtocol.ErrorJson("bad request"), null);

        // The code is worked out before the lookup because both the known and the new reply carry
        // it.
        string code = NativeHostPairing.Code(key);
        // While the vault is locked, Verified is null and a known key is accepted without a
        // question. Only a MAC that fails re-asks, and IsTrusted still needs it to check out.
        if (pairings.Find(key) is { } known && pairings.Verified(known) != false)
        {
            _paired = known;
            return new(Reply(true, code, null), null);
        }
        // The question is never shown when its answer could not be recorded.
        if (!pairings.CanAdd) return new(NativeHostProtocol.ErrorJson("locked"), null);

        // For example, "edge" is shown as "Edge".
        string browser = NativeHostPairing.BrowserName(pair.Browser) is { } name
            ? char.ToUpperInvariant(name[0]) + name[1..]
            : "this browser";
        var answer = ask(new NativeHostPairingPrompt(browser, code));
        if (answer == NativeHostPairingAnswer.Approved)
            _paired = pairings.Add(key, pair.Browser);
        if (answer == NativeHostPairingAnswer.Approved && _paired is null)
            answer = NativeHostPairingAnswer.NotConcluded;    // locked while the question was up
        // A known pairing replies with a null answer. The log line is null wherever no question
        // was asked.
        return new(Reply(answer == NativeHostPairingAnswer.Approved, code, answer),
            $"pair {browser} {code}: {answer}");
    }

    private static string Reply(bool paired, string code, NativeHostPairingAnswer? answer)
        => new JsonObject
        {
            ["type"] = "pair", ["paired"] = paired, ["code"] = code,
            ["answer"] = answer is { } a ? JsonNamingPolicy.CamelCase.ConvertName(a.ToString()) : null,
        }.ToJsonString();
}

public sealed record NativeHostPairingPrompt(string Browser, string Code);

/// <summary>
/// Each answer is sent by name, in camel case (TimedOut as "timedOut"), so renaming a value changes
/// the reply.
/// </summary>
public enum NativeHostPairingAnswer
{
    Approved,
    Declined,
    TimedOut,
    /// <summary>The question could not be shown.</summary>
    NotNow,
    /// <summary>Another question was on screen.</summary>
    Refused,
    /// <summary>The wait ended without an answer.</summary>
    NotConcluded,
}
