using MelveLia.App.Vault;
using MelveLia.Crypto;

namespace MelveLia.App.Update;

/// <summary>
/// One place the staging process can write, so an update that disappears between
/// releases leaves a reason rather than nothing. Logging must never be why an
/// update fails.
/// </summary>
internal static class UpdateLog
{
    public static void Write(string message)
    {
        try
        {
            // Any failure, including an unwritable log path, is swallowed, so writing a line can
            // never fail the caller.
            RollingLog.Append(VaultPaths.UpdateLogFile, $"{DateTimeOffset.Now:o} {message}", 1048576L);
        }
        catch (Exception)
        {
        }
    }
}
