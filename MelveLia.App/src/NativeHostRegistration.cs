using System.IO;
using System.Runtime.Versioning;
using System.Security;
using MelveLia.App.Vault;
using MelveLia.Crypto;
using Microsoft.Win32;

namespace MelveLia.App;

// Writes the per-user registration a browser needs before it will launch the native
// host: the manifest file, and the registry keys that point at it.

[SupportedOSPlatform("windows")]
public static class NativeHostRegistration
{
    // Returns whether registration ended up in place.
    public static bool RegisterCurrentUser(string? executablePath = null)
    {
        // A null or blank argument falls back to the running process's path. Null means neither
        // path named an existing file.
        var exe = ResolveExecutable(executablePath);
        if (exe is null)
            return false;

        var directory = Path.GetDirectoryName(exe);
        if (string.IsNullOrEmpty(directory))
            return false;

        // The proxy lives beside the app.
        var proxyExe = Path.Combine(directory, "melvelia-proxy.exe");
        // No proxy beside the app means no manifest is written and no key is touched.
        if (!File.Exists(proxyExe))
            return false;

        // The manifest records whatever path it is handed, so hand it the canonical form.
        try
        {
            // Normalising can fail on a malformed path. That fails registration instead of
            // throwing to the caller.
            proxyExe = Path.GetFullPath(proxyExe);
        }
        catch (Exception)
        {
            return false;
        }

        // Both places the extension ids might be read from: beside the app install,
        // and in the vault directory.
        var extensionIds = NativeHostManifest.LoadExtensionIds(
            Path.Combine(directory, "native-host", "allowed-origins.txt"),
            Path.Combine(VaultPaths.DirectoryPath, "native-host-allowed-origins.txt"));

        // Keys and files this build no longer wants are removed before the new ones
        // are written.
        var plan = NativeHostManifest.RegistrationPlan(proxyExe, extensionIds);

        // Stale keys are deleted first. If a later step fails, none of them are left pointing at a
        // manifest.
        DeleteKeys(plan.KeysToRemove);

        // Files before the first key: once a browser can launch the host it will try.
        var manifestPath = WriteReconciledFiles(directory, plan);
        // Null means neither the install directory nor the vault directory accepted the manifest.
        // No key is set, so a browser is never pointed at a missing file.
        if (manifestPath is null)
            return false;

        try
        {
            // If setting one key throws, the keys set before it stay written, and the method still
            // reports false.
            foreach (var keyPath in plan.KeysToSet)
                SetDefault(keyPath, manifestPath);
            return true;
        }
        catch (Exception ex) when (IsRegistryFailure(ex))
        {
            return false;
        }
    }

    // Removes stale per-browser files from both locations, then writes the manifest.
    // Answers where it went: the path the keys must then name, or null if neither
    // location would take it.
    private static string? WriteReconciledFiles(string directory, NativeHostRegistrationPlan plan)
    {
        // Stale files are removed from both locations, whichever one ends up holding the new
        // manifest.
        foreach (var baseDir in new[] { directory, VaultPaths.DirectoryPath })
        {
            var hostDir = Path.Combine(baseDir, "native-host");
            foreach (var fileName in plan.FilesToRemove)
                DeleteFile(Path.Combine(hostDir, fileName));
        }

        // The install directory is preferred. The vault directory is tried only when the first
        // write answered null.
        return WriteManifest(directory, plan.ManifestFileName, plan.ManifestJson)
            ?? WriteManifest(VaultPaths.DirectoryPath, plan.ManifestFileName, plan.ManifestJson);
    }

    // Removes the registry keys registration creates.
    public static void UnregisterCurrentUser()
    {
        DeleteKeys(NativeHostManifest.UnregistrationKeys);
    }

    /// <summary>
    /// Each key is deleted on its own, so a failure on one does not keep the rest from being
    /// removed.
    /// </summary>
    private static void DeleteKeys(IEnumerable<string> keys)
    {
        foreach (var keyPath in keys)
        {
            try
            {
                // A key that is already gone is not an error.
                Registry.CurrentUser.DeleteSubKeyTree(keyPath, throwOnMissingSubKey: false);
            }
            catch (Exception ex) when (IsRegistryFailure(ex))
            {
            }
        }
    }

    public static bool IsRegistered()
    {
        // Only the first Chromium key is consulted. The other keys in the plan are not checked
        // here.
        var keyPath = NativeHostManifest.ChromiumRegistryKeys[0];

        try
        {
            // Read-only: asking whether we are registered must never add a registry
            // entry as a side effect.
            using var key = Registry.CurrentUser.OpenSubKey(keyPath);
            var manifestPath = key?.GetValue(null) as string;
            // A key whose manifest file has since been deleted counts as not registered.
            return !string.IsNullOrWhiteSpace(manifestPath) && File.Exists(manifestPath);
        }
        catch (Exception ex) when (IsRegistryFailure(ex))
        {
            return false;
        }
    }

    private static void SetDefault(string keyPath, string manifestPath)
    {
        // Per-user key, so no elevation is needed.
        using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
        {
            // CreateSubKey answering null skips this key without throwing.
            if (key is null)
                return;

            key.SetValue(null, manifestPath);
        }
    }

    // Best-effort: a file we cannot delete is not worth aborting registration over.
    private static void DeleteFile(string path)
    {
        try
        {
            // A missing file is a no-op for File.Delete. A missing directory throws
            // DirectoryNotFoundException, an IOException, which the filter catches.
            File.Delete(path);
        }
        catch (Exception ex) when (IsMissingOrLocked(ex))
        {
        }
    }

    // Writes the manifest under baseDir\native-host and answers its full path, or
    // null if this location would not take it.
    private static string? WriteManifest(string baseDir, string fileName, string json)
    {
        try
        {
            var dir = Path.Combine(baseDir, "native-host");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, fileName);
            // If the write throws an IO or access error, this location answers null and the caller
            // falls back.
            DurableFile.WriteAllText(path, json);
            // Normalised here, at the point the file exists, so the registered path
            // has one unambiguous shape.
            return Path.GetFullPath(path);
        }
        catch (Exception ex) when (IsMissingOrLocked(ex) || ex is SecurityException)
        {
            // Could not write to this location; let the caller try the other.
            return null;
        }
    }

    private static string? ResolveExecutable(string? executablePath)
    {
        // A caller-supplied path is trusted as given; otherwise use the running
        // executable.
        var candidate = executablePath;
        if (string.IsNullOrWhiteSpace(candidate))
            candidate = Environment.ProcessPath;

        if (string.IsNullOrWhiteSpace(candidate))
            return null;

        try
        {
            // Surrounding whitespace and quotes are stripped first. For example, "
            // \"C:\\A\\app.exe\" " becomes C:\A\app.exe.
            candidate = Path.GetFullPath(candidate.Trim().Trim('"'));
        }
        catch (Exception ex) when (IsPathFailure(ex))
        {
            return null;
        }

        // An explicit path that does not exist fails here. It does not fall back to the process
        // path.
        return File.Exists(candidate) ? candidate : null;
    }

    private static bool IsRegistryFailure(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or SecurityException;

    private static bool IsMissingOrLocked(Exception ex) =>
        ex is IOException or UnauthorizedAccessException;

    private static bool IsPathFailure(Exception ex) =>
        ex is ArgumentException or NotSupportedException or PathTooLongException;
}
