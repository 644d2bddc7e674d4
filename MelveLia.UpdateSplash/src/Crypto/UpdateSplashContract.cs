using System.Globalization;

namespace MelveLia.Crypto;


/// <summary>The argv an apply hands the splash, and the words that parse it back.
/// One contract per side of the hand-off: BuildArguments renders them and Parse reads
/// them back here.</summary>
public static class UpdateSplashContract
{
    /// <summary>The file name of the splash exe beside the app.</summary>
    public const string ExeName = "melvelia-update-splash.exe";

    /// <summary>Past this the window stops believing the app is coming back and closes
    /// anyway.</summary>
    public static readonly TimeSpan GiveUpAfter = TimeSpan.FromSeconds(45);

    /// <summary>The event the script signals once it has finished. Create-or-open
    /// semantics, manual reset, non-signaled.</summary>
    public const string DoneEventName = @"Local\MelveLia.UpdateSplash.Done";

    private const string OldPidSwitch = "--old-pid";
    private const string NewTreeSwitch = "--new-tree";
    private const string VersionSwitch = "--version";
    private const string LogSwitch = "--log";

    /// <summary>The argument list for the splash's launch line; empty values are left out.</summary>
    public static IReadOnlyList<string> BuildArguments(int oldPid, string newTree, string version, string logPath)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(oldPid);

        var args = new List<string> { OldPidSwitch, oldPid.ToString(CultureInfo.InvariantCulture) };
        if (!string.IsNullOrWhiteSpace(newTree)) args.AddRange([NewTreeSwitch, newTree]);
        if (!string.IsNullOrWhiteSpace(version)) args.AddRange([VersionSwitch, version]);
        if (!string.IsNullOrWhiteSpace(logPath)) args.AddRange([LogSwitch, logPath]);
        return args;
    }

    /// <summary>Null means unstartable: no pid means no phase 1, and that ruins the
    /// splash's whole reason to be. Unknown switches are a failure rather than ignored.</summary>
    public static UpdateSplashOptions? Parse(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);

        int pid = 0;
        string? newTree = null, version = null, log = null;

        // A trailing switch with no value is as unknown as any other.
        if (args.Count % 2 != 0) return null;

        for (int i = 0; i + 1 < args.Count; i += 2)
        {
            string value = args[i + 1];
            switch (args[i])
            {
                // Digits only, signs and everything else refused: this pid opens the app's
                // process handle, so it never gets to be garbage.
                case OldPidSwitch when int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out pid):
                    break;
                case OldPidSwitch:
                    return null;
                case NewTreeSwitch:
                    newTree = value;
                    break;
                case VersionSwitch:
                    version = value;
                    break;
                case LogSwitch:
                    log = value;
                    break;
                default:
                    return null;
            }
        }

        if (pid <= 0) return null;

        return new UpdateSplashOptions(pid, newTree, version, log);
    }
}

/// <summary>What the window needs to know about one update, nothing it could later change.
/// NewTree is absent when there is no tree to put in place.</summary>
public sealed record UpdateSplashOptions(int OldPid, string? NewTree, string? Version, string? LogPath);
