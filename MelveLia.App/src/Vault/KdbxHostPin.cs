using System;
using System.IO;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

// Trusting what is NEXT TO us: the helper executable beside the app is run
// only when its content hash matches the one pinned here, exactly.
[SupportedOSPlatform("windows")]
internal static class KdbxHostPin
{
    public enum Trouble { NotShipped, NotInstalled, Swapped, Unreadable }

    // A failure to pin is the bridge's failure to report, and the public
    // message depends on which operation was asked for.
    private sealed class PinFailed(Trouble kind) : Exception
    {
        public Trouble Kind { get; } = kind;
    }
    public const string HostFileName = "melvelia-kdbx.exe";

    // The SHA-256 of the helper this build ships with.
    internal static string Expected() => (typeof(KdbxHostPin).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "KdbxHostSha256")?.Value ?? "")
        .Trim().ToLowerInvariant();

    public static string? Problem()
    {
        // Opens and releases the helper at once, only to learn whether it would pass; null means
        // it would.
        try { Verified().Dispose(); return null; }
        catch (ImportFormatException note) { return note.Message; }
    }

    public static string? ExportProblem()
    {
        try { VerifiedForExport().Dispose(); return null; }
        catch (ExportFailedException note) { return note.Message; }
    }

    // Returns the PINNED host, already open, or refuses. The caller must run the
    // exact file this returns - reopening HostPath() afterwards would be hashing
    // one file and executing another, which is the entire attack this exists to
    // prevent. The file is opened with FileShare.Read and no Delete, so from the
    // hash to the end of the run nothing may replace what was attested.
    public static PinnedHost Verified()
    {
        try { return Open(); }
        catch (PinFailed note) { throw new ImportFormatException(ImportWords(note.Kind)); }
    }

    public static PinnedHost VerifiedForExport()
    {
        try { return Open(); }
        catch (PinFailed note) { throw new ExportFailedException(ExportWords(note.Kind)); }
    }

    private static PinnedHost Open()
    {
        var expected = Expected();
        if (expected.Length == 0)
        {
            // An empty pin refuses rather than accepting anything.
            throw new PinFailed(Trouble.NotShipped);
        }
        // A path this code cannot measure is the same refusal as a missing file.
        var path = HostPath() ?? throw new PinFailed(Trouble.NotInstalled);
        if (!System.IO.File.Exists(path))
        {
            throw new PinFailed(Trouble.NotInstalled);
        }

        // A reparse point is refused BEFORE it is opened rather than read
        // through.
        try
        {
            // Not being able to read the attributes is reported as not installed.
            if ((System.IO.File.GetAttributes(path) & System.IO.FileAttributes.ReparsePoint) != 0)
            {
                throw new PinFailed(Trouble.Swapped);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new PinFailed(Trouble.NotInstalled);
        }

        FileStream? held;
        try
        {
            held = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new PinFailed(Trouble.Unreadable);
        }

        try
        {
            // The hash is read through the same handle that is returned, so what was hashed is
            // what is handed on.
            var observed = Convert.ToHexString(SHA256.HashData(held)).ToLowerInvariant();
            // FixedTimeEquals also returns false when the lengths differ, so a pin of the wrong
            // length never matches.
            if (
                !CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(observed),
                    Encoding.ASCII.GetBytes(expected)
                )
            )
            {
                throw new PinFailed(Trouble.Swapped);
            }

            // Leave the stream at its start rather than at its end.
            held.Position = 0;
            return new PinnedHost(path, held);
        }
        catch
        {
            // A refused or failed file is not left held.
            held.Dispose();
            throw;
        }
    }

    // Import and export fail in different words - "Nothing was imported." on an
    // exported file would state a fact about the wrong operation.
    private static string ImportWords(Trouble trouble) => trouble switch
    {
        Trouble.NotShipped => "This build of MelveLia did not ship a .kdbx importer, so it has nothing to check "
            + "one against. In KeePassXC use Database ▸ Export ▸ CSV or Unencrypted XML.",
        Trouble.Swapped => "melvelia-kdbx.exe next to MelveLia.App.exe is not the importer this build ships with, "
            + "so it was not run. Reinstall MelveLia. Nothing was sent to it.",
        Trouble.Unreadable => "The importer could not be read. Another program may be holding melvelia-kdbx.exe open.",
        _ =>
            "The .kdbx importer is not installed. melvelia-kdbx.exe must sit next to MelveLia.App.exe. "
            + "In the meantime, KeePassXC can export the same database as CSV or Unencrypted XML.",
    };

    private static string ExportWords(Trouble trouble) => trouble switch
    {
        Trouble.NotShipped =>
            "This build of MelveLia did not ship the .kdbx exporter, so it has nothing to check one against. "
            + "Nothing was written.",
        Trouble.Swapped => "melvelia-kdbx.exe next to MelveLia.App.exe is not the exporter this build ships with, "
            + "so it was not run. Reinstall MelveLia. Your passphrase was not sent to it.",
        Trouble.Unreadable =>
            "The exporter could not be read. Another program may be holding melvelia-kdbx.exe open. Nothing was written.",
        _ => "The .kdbx exporter is not installed. melvelia-kdbx.exe must sit next to MelveLia.App.exe. "
            + "Nothing was written.",
    };

    private static string? HostPath()
    {
        // ProcessPath can be null; then there is no directory to look in.
        var own = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(own))
        {
            return null;
        }
        // The path is made absolute first, so the helper is looked for beside the app and not
        // relative to the working directory.
        var directory = Path.GetDirectoryName(Path.GetFullPath(own));
        return string.IsNullOrEmpty(directory) ? null : Path.Combine(directory, HostFileName);
    }

    // The file every successful open holds. What was HASHED is what is running;
    // Dispose is what releases it.
    internal sealed class PinnedHost(string path, FileStream held) : IDisposable
    {
        public string Path { get; } = path;

        public void Dispose() => held.Dispose();
    }
}
