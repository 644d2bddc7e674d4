using System.Security.Cryptography;
using System.Text;

namespace MelveLia.Crypto;

/// <summary>A label naming a vault key without giving it away: the start of an HMAC under it.</summary>
internal static class DekId
{
    public static string Of(byte[] vaultKey)
    {
        ArgumentNullException.ThrowIfNull(vaultKey);
        byte[] mac = HMACSHA256.HashData(vaultKey, Encoding.ASCII.GetBytes("dkp dek id"));
        return Convert.ToHexString(mac, 0, 8).ToLowerInvariant();
    }
}
