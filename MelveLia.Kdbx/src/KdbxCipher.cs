using System.Buffers.Binary;
using System.Security.Cryptography;

namespace MelveLia.Kdbx;

/// <summary>
/// Names the KDBX4 cipher ids.
/// </summary>
internal static class KdbxCipher
{
    public static readonly Guid Aes256Cbc = new("31C1F2E6-BF71-4350-BE58-05216AFC5AFF");
    public static readonly Guid ChaCha20 = new("D6038A2B-8B6F-4CB5-A524-339A31DBB59A");
    public static readonly Guid Twofish = new("AD68F29F-576F-4BB9-A36A-D47AF965346C");

    /// <summary>The printable name of a cipher id, or null when it is not one MelveLia reads.</summary>
    public static string? Name(Guid cipherUuid)
    {
        if (cipherUuid == Aes256Cbc) return "aes256-cbc";
        if (cipherUuid == ChaCha20) return "chacha20";
        // Twofish has an id above but falls through to null here with any unknown id, so callers
        // treat it as unreadable.
        return null;
    }
}
