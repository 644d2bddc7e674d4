using System.Linq;
using System.Security.Cryptography;

namespace MelveLia.Crypto
{
    /// <summary>
    /// A login: an entry paired with the site it comes from.
    /// </summary>
    public sealed record FiledLogin(LoginEntry Entry, KnownSite Site);
}
