using System.Security.Cryptography;
using System.Text;

namespace MelveLia.Kdbx;

/// <summary>
/// The keystream that protects the passwords and other protected values
/// inside a KDBX database, derived from the key the user's key produced.
///
/// Protected values are not encrypted per-value with their own nonce: every
/// one of them is run through <b>one</b> continuous stream, in the order
/// they occur, top to bottom. So the two copies of a password - the live
/// entry and the most recent history snapshot - decrypt against different
/// positions in the stream, and a reader cannot look one up without walking
/// the whole file or remembering how far it has got. This type owns that
/// position so the rest of the reader does not have to.
/// </summary>
internal sealed class ProtectedValueStream : IDisposable
{
    private readonly Salsa20? _salsa20;
    private readonly ChaCha20? _chacha20;

    private ProtectedValueStream(Salsa20? salsa20, ChaCha20? chacha20)
    {
        _salsa20 = salsa20;
        _chacha20 = chacha20;
    }

    /// <summary>
    /// Creates the stream for a database's inner-header stream id. An
    /// unknown id is a corrupt or tampered file, and is refused rather
    /// than left to produce a stream of garbage.
    /// </summary>
    public static ProtectedValueStream Create(uint innerStreamId, byte[] key)
    {
        ArgumentNullException.ThrowIfNull(key);

        switch (innerStreamId)
        {
            case KdbxConstants.InnerStreamSalsa20:
                // The stream is keyed with the SHA-256 of the inner key.
                byte[] salsaKey = SHA256.HashData(key);
                try
                {
                    // Salsa20's constructor copies the key into its state words, so the hash can
                    // be wiped straight after. The finally wipes it whether construction succeeds
                    // or throws.
                    return new ProtectedValueStream(
                        new Salsa20(salsaKey, Salsa20.KdbxInnerNonce), null);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(salsaKey);
                }

            case KdbxConstants.InnerStreamChaCha20:
            {
                // The key and nonce are the first 32 and the next 12 bytes of
                // the SHA-512 of the inner key.
                byte[] chachaKeyFull = SHA512.HashData(key);
                try
                {
                    // Of the 64-byte SHA-512, bytes 0-31 are the key, 32-43 the nonce, and 44-63
                    // are unused. The block counter starts at 0.
                    return new ProtectedValueStream(null, new ChaCha20(
                        chachaKeyFull.AsSpan(0, 32), chachaKeyFull.AsSpan(32, 12), 0));
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(chachaKeyFull);
                }
            }

            case KdbxConstants.InnerStreamPlain:
                // Both ciphers stay null here. Decrypt and Encrypt then refuse any non-empty
                // value.
                return new ProtectedValueStream(null, null);

            case KdbxConstants.InnerStreamArc4:
                // An old, unauthenticated cipher, which is not supported.
                throw new VaultException(VaultError.UnsupportedFormat,
                    "this database protects its passwords with a cipher MelveLia will not use; re-save it in KeePassXC");

            default:
                throw new VaultException(VaultError.Corrupt,
                    "this database's inner header is damaged");
        }
    }

    /// <summary>
    /// Decrypts one protected value, advancing the stream.
    /// </summary>
    public string Decrypt(string base64)
    {
        ArgumentNullException.ThrowIfNull(base64);

        // An empty value is stored as an empty string, not as an encrypted
        // empty string - and it must NOT advance the stream, which would
        // desynchronise every protected value after it.
        if (base64.Length == 0)
        {
            // The empty check comes before the stream check, so empty values pass in a plain
            // database too.
            return "";
        }

        // A protected value with no stream to decrypt it with is damage: the
        // inner header named one, and none was built. The plain (0) case has
        // no stream by design, but its values are unprotected, so they do not
        // reach here.
        if (_salsa20 == null && _chacha20 == null)
        {
            throw new VaultException(VaultError.Corrupt,
                "this database has protected values but no stream to decrypt them with");
        }

        byte[] data;
        try
        {
            // A bad encoding fails before the stream is touched, so the position has not moved
            // when this throws.
            data = Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            throw new VaultException(VaultError.Corrupt,
                "this database's contents are damaged");
        }

        try
        {
            // Create builds at most one cipher, so only one of these two lines does anything. The
            // position moves by the decoded byte count: 4 base64 characters are 3 bytes, and move
            // it 3.
            _salsa20?.Apply(data);
            _chacha20?.Apply(data);
            // Invalid UTF-8 is not an error here; Encoding.UTF8 replaces it with U+FFFD.
            return Encoding.UTF8.GetString(data);
        }
        finally
        {
            // The ciphertext of a password is as secret as the plaintext.
            CryptographicOperations.ZeroMemory(data);
        }
    }

    /// <summary>
    /// Encrypts one value with the same stream and position that
    /// <see cref="Decrypt"/> uses.
    /// XOR, so the two must share position state; separate instances would
    /// desynchronise every later value.
    /// </summary>
    public string Encrypt(string plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);

        if (plaintext.Length == 0)
        {
            // An empty value is stored as an empty string and must NOT
            // advance the stream - it would desynchronise every later one.
            return "";
        }

        // A protected value with no stream to encrypt it with is damage: the
        // inner header named one, and none was built. The plain (0) case has
        // no stream by design, but its values are unprotected, so they do not
        // reach here.
        if (_salsa20 == null && _chacha20 == null)
        {
            throw new VaultException(VaultError.Corrupt,
                "this database has protected values but no stream to encrypt them with");
        }

        // The position moves by UTF-8 bytes, not characters: "é" is one char but two bytes, and
        // moves it two.
        byte[] data = Encoding.UTF8.GetBytes(plaintext);
        try
        {
            _salsa20?.Apply(data);
            _chacha20?.Apply(data);
            return Convert.ToBase64String(data);
        }
        finally
        {
            // The plaintext of a password is as secret as the ciphertext.
            CryptographicOperations.ZeroMemory(data);
        }
    }

    public void Dispose()
    {
        // Only one of these is non-null; the other call is skipped.
        _salsa20?.Dispose();
        _chacha20?.Dispose();
    }
}
