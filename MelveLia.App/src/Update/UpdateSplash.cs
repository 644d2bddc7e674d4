using System.Diagnostics;
using System.Globalization;
using MelveLia.App.Vault;
using MelveLia.Crypto;

namespace MelveLia.App.Update;

/// <summary>
/// Hands the process transition off to a second executable that draws a window
/// of its own. A splash drawn inside this process would share the outgoing
/// process and could only appear after the files had already been replaced; a
/// separate process avoids that.
///
/// Nothing in this class blocks and nothing here may refuse the update. A missing
/// binary, a lost launch or an unwritable directory all end the same way: no
/// splash, and the update proceeds exactly as it would have otherwise.
/// </summary>
internal static class UpdateSplash
{
    public static void TryShow(string newTree, string version)
    {
        try
        {
            // The pattern matches every file sharing the helper's base name, so its companion
            // files are copied along with the exe.
            var built = Directory.GetFiles(
                AppContext.BaseDirectory,
                Path.GetFileNameWithoutExtension("melvelia-update-splash.exe") + ".*");
            // Companion files can be present without the exe itself, so the exe is checked by
            // exact name, ignoring case.
            if (!built.Any(f => string.Equals(
                    Path.GetFileName(f),
                    "melvelia-update-splash.exe",
                    StringComparison.OrdinalIgnoreCase)))
            {
                UpdateLog.Write("splash: not in this build");
                return;
            }

            // Old copies from earlier runs are removed on the way in.
            var root = Path.Combine(VaultPaths.UpdatesDirectory, "splash");
            // Runs before this run's directory exists. A directory a running helper still holds
            // fails to delete and is left for a later run.
            ClearOld(root);
            // Keyed by process id so this copy never lands in a directory an earlier helper may
            // still be using.
            var dir = Path.Combine(root, Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            Directory.CreateDirectory(dir);

            // Beside the exe, never in the update tree: that tree is hashed and
            // an extra file there reads as tampering, and the exe has its own
            // directory so its dependency probe can only see this one.
            foreach (var file in built)
            {
                // Overwrite covers a leftover directory with a reused process id.
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), overwrite: true);
            }

            var info = new ProcessStartInfo
            {
                FileName = Path.Combine(dir, "melvelia-update-splash.exe"),
                UseShellExecute = false,

                // The install directory is being replaced right now, so the
                // helper never runs from it.
                WorkingDirectory = Environment.SystemDirectory,
            };

            // Keeps the current directory out of the helper's executable search.
            info.Environment["NoDefaultCurrentDirectoryInExePath"] = "1";

            // ArgumentList quotes each argument separately, so paths containing spaces arrive
            // intact.
            foreach (var argument in UpdateSplashContract.BuildArguments(
                         Environment.ProcessId, newTree, version, VaultPaths.UpdateLogFile))
            {
                info.ArgumentList.Add(argument);
            }

            // Started and deliberately never waited on: this process has to get
            // out of the way of its own replacement.
            using var process = Process.Start(info);
            // Process.Start can return null, which is logged as "-".
            UpdateLog.Write($"splash started pid={process?.Id.ToString(CultureInfo.InvariantCulture) ?? "-"}");
        }
        catch (Exception ex)
        {
            UpdateLog.Write($"splash failed to start: {ex.GetType().Name} {ex.Message}");
        }
    }

    /// <summary>
    /// Ends the splash as early as possible, without waiting for it to exist.
    /// A missing event means the splash never got that far, which is also fine.
    /// </summary>
    public static void SignalDone()
    {
        try
        {
            // The Local\ prefix keeps the event in the current session's namespace.
            if (!EventWaitHandle.TryOpenExisting("Local\\MelveLia.UpdateSplash.Done", out var done))
            {
                return;
            }

            // Disposed even when Set throws.
            using (done)
            {
                done.Set();
            }

            UpdateLog.Write("splash signalled");
        }
        catch (Exception ex)
        {
            UpdateLog.Write($"splash signal failed: {ex.GetType().Name} {ex.Message}");
        }
    }

    private static void ClearOld(string root)
    {
        if (!Directory.Exists(root))
        {
            return;
        }

        foreach (var dir in Directory.GetDirectories(root))
        {
            try
            {
                Directory.Delete(dir, recursive: true);
            }
            catch (Exception)
            {
            }
        }
    }
}
