using System.Collections.Generic;
using System.Security.Cryptography;

namespace MelveLia.Crypto
{
    /// <summary>
    /// Logins grouped into the folder named `Target`.
    /// </summary>
    public sealed record FolderFiling(
        string Target,
        string Area,
        bool NewFolder,
        IReadOnlyList<FiledLogin> Logins);
}
