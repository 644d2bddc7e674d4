using System.Text;

namespace MelveLia.App.Update;

/// <summary>
/// Writes update.cmd, which runs after MelveLia has exited. It waits for the old process, puts
/// the staged tree in place and starts the new build. A swap renames the install aside and the
/// staged tree in; if that fails the staged tree stays where it is, which the next start and the
/// splash read as "not updated". A purge mirrors the staged tree over the install instead.
/// </summary>
public static class UpdateApplyScript
{
    /// <summary>Where the staged tree waits beside the install for a swap.</summary>
    public static string NewTree(string install) => Trimmed(install) + ".new";

    /// <summary>Where the install is moved aside during a swap.</summary>
    public static string OldTree(string install) => Trimmed(install) + ".old";

    /// <summary>A swap needs a folder above the install that can take the trees beside it.</summary>
    public static bool CanSwap(string install)
    {
        try
        {
            var parent = Path.GetDirectoryName(Trimmed(Path.GetFullPath(install)));
            if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent)) return false;
            var probe = Path.Combine(parent, $".melvelia-swap-probe-{Environment.ProcessId}");
            Directory.CreateDirectory(probe);
            Directory.Delete(probe);
            return true;
        }
        catch (Exception) { return false; }
    }

    public static string BuildSwap(int pid, string install, string exe)
    {
        var (dir, old, fresh) = (Quote(install), Quote(OldTree(install)), Quote(NewTree(install)));
        var script = Start(pid);
        // A tree left from an earlier swap is cleared first so the install can take its name.
        script.AppendLine($"if exist {old} rd /s /q {old}");
        // If the install cannot be moved aside, nothing has changed and the old build starts
        // again.
        script.AppendLine($"move {dir} {old} >nul || goto run");
        // If the staged tree cannot move in, the install is moved back before starting.
        script.AppendLine($"move {fresh} {dir} >nul || (move {old} {dir} >nul & goto run)");
        script.AppendLine($"if exist {old} rd /s /q {old}");
        return Run(script, exe);
    }

    public static string BuildPurge(int pid, string extractDir, string install, string exe)
    {
        var (from, to) = (Quote(extractDir), Quote(install));
        var script = Start(pid);
        // Robocopy's exit codes below 8 all mean the copy went through.
        script.AppendLine($"robocopy {from} {to} /mir /r:5 /w:1 /njh /njs /ndl /nfl /np >nul");
        // On failure the extracted tree is kept rather than removed.
        script.AppendLine("if errorlevel 8 goto run");
        script.AppendLine($"rd /s /q {from}");
        return Run(script, exe);
    }

    /// <summary>UTF-8 for non-ASCII paths, then up to a minute's wait for the old process to go.</summary>
    private static StringBuilder Start(int pid)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pid);
        var script = new StringBuilder();
        script.AppendLine("@echo off");
        script.AppendLine("chcp 65001 >nul");
        script.AppendLine("set tries=0");
        script.AppendLine(":wait");
        // Find looks for the pid in quotes, as the CSV writes it, so pid 12 does not match a line
        // for 123.
        script.AppendLine($"tasklist /fi \"PID eq {pid}\" /fo csv /nh | find \"\"\"{pid}\"\"\" >nul || goto apply");
        script.AppendLine("set /a tries+=1");
        script.AppendLine("if %tries% geq 60 goto apply");
        // Two pings take about a second, so 60 tries give the old process about a minute before
        // the script applies anyway.
        script.AppendLine("ping -n 2 127.0.0.1 >nul");
        script.AppendLine("goto wait");
        script.AppendLine(":apply");
        return script;
    }

    private static string Run(StringBuilder script, string exe)
    {
        script.AppendLine(":run");
        // Start takes the first quoted argument as a window title, hence the empty one.
        script.AppendLine($"start \"\" {Quote(exe)}");
        return script.ToString();
    }

    /// <summary>A path as one cmd argument. Percent signs are doubled; a quote or a line break cannot be carried.</summary>
    private static string Quote(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Any(c => c == '"' || char.IsControl(c)))
            throw new ArgumentException($"'{path}' cannot be written into update.cmd.", nameof(path));
        return "\"" + Trimmed(path).Replace("%", "%%") + "\"";
    }

    private static string Trimmed(string path) => path.TrimEnd('\\', '/');
}

/// <summary>Which running programs hold the install directory and must end before it is replaced.</summary>
public static class UpdateHolders
{
    public static bool RunsFromInstall(string install, string? image)
    {
        if (string.IsNullOrEmpty(image)) return false;
        // The trailing separator keeps C:\App from matching an image under C:\App2.
        var root = Path.GetFullPath(install).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        return Path.GetFullPath(image).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}
