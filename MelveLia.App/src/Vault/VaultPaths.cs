using System;
using System.IO;

namespace MelveLia.App.Vault;

/// <summary>
/// Where the app keeps its files: one directory under
/// "%LOCALAPPDATA%\DayKeep".
/// </summary>
public static class VaultPaths
{
    /// <summary>
    /// Every path below is recomputed from this on each read, so a later UseDirectory call moves
    /// all of them. The directory is "MelveLia" under local application data.
    /// </summary>
    public static string DirectoryPath { get; private set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelveLia");

    /// <summary>Points the app at another directory.</summary>
    internal static void UseDirectory(string directory)
        => DirectoryPath = directory;

    public static string StoreFile => Path.Combine(DirectoryPath, "passwords-store.json");

    public static string SecretKeyFile => Path.Combine(DirectoryPath, "passwords-sk.device");

    /// <summary>The persisted sign-in session.</summary>
    public static string OAuthSessionFile => Path.Combine(DirectoryPath, "oauth-session.bin");

    /// <summary>
    /// A marker that the user signed out on purpose. Holds no secret:
    /// reading it back only asks whether it is there.
    /// </summary>
    public static string SignedOutFile => Path.Combine(DirectoryPath, "signed-out.txt");

    /// <summary>Organise's memory of what the user refused to file.</summary>
    public static string OrganizeSkipsFile => Path.Combine(DirectoryPath, "organize-skips.json");

    /// <summary>
    /// This device's "last used" times, one per item id.
    /// </summary>
    public static string LastUsedFile => Path.Combine(DirectoryPath, "last-used.json");

    /// <summary>The sync client's state.</summary>
    public static string SyncStateFile => Path.Combine(DirectoryPath, "passwords-sync-state.json");

    /// <summary>Reminder attempts that failed.</summary>
    public static string RemindersLogFile => Path.Combine(DirectoryPath, "reminders.log");

    /// <summary>The chain behind a refused sign-in.</summary>
    public static string TlsLogFile => Path.Combine(DirectoryPath, "tls.log");

    /// <summary>Why a pull was refused or redone.</summary>
    public static string SyncRefusalsLogFile => Path.Combine(DirectoryPath, "sync-refusals.log");

    public static string Dkp2LogFile => Path.Combine(DirectoryPath, "dkp2.log");

    /// <summary>Actions received and rejected on the connector pipe.</summary>
    public static string NativeHostLogFile => Path.Combine(DirectoryPath, "native-host.log");

    /// <summary>
    /// Origins trusted by the browser connector, one per line.
    /// </summary>
    public static string NativeHostAllowedOriginsFile => Path.Combine(DirectoryPath, "native-host-allowed-origins.txt");

    /// <summary>
    /// The trail of a self-update. Append-only.
    /// </summary>
    public static string UpdateLogFile => Path.Combine(DirectoryPath, "update.log");

    /// <summary>
    /// The updater's working directory, under the product directory rather
    /// than the temp directory.
    /// </summary>
    public static string UpdatesDirectory => Path.Combine(DirectoryPath, "updates");
}
