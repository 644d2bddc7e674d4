using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace MelveLia.Crypto;

/// <summary>The keyring the account keeps on the MelveLia service: the wrapping key,
/// sealed, and the salt and setting needed to derive the other half of it.</summary>
public sealed record SyncKeyring(
    string SaltB64,
    // The KDF label, not a fixed constant: pbkdf2-sha256 or argon2id, and the label is
    // what tells the two apart. A wrap made under one will not open under the other;
    // check this before deriving.
    string KdfAlg,
    // Carries the PBKDF2 count under pbkdf2-sha256; the Argon2id cost is in Time.
    int Iterations,
    string WrappedDek,
    // The keyring's version. Absent on an account written before keys rotated, so it
    // sorts before everything.
    long Rev = 0,
    // The wrapping key this keyring is sealed under: a label, not key material.
    string? DekId = null,
    // The same wrapping key, sealed for recovery; null when the service keeps none.
    string? WrappedRecovery = null,
    // The Argon2id parameters the DEK wrap was made under, when KdfAlg is argon2id.
    // Zero reads as absent.
    int MemoryKib = 0, int Time = 0, int Parallelism = 0)
{
    /// <summary> The parameters this keyring's wrap was made under, as one record.</summary>
    public KeyringKdf KdfSpec => new(KdfAlg, Iterations, MemoryKib, Time, Parallelism);

    /// <summary>This keyring with its KDF label and parameters changed and the wrap
    /// left alone. Every other field carries over, revision and wrapping-key id
    /// included.</summary>
    public SyncKeyring WithKdf(KeyringKdf kdf)
    {
        ArgumentNullException.ThrowIfNull(kdf);
        // All five KDF fields come from kdf. Moving to PBKDF2 therefore zeroes MemoryKib, Time and
        // Parallelism instead of keeping the old Argon2id cost.
        return this with { KdfAlg = kdf.Alg, Iterations = kdf.Iterations,
            MemoryKib = kdf.MemoryKib, Time = kdf.Time, Parallelism = kdf.Parallelism };
    }
}

/// <summary>A KDF label with its parameters, read once at the boundary instead of by
/// every caller. Zero is the wire's "absent" marker.</summary>
public sealed record KeyringKdf(
    string Alg,
    int Iterations = 0,
    int MemoryKib = 0,
    int Time = 0,
    int Parallelism = 0)
{
    /// <summary>
    /// The Argon2id fields stay zero, the wire's absent marker, so a PBKDF2 spec never carries a
    /// stale memory or time cost.
    /// </summary>
    public static KeyringKdf Pbkdf2(int iterations) => new("pbkdf2-sha256", iterations);
    /// <summary>
    /// Iterations stays zero here, because the Argon2id cost lives in MemoryKib, Time and
    /// Parallelism.
    /// </summary>
    public static KeyringKdf Argon2id(int memoryKib, int time, int parallelism)
        => new("argon2id", MemoryKib: memoryKib, Time: time, Parallelism: parallelism);

    /// <summary>From the wire's nullable pieces - normalising a null algorithm too,
    /// so no caller needs its own <c>?? ""</c>.</summary>
    public static KeyringKdf FromWire(string? alg, int? iterations, int? memoryKib, int? time, int? parallelism)
        => (alg ?? "") is var label && !string.Equals(label, "argon2id", StringComparison.Ordinal)
            ? new KeyringKdf(label, iterations ?? 0)
            : Argon2id(memoryKib ?? 0, time ?? 0, parallelism ?? 0);

    /// <summary>
    /// Both tests are ordinal and case-sensitive, so "Argon2id" matches neither. A label that is
    /// neither, empty included, leaves both false, and DeriveAuk then takes the PBKDF2 path with
    /// Iterations.
    /// </summary>
    public bool IsArgon2id => string.Equals(Alg, "argon2id", StringComparison.Ordinal);
    public bool IsPbkdf2 => string.Equals(Alg, "pbkdf2-sha256", StringComparison.Ordinal);

    /// <summary>These parameters over a specific salt.</summary>
    public KdfParams Argon2idOver(byte[] salt) => new("argon2id", MemoryKib, Time, Parallelism, salt);

    /// <summary>The AUK these parameters are under, from a password and the salt it was
    /// made with, choosing between the two derivations.</summary>
    public byte[] DeriveAuk(char[] passphrase, byte[] salt)
        => IsArgon2id
            ? Kdf.DeriveAuk(passphrase, Argon2idOver(salt))
            : Kdf.DeriveAuk(passphrase, salt, Iterations);

    /// <summary>For log lines: the parameters in the words their own wire spells them in.</summary>
    public string Describe() => IsArgon2id
        ? $"argon2id m_kib={MemoryKib} t={Time} p={Parallelism}"
        : $"{Alg} iterations={Iterations}";
}

/// <summary>The keyring and the items sealed under it, as one response.</summary>
public sealed record SyncBundle(
    SyncKeyring Keyring,
    IReadOnlyList<SyncCipherItem> Items);

/// <summary>What an encrypted account's copy will do to this PC's logins. A negative
/// Replaced means the store on this PC could not be read.</summary>
public readonly record struct AdoptCounts(int Arriving, int Replaced, int ArrivingRows)
{
    // All the wording, in one place.
    public string Title => Replaced == 0
        ? "Put " + Logins(Arriving) + " on this PC?"
        : Replaced < 0
            ? "Replace this PC's vault with " + Logins(Arriving) + "?"
            : "Replace " + Logins(Replaced) + " with " + Arriving + "?";

    /// <summary>
    /// The order of checks matters. An unreadable store offering nothing is tested first, because
    /// Replaced is negative there and would never trip the fewer-logins test. That test compares
    /// ArrivingRows, not Arriving, with Replaced: 9 rows against 12 stored logins warns, 12 against
    /// 12 does not. An unreadable store with rows arriving gets only the plain closing line.
    /// </summary>
    public string Message =>
        (Arriving == 0
            ? "The MelveLia account answered with no logins at all."
            : "The MelveLia account holds " + Logins(Arriving) + ".")
        + (Replaced == 0
            ? " There is nothing in the encrypted store on this PC for it to replace."
            : Replaced < 0
                ? " The encrypted store on this PC could not be read, so there is no telling how many logins are " +
                    "in it. Adopting replaces all of it, recycle bin included, and any login that was never " +
                    "uploaded to the account is gone for good."
                : " Adopting replaces the " + Logins(Replaced) + " in the encrypted store on this PC, " +
                    "recycle bin included. Any that were never uploaded to the account are gone for good: they " +
                    "do not go to the recycle bin, and nothing on this PC can put them back.")
        + "\n\n" + (
            Replaced < 0 && Arriving == 0
                ? "The account is offering nothing at all, and the store on this PC could not be read, so there " +
                    "is no telling what this replaces. Stop here and sign in to MelveLia to check the account " +
                    "before you agree. Nothing here has been changed yet."
                : ArrivingRows < Replaced
                    ? "The account is offering fewer logins than this PC holds. If you did not delete the " +
                        "difference, and no other device did, stop here and sign in to MelveLia to check the " +
                        "account before you agree. Nothing here has been changed yet."
                    : "Nothing here has been changed yet.");

    /// <summary>
    /// Any nonzero Replaced gets the replacing wording, including a negative one for an unreadable
    /// store.
    /// </summary>
    public string Proceed => Replaced == 0 ? "Adopt the account copy" : "Replace this PC's logins";

    /// <summary>
    /// Only exactly one is singular, so zero reads "0 logins".
    /// </summary>
    private static string Logins(int n) => n == 1 ? "1 login" : n + " logins";
}
