/*
 * Appends the message, prefixed with an ISO 8601 local timestamp, to the reminders log file and
 * swallows any exception the write throws.
 */
using MelveLia.Crypto;
using MelveLia.App.Vault;

namespace MelveLia.App.Reminders;

internal static class ReminderLog
{
    public static void Write(string message)
    {
        try
        {
            RollingLog.Append(VaultPaths.RemindersLogFile,
                DateTimeOffset.Now.ToString("o") + " " + message, 1_048_576L);
        }
        catch (Exception)
        {
        }
    }
}
