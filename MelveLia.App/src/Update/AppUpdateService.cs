using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MelveLia.App.Reminders;
using MelveLia.App.Vault;
using MelveLia.Crypto;

namespace MelveLia.App.Update;

/// <summary>
/// Background self-update for the unpackaged app. Polls the update feed, stages a full
/// package next to the user's vault, and applies it when MelveLia exits or the user asks.
/// </summary>
public sealed class AppUpdateService : IDisposable
{
    /// <summary>
    /// Consecutive chunks that leave the partial no longer. Any chunk that grows it resets the
    /// count.
    /// </summary>
    private const int MaxStalledChunks = 5;
    /// <summary>
    /// Counted across one whole DownloadZipAsync call and never reset, so the third Restart ends
    /// the download.
    /// </summary>
    private const int MaxRestarts = 2;
    private const string AppExeName = "MelveLia.App.exe";
    private const string KdbxHostFileName = "melvelia-kdbx.exe";

    /// <summary>
    /// Exposed only while _pendingCommit is set; see PendingLabel and PendingNotes.
    /// </summary>
    private string _pendingLabel = "";
    private IReadOnlyList<string> _pendingNotes = Array.Empty<string>();

    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// Longest a whole-archive download may take once the origin has ignored a range request
    /// and is sending everything in one response.
    /// </summary>
    public static readonly TimeSpan ZipDownloadTimeout = TimeSpan.FromMinutes(20);

    /// <summary>
    /// One ranged request. Each chunk makes its own single end-to-end attempt, so this sits
    /// between a legitimately slow 4 MiB and one that is never going to arrive.
    /// </summary>
    public static readonly TimeSpan ChunkTimeout = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Longest a download goes on across chunks and restarts before it is left to resume
    /// on a later check.
    /// </summary>
    public static readonly TimeSpan MaxDownloadDuration = TimeSpan.FromHours(2);

    /// <summary>
    /// Guards the fields that the check thread writes and the UI thread reads through the
    /// properties below.
    /// </summary>
    private readonly object _gate = new();
    private readonly Timer _timer;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// 0 or 1, swapped with Interlocked, so only one check runs at a time.
    /// </summary>
    private int _busy;
    private bool _disposed;
    private string? _lastSkip;
    /// <summary>
    /// One toast per pending commit. CheckAsync clears it when a different commit is staged.
    /// </summary>
    private bool _toasted;
    /// <summary>
    /// Once set, TryStartApply reports success without spawning the script again.
    /// </summary>
    private bool _applyStarted;

    private string? _extractDir;

    /// <summary>
    /// The hashes of the tree that was staged, taken while verifying it. Applying the tree is
    /// deferred until someone exits, and the directory is shared outside the process, so the
    /// copy is re-checked against this before the cmd script trusts it.
    /// </summary>
    private IReadOnlyDictionary<string, string>? _stagedTree;
    /// <summary>
    /// Non-null exactly while a package is staged. The Pending* properties key on it.
    /// </summary>
    private string? _pendingCommit;

    private string _status;
    private bool _ready;
    private bool _failed;
    private bool _checking;
    private bool _showProgress;
    private bool _progressIndeterminate;
    private double _progress;
    private long _downloadCopied;
    private string? _downloadingLabel;
    private long _downloadTotal;
    private long _lastRaiseMs;

    public AppUpdateService()
    {
        LocalCommit = ReadInstalledCommit();
        LocalBuiltAt = ReadInstalledBuiltAt();
        // The running build is proof the device is somewhere at least this new, even with
        // no stamp at all, so the armed floor can never be above what it is running.
        if (ReadStampedBuiltAt() is { } runningBuiltAt)
            UpdateFloor.Default.Accept(runningBuiltAt);
        // Only a build with a stamped time records itself in last-run.txt. NoteRunning writes that
        // file as a side effect.
        if (ReadStampedBuiltAt() is not null)
            UpdatedFrom = NoteRunning(LocalCommit);
        // Read once, and announced like LocalCommit: both are facts about the build that is
        // running now, and only something that re-stamps a running app would make them
        // change. Repeating this read on every poll would not.
        LocalVersion = ReadInstalledVersion();
        LocalNotes = ReadInstalledNotes();
        // LocalCommitShort is empty when neither commit.txt nor the informational version gave a
        // commit.
        _status = LocalCommitShort.Length == 0
            ? "This build is unstamped (no commit.txt)."
            : $"You have MelveLia {LocalLabel}.";
        // The timer is created with no due time, so it does not fire. Start gives it its schedule.
        _timer = new Timer(_ => _ = CheckAsync(userRequested: false));
    }

    /// <summary>
    /// VERSION exactly as stamped, or empty: a build never stamped itself, or a stamp with no
    /// version in it. Callers should use <see cref="LocalLabel"/>, which falls back.
    /// </summary>
    public string LocalVersion { get; }

    /// <summary>
    /// The version to show and to label this build with: the stamped version, or what the
    /// short commit gave releases before there was one. Never empty.
    /// </summary>
    public string LocalLabel => ReleaseInfo.Label(LocalVersion, LocalCommit);

    public IReadOnlyList<string> LocalNotes { get; }

    /// <summary>
    /// The commit this account was last running, when the install has moved on since then:
    /// set once, at startup, exactly when something renewed the install while it was down.
    /// </summary>
    public string? UpdatedFrom { get; }

    /// <summary>
    /// Records the running commit in the vault directory and returns the one recorded before
    /// it, or null when it is unchanged, unknown or could not be recorded.
    /// </summary>
    private static string NoteRunning(string commit)
    {
        // Nothing is written for a build without a valid commit.
        if (!AppUpdateClient.IsCommitSha(commit)) return null!;
        try
        {
            var path = Path.Combine(VaultPaths.DirectoryPath, LastRunFileName);
            var last = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            // The same commit as last time returns early without rewriting the file.
            if (string.Equals(last, commit, StringComparison.OrdinalIgnoreCase)) return null!;
            Directory.CreateDirectory(VaultPaths.DirectoryPath);
            File.WriteAllText(path, commit + "\n");
            // The file now holds the current commit. A previous value is only reported back when
            // it was itself a well-formed commit.
            return AppUpdateClient.IsCommitSha(last) ? last : null!;
        }
        catch (Exception) { return null!; }
    }

    private const string LastRunFileName = "last-run.txt";

    /// <summary>
    /// commit.txt beside the running EXE, as read, or null when there is none or it could
    /// not be read.
    /// </summary>
    private static string StampText()
    {
        try
        {
            // A null ProcessPath becomes "", which has no directory, so null is returned.
            var dir = Path.GetDirectoryName(Environment.ProcessPath ?? "");
            if (string.IsNullOrEmpty(dir)) return null!;
            var stamp = Path.Combine(dir, "commit.txt");
            return File.Exists(stamp) ? File.ReadAllText(stamp) : null!;
        }
        catch (Exception) { return null!; }
    }

    /// <summary>
    /// VERSION stamped next to the running EXE, or empty for a build that predates
    /// self-update. Checked against commit.txt: a stale VERSION beside a new build is
    /// ignored rather than shown.
    /// </summary>
    internal static string ReadInstalledVersion()
        => ReleaseInfo.ResolveLocalVersion(StampText());

    /// <summary>whats-new.txt beside the EXE, trimmed; empty for an old or hand-built install.</summary>
    internal static IReadOnlyList<string> ReadInstalledNotes()
    {
        try
        {
            var dir = Path.GetDirectoryName(Environment.ProcessPath ?? "");
            if (string.IsNullOrEmpty(dir))
                return Array.Empty<string>();
            var path = Path.Combine(dir, "whats-new.txt");
            return File.Exists(path)
                ? ReleaseInfo.ParseNotes(File.ReadAllText(path))
                : Array.Empty<string>();
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    }
    public event EventHandler? Changed;
    public event EventHandler? ApplyRequested;

    /// <summary>Short git SHA baked beside the running EXE, or empty if unknown.</summary>
    public string LocalCommit { get; }

    /// <summary>When the running build was produced, or nothing if it was never stamped.</summary>
    public DateTimeOffset? LocalBuiltAt { get; }

    public string LocalCommitShort => AppUpdateClient.ShortSha(LocalCommit);

    public string StatusText { get { lock (_gate) return _status; } }
    public bool UpdateReady { get { lock (_gate) return _ready; } }
    public bool IsChecking { get { lock (_gate) return _checking; } }
    public bool LastCheckFailed { get { lock (_gate) return _failed; } }
    public bool ShowProgress { get { lock (_gate) return _showProgress; } }
    public bool ProgressIndeterminate { get { lock (_gate) return _progressIndeterminate; } }
    /// <summary>0..1 across the whole download + stage + apply pipeline.</summary>
    public double Progress { get { lock (_gate) return _progress; } }
    public string? DownloadingLabel { get { lock (_gate) return _downloadingLabel; } }

    /// <summary>"3.5 MB / 12.0 MB" while a download is in flight, else null.</summary>
    public string? DownloadBytesText
    {
        get
        {
            lock (_gate)
            {
                // Both are zero outside a download, because CheckAsync's finally resets them.
                return _downloadCopied > 0 || _downloadTotal > 0
                    ? AppUpdateClient.FormatByteProgress(_downloadCopied, _downloadTotal)
                    : null;
            }
        }
    }
    /// <summary>The label of the staged update, or null when none is pending.</summary>
    public string? PendingLabel { get { lock (_gate) return _pendingCommit is null ? null : _pendingLabel; } }
    public IReadOnlyList<string> PendingNotes
    {
        get { lock (_gate) return _pendingCommit is null ? Array.Empty<string>() : _pendingNotes; }
    }
    public string? PendingShortSha { get { lock (_gate) return _pendingCommit is null ? null : AppUpdateClient.ShortSha(_pendingCommit); } }

    /// <summary>Hover text for the tray status icon (Win32 tip is limited to 127 chars).</summary>
    public string TrayTipText
    {
        get
        {
            lock (_gate)
            {
                // While checking, byte progress wins over a determinate stage, which wins over the
                // plain checking text.
                if (_checking)
                {
                    if (_downloadCopied > 0 || _downloadTotal > 0)
                        return "MelveLia: downloading " + AppUpdateClient.FormatByteProgress(_downloadCopied, _downloadTotal);
                    if (_showProgress && !_progressIndeterminate)
                        return "MelveLia: preparing update";
                    return "MelveLia: checking for update";
                }
                if (_ready)
                    return string.IsNullOrEmpty(_pendingLabel)
                        ? "MelveLia: update ready"
                        : "MelveLia " + _pendingLabel + " is ready";
                return "MelveLia";
            }
        }
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A failed toast registration is only logged; the update schedule still starts.
        try { ToastAumid.Ensure(); } catch (Exception ex) { UpdateLog.Write($"toast aumid failed: {ex.GetType().Name} {ex.Message}"); }
        UpdateLog.Write($"start commit={(LocalCommit.Length == 0 ? "-" : LocalCommit)}");
        ReportRefusedApply();
        // Close the splash. Reaching here means this install booted fine, which is the
        // case the splash's failure detection keys on.
        UpdateSplash.SignalDone();
        // First check runs at once, then every CheckInterval.
        _timer.Change(TimeSpan.Zero, CheckInterval);
    }

    /// <summary>
    /// Logs when a previous swap apply left its new tree behind instead of putting it in place.
    /// </summary>
    private static void ReportRefusedApply()
    {
        var install = InstallDir();
        // Only an install that supports the swap can leave a new tree behind.
        if (string.IsNullOrEmpty(install) || !UpdateApplyScript.CanSwap(install)) return;
        try
        {
            var tree = UpdateApplyScript.NewTree(install);
            if (Directory.Exists(tree))
                UpdateLog.Write($"the last apply did not go through: {tree} is still there");
        }
        catch (Exception)
        {
        }
    }

    public Task CheckNowAsync() => CheckAsync(userRequested: true);

    public void CheckNow() => _ = CheckNowAsync();

    /// <summary>
    /// Writes and starts the apply script for the staged update, then shows the splash.
    /// Safe to call repeatedly; only the first spawn counts.
    /// </summary>
    public bool TryStartApply()
    {
        string snapshot;
        IReadOnlyDictionary<string, string> staged;
        lock (_gate)
        {
            // Both exit and the toast can call this. The second caller gets true and nothing is
            // spawned.
            if (_applyStarted) return true;
            // _extractDir and _stagedTree are set together in StageAsync; _ready is set after
            // that, by CheckAsync.
            if (!_ready || string.IsNullOrEmpty(_extractDir) || _stagedTree is null) return false;
            // Copied under the lock. Hashing and starting the process happen outside it.
            snapshot = _extractDir!;
            staged = _stagedTree;
        }
        var install = InstallDir();
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(install) || string.IsNullOrEmpty(exe)) return false;

        // The script below trusts whatever is in this directory, so a package that changed
        // since it was verified has to be thrown away before it can be run.
        var changed = StagedTree.WhatChanged(snapshot, staged);
        if (changed is not null)
        {
            DiscardStaged($"staged tree changed after it was verified: {changed}");
            return false;
        }

        // On the swap path this moves the staged tree next to the install, so snapshot no longer
        // exists afterwards.
        var script = BuildApplyScript(snapshot, install, exe, out var swapTree);
        if (script is null) return false;
        try
        {
            Directory.CreateDirectory(VaultPaths.UpdatesDirectory);
            var scriptPath = Path.Combine(VaultPaths.UpdatesDirectory, "update.cmd");
            File.WriteAllText(scriptPath, script);
        }
        catch (Exception ex)
        {
            UpdateLog.Write($"write update.cmd failed: {ex.GetType().Name} {ex.Message}");
            DiscardStaged("update.cmd could not be written after the tree was staged for the swap");
            return false;
        }

        try
        {
            // cmd.exe by absolute path, hidden, and with no executable search in the current directory.
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                Arguments = $"/c \"{Path.Combine(VaultPaths.UpdatesDirectory, "update.cmd")}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Environment.SystemDirectory,
                Environment = { ["NoDefaultCurrentDirectoryInExePath"] = "1" }
            });
        }
        catch (Exception ex)
        {
            UpdateLog.Write($"start update.cmd failed: {ex.GetType().Name} {ex.Message}");
            return false;
        }
        // Set only after cmd.exe actually started, so a failed start can be tried again.
        lock (_gate) _applyStarted = true;
        // PendingLabel takes _gate itself, so it is read after the lock above is released.
        UpdateSplash.TryShow(swapTree, PendingLabel);

        UpdateToast.Dismiss();
        UpdateLog.Write($"apply started pid={Environment.ProcessId}");
        return true;
    }

    /// <summary>
    /// Builds update.cmd: a swap that moves the staged tree beside the install when the install
    /// allows it, otherwise a purge-and-copy from the staged tree.
    /// </summary>
    private string? BuildApplyScript(string extractDir, string install, string exe, out string? swapTree)
    {
        swapTree = null;
        // Runs before either script is built, whichever path is taken.
        EndHoldersOfInstall(install);
        if (UpdateApplyScript.CanSwap(install))
        {
            try
            {
                var script = UpdateApplyScript.BuildSwap(Environment.ProcessId, install, exe);
                var tree = UpdateApplyScript.NewTree(install);
                // Leftovers of an earlier apply are removed first, since Directory.Move fails when
                // its destination already exists.
                TryDeleteTree(tree);
                TryDeleteTree(UpdateApplyScript.OldTree(install));
                // A move the file system refuses, such as one across volumes, throws and falls
                // through to the purge below.
                Directory.Move(extractDir, tree);
                UpdateLog.Write($"apply by swap via {tree}");
                swapTree = tree;
                return script;
            }
            catch (Exception ex)
            {
                UpdateLog.Write($"swap unavailable, purging instead: {ex.GetType().Name} {ex.Message}");
            }
        }
        try
        {
            var script = UpdateApplyScript.BuildPurge(Environment.ProcessId, extractDir, install, exe);
            UpdateLog.Write($"apply by purging copy from {extractDir}");
            return script;
        }
        catch (Exception ex)
        {
            UpdateLog.Write($"build update.cmd failed: {ex.GetType().Name} {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Ends whatever other process still runs from the install directory, and only that. The
    /// match is on the executable's path rather than its name, which is what keeps this off
    /// anything outside the install.
    /// </summary>
    private static void EndHoldersOfInstall(string install)
    {
        string[] exes;
        try { exes = Directory.GetFiles(install, "*.exe"); }
        catch (Exception ex)
        {
            UpdateLog.Write($"could not list the install directory: {ex.GetType().Name} {ex.Message}");
            return;
        }
        foreach (var exe in exes)
        {
            // The app's own EXE name is skipped here. EndIfItHoldsInstall also skips this process
            // by id for other names.
            if (string.Equals(Path.GetFileName(exe), AppExeName, StringComparison.OrdinalIgnoreCase)) continue;
            Process[] found;
            // The name lookup only narrows the candidates; the image path decides.
            try { found = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)); }
            catch (Exception) { continue; }
            // Every Process found is disposed, whether or not it is ended.
            foreach (var held in found) using (held) EndIfItHoldsInstall(held, install);
        }
    }

    private static readonly TimeSpan HolderExitWait = TimeSpan.FromSeconds(5);

    private static void EndIfItHoldsInstall(Process held, string install)
    {
        int pid;
        string? image = null;
        try
        {
            pid = held.Id;
            // A process whose module cannot be read, for example one of another user, is left
            // alone.
            image = held.MainModule?.FileName;
        }
        catch (Exception) { return; }
        if (pid == Environment.ProcessId || !UpdateHolders.RunsFromInstall(install, image)) return;
        try
        {
            held.Kill();
            // Waits up to HolderExitWait; the apply goes on whether or not the process has exited
            // by then.
            held.WaitForExit((int)HolderExitWait.TotalMilliseconds);
            UpdateLog.Write($"ended {Path.GetFileName(image)} pid={pid}, it runs from the install directory");
        }
        catch (Exception ex)
        {
            UpdateLog.Write($"could not end {Path.GetFileName(image)} pid={pid}: {ex.GetType().Name} {ex.Message}");
        }
    }

    /// <summary>
    /// Throws away a staged package whose contents no longer match what was verified, and puts
    /// the service back into the state it was in before that package arrived.
    /// </summary>
    private void DiscardStaged(string reason)
    {
        string? dir;
        lock (_gate)
        {
            // Captured under the lock and deleted outside it.
            dir = _extractDir;
            _ready = false;
            _extractDir = null;
            _stagedTree = null;
            _pendingCommit = null;
            _status = "The staged update changed on disk, so it was discarded.";
        }
        if (!string.IsNullOrEmpty(dir)) TryDeleteTree(dir);
        UpdateLog.Write(reason);
        RaiseChanged();
    }

    /// <summary>Kick off apply now if a package is already staged (used on exit).</summary>
    public void ApplyOnExitIfReady()
    {
        if (UpdateReady)
            TryStartApply();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancels before disposing, so an in-flight check sees cancellation rather than a disposed
        // source.
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        _timer.Dispose();
        _cts.Dispose();
        UpdateLog.Write("stop");
    }

    private async Task CheckAsync(bool userRequested)
    {
        if (_disposed) return;
        // An overlapping caller returns at once without waiting. CheckNowAsync then completes
        // before the running check does.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            lock (_gate) _failed = false;
            SetProgress("Checking for update…", show: true, indeterminate: true, fraction: 0, copied: 0, total: 0);
            RaiseChanged();

            const string origin = "https://updates.example";
            AppUpdateCheck check;
            try
            {
                // Redirects off: a 302 could move the check to another origin.
                using var handler = new HttpClientHandler { AllowAutoRedirect = false };
                // 30 seconds for the manifest fetch alone; the archive uses its own timeouts.
                using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
                check = await new AppUpdateApi(http, origin).FetchLatestAsync(_cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Skip($"get failed: {ex.GetType().Name} {ex.Message}", userRequested, "Could not reach the update feed.");
                return;
            }

            if (check.Unreachable)
            {
                // Distinct from a bad manifest: the TLS/DNS/timeout branch, reported without retry.
                Skip("skip: network", userRequested, "Could not reach the update feed.");
                return;
            }

            if (check.Manifest is null)
            {
                // Code 0 is reported as an invalid latest.json rather than as an HTTP status.
                var code = check.StatusCode;
                var detail = code == 0 ? "invalid latest.json" : $"HTTP {code}";
                var hint = code is 403 or 404
                    ? $"No update feed at this origin (HTTP {code}). Production /windows/ may not exist yet."
                    : $"No update feed ({detail}).";
                Skip($"skip: {origin} {detail}", userRequested, hint);
                return;
            }

            var remote = check.Manifest;
            // The feed must be a newer build and must also clear the update floor.
            if (!AppUpdateClient.NeedsUpdate(LocalCommit, remote.Commit, LocalBuiltAt, remote.BuiltAt)
                || !UpdateFloor.Default.ClearsFloor(remote.BuiltAt))
            {
                // Any staged package is forgotten in memory here; its directory is not touched.
                lock (_gate)
                {
                    _ready = false;
                    _extractDir = null;
                    _stagedTree = null;
                    _pendingCommit = null;
                    _status = string.IsNullOrEmpty(LocalCommitShort)
                        ? $"Up to date ({remote.Label})."
                        : $"You have the latest version, MelveLia {LocalLabel}.";
                }
                // Cleared so the next failure is logged even if its reason repeats an older one.
                _lastSkip = null;
                UpdateLog.Write(LocalCommit.Length > 0 && !LocalCommit.Equals(remote.Commit, StringComparison.OrdinalIgnoreCase)
                    ? $"feed is older, staying put {origin} commit={(remote.Commit.Length == 0 ? "-" : remote.Commit)}"
                    : $"up to date {origin} commit={(remote.Commit.Length == 0 ? "-" : remote.Commit)}");
                return;
            }
            lock (_gate)
            {
                // The same commit is already staged: only the status is refreshed, with no
                // download. The finally block still runs.
                if (_ready && !string.IsNullOrEmpty(_extractDir)
                    && string.Equals(_pendingCommit, remote.Commit, StringComparison.OrdinalIgnoreCase))
                {
                    _status = $"MelveLia {remote.Label} is ready. Restart to update, or exit MelveLia from the tray and it updates on the way out.";
                    return;
                }
            }

            var installDir = InstallDir();
            // IsWritable proves writability by creating and deleting a probe file.
            if (string.IsNullOrEmpty(installDir) || !IsWritable(installDir))
            {
                Skip($"skip: install dir not writable ({installDir ?? "unknown"})", userRequested,
                    "Install folder is not writable; skipped (no elevation).");
                return;
            }

            // StageAsync reports its own failures through Skip.
            if (!await StageAsync(origin, remote, userRequested).ConfigureAwait(false)) return;

            var label = remote.Label;
            lock (_gate)
            {
                // A different commit may toast again; the same commit staged again does not.
                if (!string.Equals(_pendingCommit, remote.Commit, StringComparison.OrdinalIgnoreCase))
                    _toasted = false;
                _ready = true;
                _pendingCommit = remote.Commit;
                _pendingLabel = label;
                _pendingNotes = remote.Notes ?? Array.Empty<string>();
                _status = $"MelveLia {label} is ready. Restart to update, or exit MelveLia from the tray and it updates on the way out.";
            }
            _lastSkip = null;
            UpdateLog.Write($"ready {origin} commit={remote.Commit}{(remote.Version.Length > 0 ? " version=" + remote.Version : "")}");
            MaybeToast(label);
        }
        finally
        {
            lock (_gate)
            {
                _checking = false;
                _showProgress = false;
                _progressIndeterminate = false;
                _downloadCopied = 0;
                _downloadTotal = 0;
                _downloadingLabel = null;
            }
            // _busy is released only after the state is cleared, so the next check starts from a
            // clean slate.
            Interlocked.Exchange(ref _busy, 0);
            RaiseChanged();
        }
    }

    private async Task<bool> StageAsync(string origin, AppUpdateManifest remote, bool userRequested)
    {
        string zipUrl;
        try
        {
            zipUrl = AppUpdateClient.ZipUrl(origin, remote.DownloadZip);
        }
        catch (Exception ex)
        {
            Skip($"skip: zip url {ex.Message}", userRequested, "Update zip name was refused.");
            return false;
        }

        Directory.CreateDirectory(VaultPaths.UpdatesDirectory);
        var zipPath = Path.Combine(VaultPaths.UpdatesDirectory, remote.Zip);
        var display = $"MelveLia {remote.Label}";
        lock (_gate) _downloadingLabel = remote.Label;

        // A complete zip from an earlier check is reused when its size and hash still match the
        // feed.
        if (!await ZipAlreadyValidAsync(zipPath, remote).ConfigureAwait(false))
        {
            // The partial names the build it belongs to, so one left behind by a different
            // commit is never appended into this build.
            var partPath = Path.Combine(VaultPaths.UpdatesDirectory,
                AppUpdateClient.PartFileName(remote.Zip, remote.Commit));
            // Keeps only names that start with this partial's name, which covers its ".etag" as
            // well.
            PruneStaleParts(VaultPaths.UpdatesDirectory, Path.GetFileName(partPath));
            if (!await DownloadZipAsync(zipUrl, partPath, remote, display, userRequested).ConfigureAwait(false))
                return Discard(zipPath);
            if (!await PromoteAsync(partPath, zipPath, remote, display, userRequested).ConfigureAwait(false))
                return Discard(zipPath);
        }

        var extractDir = Path.Combine(VaultPaths.UpdatesDirectory, $"extract-{AppUpdateClient.ShortSha(remote.Commit)}");
        if (!IsUnderUpdates(extractDir))
        {
            Skip($"skip: extract dir escapes updates ({extractDir})", userRequested, "Update staging path was refused.");
            return Discard(zipPath);
        }
        // Extract deletes and recreates extractDir, so nothing from an earlier package remains in
        // it.
        if (!Extract(zipPath, extractDir, display, userRequested))
            return Discard(zipPath);

        // Taken here rather than re-read at apply time: the apply is deferred until exit,
        // and nothing afterwards protects this directory.
        var staged = StagedTree.TryHash(extractDir);
        if (staged is null)
        {
            Skip("skip: unpacked tree could not be read whole", userRequested, "Could not read the unpacked update.");
            return Discard(zipPath);
        }
        // The app's EXE must be among the hashed files, under its bare name.
        if (!staged.ContainsKey(AppExeName))
        {
            Skip("skip: zip missing MelveLia.App.exe", userRequested, "Update zip did not contain MelveLia.App.exe.");
            return Discard(zipPath);
        }
        if (!KdbxHostAccepted(staged, remote, userRequested)) return Discard(zipPath);

        // _ready is set by CheckAsync only after this returns true.
        lock (_gate)
        {
            _extractDir = extractDir;
            _stagedTree = staged;
        }
        return true;
    }

    /// <summary>
    /// Decides whether the importer in the unpacked tree is the one this release publishes.
    /// </summary>
    /// <remarks>
    /// The hash is taken over the file extraction just wrote to disk rather than by trusting
    /// what the archive claimed.
    /// </remarks>
    private bool KdbxHostAccepted(IReadOnlyDictionary<string, string> tree, AppUpdateManifest remote, bool userRequested)
    {
        var expected = AppUpdateClient.NormalizeSha256Hex(remote.KdbxHostSha256);
        var shipped = tree.TryGetValue(KdbxHostFileName, out var actual);
        if (AppUpdateClient.KdbxHostMayInstall(remote.KdbxHostSha256, shipped, actual))
        {
            UpdateLog.Write(expected is null
                ? $"kdbx host: feed published no hash, {(shipped ? "importer unchecked" : "and none shipped")}"
                : $"kdbx host matches feed {expected}");
            return true;
        }
        // Reaching here means the feed's hash was non-blank: either no importer shipped, or it
        // differs, or the published hash was malformed.
        if (!shipped)
        {
            UpdateLog.Write($"kdbx host: feed names {expected} but the zip carries no importer");
            Skip("skip: kdbx host missing", userRequested, "Update was refused: the feed names a KeePass importer the zip does not contain.");
            return false;
        }
        UpdateLog.Write($"kdbx host: {actual} is not the published {expected}");
        Skip("skip: kdbx host hash", userRequested, "Update was refused: the KeePass importer did not match the published hash.");
        return false;
    }

    private bool Extract(string zipPath, string extractDir, string display, bool userRequested)
    {
        try
        {
            var extracting = $"Preparing {display}…";
            SetProgress(extracting, show: true, false, UpdateStageProgress.Overall(UpdateStage.Extract, 0), 0, 0);
            RaiseChanged();

            // Files from an earlier attempt are removed so they cannot mix with this archive's.
            if (Directory.Exists(extractDir))
                Directory.Delete(extractDir, recursive: true);
            Directory.CreateDirectory(extractDir);

            var extractRoot = Path.GetFullPath(extractDir);
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                // Sums the uncompressed sizes. A total of 0 is treated as complete below, avoiding
                // a division by zero.
                var totalBytes = archive.Entries.Sum(e => e.Length);
                long extracted = 0;
                foreach (var entry in archive.Entries)
                {
                    // One unsafe entry refuses the whole archive. Files already written stay until
                    // the next Extract clears the directory.
                    var dest = AppUpdateClient.ResolveExtractPath(extractRoot, entry.FullName);
                    if (dest is null)
                    {
                        Skip($"skip: unsafe zip entry {entry.FullName}", userRequested, "Update zip had an unsafe path; skipped.");
                        return false;
                    }
                    // An entry with an empty Name is a directory entry, one ending in '/'.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(dest);
                        continue;
                    }
                    var dir = Path.GetDirectoryName(dest);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    // With duplicate entry names, the later entry overwrites the earlier one.
                    entry.ExtractToFile(dest, overwrite: true);
                    extracted += entry.Length;
                    SetProgress(extracting, show: true, false, UpdateStageProgress.Overall(UpdateStage.Extract, totalBytes > 0 ? (double)extracted / totalBytes : 1), 0, 0);
                    RaiseProgressThrottled();
                }
                UpdateLog.Write($"unpacked {extracted} bytes");
                SetProgress(extracting, show: true, false, UpdateStageProgress.Overall(UpdateStage.Apply, 0), 0, 0);
                RaiseChanged();
                return true;
            }
        }
        catch (Exception ex)
        {
            Skip($"extract failed: {ex.GetType().Name} {ex.Message}", userRequested, "Could not extract the update zip.");
            return false;
        }
    }

    /// <summary>
    /// Always returns false so callers can write return Discard(...).
    /// </summary>
    private static bool Discard(string zipPath)
    {
        TryDelete(zipPath);
        return false;
    }

    private static bool IsUnderUpdates(string dir)
    {
        try
        {
            // The trailing separator stops a sibling such as "updates2" from passing the prefix
            // test.
            var root = Path.GetFullPath(VaultPaths.UpdatesDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(dir).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Downloads a fixed commit archive with resume. A slow transfer must not fail the whole
    /// update: bytes move in short ranged chunks, how far we got is remembered, and chunks are
    /// retried until the file is complete, a hard failure, too many stalled chunks,
    /// <see cref="MaxDownloadDuration"/> or cancel.
    /// </summary>
    private async Task<bool> DownloadZipAsync(string zipUrl, string partPath, AppUpdateManifest remote, string display, bool userRequested)
    {
        var etagPath = partPath + ".etag";
        // TickCount64 is monotonic, so changing the wall clock does not move the deadline.
        var giveUpAt = Environment.TickCount64 + (long)MaxDownloadDuration.TotalMilliseconds;
        // A SizeBytes of 0 or less means unknown; it is then learnt from the responses.
        var total = remote.SizeBytes;
        var restarts = 0;
        var stalled = 0;
        // One client for every chunk; each request sets its own timeout.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        // Infinite here because each request carries its own cancellation timeout.
        using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        var have = PartLength(partPath);
        // A partial longer than the published size cannot be a prefix of it, so the download
        // starts over.
        if (total > 0 && have > total)
        {
            TryTruncate(partPath);
            TryDelete(etagPath);
            have = PartLength(partPath);
        }
        UpdateLog.Write($"zip download start {total} bytes, {zipUrl[(zipUrl.LastIndexOf('/') + 1)..]}");
        if (have > 0) UpdateLog.Write($"zip resume from {have} of {total}");
        SetProgress($"Downloading {display}…", show: true, indeterminate: total <= 0,
            fraction: UpdateStageProgress.Overall(UpdateStage.Download, total > 0 ? (double)have / total : 0),
            copied: have, total: total);
        RaiseChanged();

        // With the size unknown, the loop runs until a response supplies it.
        while (total <= 0 || have < total)
        {
            if (_cts.IsCancellationRequested)
            { Skip("zip get cancelled", userRequested, "Update download cancelled."); return false; }
            if (Environment.TickCount64 > giveUpAt)
            { Skip($"zip get gave up at {have} of {total}", userRequested, "Update download is taking too long; it will resume later."); return false; }

            var chunkEnd = AppUpdateClient.ChunkEnd(have, 4L * 1024 * 1024, total);
            if (chunkEnd is null) break;
            var before = have;
            // A failure is held here and handled after the try, where the retry delay can be awaited.
            Exception? failure = null;
            var classified = 0;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, zipUrl);
                // Range bounds are inclusive: bytes have..chunkEnd.
                req.Headers.Range = new RangeHeaderValue(have, chunkEnd);
                var etag = ReadEtag(etagPath);
                // If-Range is sent only when resuming with a stored ETag. If the archive changed,
                // the origin replies 200 with the whole body, which is classified as a Restart.
                if (have > 0 && etag is not null)
                    req.Headers.TryAddWithoutValidation("If-Range", etag);

                using var chunk = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                chunk.CancelAfter(ChunkTimeout);
                // ResponseHeadersRead streams the body into the file instead of buffering it in
                // memory.
                using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, chunk.Token)
                    .ConfigureAwait(false);
                var contentRange = res.Content.Headers.ContentRange;
                var disposition = AppUpdateClient.ClassifyChunk((int)res.StatusCode, have, contentRange?.From);
                if (disposition == ZipChunkOutcome.Hard)
                { Skip($"skip: zip HTTP {(int)res.StatusCode}", userRequested, "Could not download the update zip."); return false; }
                if (disposition == ZipChunkOutcome.Restart)
                {
                    // The origin did not honour the range and the partial cannot be continued.
                    // Past MaxRestarts of those in a row it will not change its mind.
                    if (++restarts > MaxRestarts)
                    { Skip($"skip: zip range not honoured (HTTP {(int)res.StatusCode})", userRequested, "Could not download the update zip."); return false; }
                    UpdateLog.Write($"zip restart at {have}: HTTP {(int)res.StatusCode}");
                    // Truncation is a delete. Appending from zero only proceeds once the file is
                    // confirmed gone.
                    if (!TryTruncate(partPath))
                    { Skip($"skip: cannot clear {Path.GetFileName(partPath)}", userRequested, "Could not download the update zip."); return false; }
                    have = 0;
                    // The ETag of the response that restarts the partial becomes its If-Range
                    // validator.
                    WriteEtag(etagPath, res.Headers.ETag?.ToString());
                    // A 206 at another offset or a 416 carries nothing usable; the loop asks again
                    // from byte 0.
                    if (res.StatusCode != HttpStatusCode.OK) continue;
                    total = total > 0 ? total : (res.Content.Headers.ContentLength ?? 0);
                    using (var whole = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token))
                    {
                        whole.CancelAfter(ZipDownloadTimeout);
                        // A 200 carries the whole archive, so it gets ZipDownloadTimeout rather
                        // than ChunkTimeout. AppendAsync stops at total.
                        have = await AppendAsync(res, partPath, copied: 0, total, display, whole.Token).ConfigureAwait(false);
                    }
                    if (total <= 0) total = have;
                    continue;
                }

                // Learns the size from Content-Range: "bytes 0-4194303/12582912" gives 12,582,912.
                if (total <= 0 && contentRange?.Length is { } full && full > 0) total = full;
                // Stored only at the start of a partial, so later chunks keep the validator the
                // partial began with.
                if (have == 0) WriteEtag(etagPath, res.Headers.ETag?.ToString());
                // Reading the body is also bounded by the chunk's timeout.
                have = await AppendAsync(res, partPath, copied: have, total, display, chunk.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            { Skip($"zip get cancelled at {PartLength(partPath)}", userRequested, "Update download cancelled."); return false; }
            catch (Exception ex) { failure = ex; classified = 1; }

            // A per-chunk timeout lands here as a failure, because only cancellation of the
            // service itself is caught above.
            if (classified != 0)
            {
                var ex = failure!;
                // Re-read from disk: bytes written before the failure still count as progress.
                have = PartLength(partPath);
                UpdateLog.Write($"zip chunk failed at {have}: {ex.GetType().Name} {ex.Message}");
                if (have > before) stalled = 0;
                else if (++stalled > MaxStalledChunks)
                { Skip($"zip get failed: {ex.GetType().Name} {ex.Message}", userRequested, "Could not download the update zip; it will resume later."); return false; }
                else
                {
                    // Stalls 1 to 5 wait 2, 4, 8, 16 and 32 seconds. The sixth stall ends the
                    // download before any wait.
                    try { await Task.Delay(AppUpdateClient.RetryDelay(stalled), _cts.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { Skip("zip get cancelled", userRequested, "Update download cancelled."); return false; }
                }
            }
            else
            {
                // A response that adds nothing counts as a stall, but is retried without a delay.
                have = PartLength(partPath);
                if (have > before) stalled = 0;
                else if (++stalled > MaxStalledChunks)
                { Skip($"zip get stalled at {have} of {total}", userRequested, "Could not download the update zip; it will resume later."); return false; }
            }
        }

        UpdateLog.Write($"zip downloaded {have} bytes");
        return true;
    }

    /// <summary>
    /// Verifies the downloaded .part and promotes it to the final zip path. A size or hash
    /// mismatch is deleted so the next check reruns the download from zero.
    /// </summary>
    private async Task<bool> PromoteAsync(string partPath, string zipPath, AppUpdateManifest remote, string display, bool userRequested)
    {
        var etagPath = partPath + ".etag";
        try
        {
            SetProgress($"Verifying {display}…", show: true, false, UpdateStageProgress.Overall(UpdateStage.Verify, 0), 0, 0);
            RaiseChanged();

            var length = PartLength(partPath);
            if (remote.SizeBytes > 0 && length != remote.SizeBytes)
            {
                Skip($"skip: size {length} != {remote.SizeBytes}", userRequested, "Update zip size mismatch; skipped.");
                TryDelete(partPath);
                TryDelete(etagPath);
                return false;
            }
            bool matches;
            // Closed before File.Move, which needs the file free.
            await using (var read = File.OpenRead(partPath))
            {
                matches = AppUpdateClient.Sha256Matches(read, remote.Sha256);
            }
            if (!matches)
            {
                Skip("skip: sha256 mismatch", userRequested, "Update zip hash mismatch; skipped.");
                TryDelete(partPath);
                TryDelete(etagPath);
                return false;
            }

            // Overwrite replaces a zip left behind that failed ZipAlreadyValidAsync.
            File.Move(partPath, zipPath, overwrite: true);
            TryDelete(etagPath);
            UpdateLog.Write("zip verified");
            return true;
        }
        catch (Exception ex)
        {
            Skip($"sha256 failed: {ex.GetType().Name} {ex.Message}", userRequested, "Could not verify the update zip.");
            return false;
        }
    }

    private void MaybeToast(string label)
    {
        if (_toasted) return;
        _toasted = true;
        try
        {
            UpdateToast.Show(label, () =>
            {
                UpdateLog.Write($"toast apply accepted {label}");
                // Accepting the toast only raises ApplyRequested; the subscriber decides when to
                // apply.
                ApplyRequested?.Invoke(this, EventArgs.Empty);
            });
            UpdateLog.Write($"toast shown {label}");
        }
        catch (Exception ex)
        {
            UpdateLog.Write($"toast fail: {ex.GetType().Name} {ex.Message}");
        }
    }

    private void Skip(string reason, bool userRequested, string userStatus)
    {
        lock (_gate)
        {
            _status = userStatus;
            _failed = true;
            _showProgress = false;
            _progressIndeterminate = false;
        }

        // Background polls shouldn't spam the log every 6 hours with the same mundane reason
        // (e.g. an install dir we can't write to). User-requested checks always log.
        if (!userRequested && _lastSkip == reason) return;
        // User-requested checks also record their reason, so a following background repeat stays
        // quiet.
        _lastSkip = reason;
        UpdateLog.Write(reason);
    }

    private void SetProgress(string status, bool show, bool indeterminate, double fraction, long copied, long total)
    {
        lock (_gate)
        {
            // Any progress update marks a check as running. CheckAsync's finally clears it.
            _checking = true;
            _status = status;
            _showProgress = show;
            _progressIndeterminate = indeterminate;
            _progress = fraction;
            _downloadCopied = copied;
            _downloadTotal = total;
        }
    }

    /// <summary>Raise Changed on chunked downloads without storming the UI thread.</summary>
    private void RaiseProgressThrottled()
    {
        var now = Environment.TickCount64;
        // At most one raise per 400 ms. Callers raise unthrottled when a stage ends.
        if (now - _lastRaiseMs < 400) return;
        _lastRaiseMs = now;
        RaiseChanged();
    }

    /// <summary>Reads one response into the partial file and returns the offset reached.</summary>
    private async Task<long> AppendAsync(HttpResponseMessage res, string partPath, long copied, long total, string display, CancellationToken ct)
    {
        await using var src = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // FileShare.None: a stale download still appending to the same partial interleaves bytes
        // into a corrupt zip that only fails SHA-256 later. Let the second opener error out.
        await using var fs = new FileStream(partPath, FileMode.Append, FileAccess.Write, FileShare.None);
        var buf = new byte[64 * 1024];
        while (true)
        {
            var read = await src.ReadAsync(buf.AsMemory(0, buf.Length), ct).ConfigureAwait(false);
            if (read <= 0) break;
            // Capped so the partial never passes total. With total 10,000,000, copied 9,990,000
            // and a 65,536-byte read, only 10,000 bytes are written.
            var want = total > 0 ? total - copied : long.MaxValue;
            if (want <= 0) break;
            if (read > want) read = (int)want;
            // CancellationToken.None so bytes already read are written whole. Cancellation is
            // observed at the next read.
            await fs.WriteAsync(buf.AsMemory(0, read), CancellationToken.None).ConfigureAwait(false);
            copied += read;
            var frac = UpdateStageProgress.Overall(UpdateStage.Download, total > 0 ? (double)copied / total : 0);
            SetProgress($"Downloading {display} ({AppUpdateClient.FormatByteProgress(copied, total)}).",
                show: true, indeterminate: total <= 0, fraction: frac, copied: copied, total: total);
            RaiseProgressThrottled();
        }
        RaiseChanged();
        // The offset includes the bytes that were in the partial before this response.
        return copied;
    }

    private static long PartLength(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A missing file has length 0.
            return info.Exists ? info.Length : 0;
        }
        catch (Exception) { return 0; }
    }

    private static bool TryTruncate(string path)
    {
        TryDelete(path);
        // True only once the file is gone; a locked partial makes the caller give up.
        return PartLength(path) == 0;
    }

    private static string? ReadEtag(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var etag = File.ReadAllText(path).Trim();
            // Only values starting with '"' or W/" count as ETags; anything else is treated as
            // none.
            return etag.Length > 0 && (etag.StartsWith('"') || etag.StartsWith("W/\"", StringComparison.Ordinal))
                ? etag
                : null;
        }
        catch (Exception) { return null; }
    }

    private static void WriteEtag(string path, string? etag)
    {
        try
        {
            // A response without an ETag removes the stored one, so no later If-Range pairs with a
            // different response.
            if (string.IsNullOrWhiteSpace(etag)) TryDelete(path);
            else File.WriteAllText(path, etag.Trim());
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Only one partial exists at a time, so once a new build's name is in hand the others are
    /// dead weight: and, because resume appends by length alone, a leftover from a previous
    /// commit was the one thing in this directory that could be stitched into the zip that gets
    /// hashed and extracted.
    /// </summary>
    private static void PruneStaleParts(string dir, string keep)
    {
        try
        {
            // The pattern also takes the etags kept beside the partials.
            foreach (var file in Directory.EnumerateFiles(dir, "*.part*"))
            {
                if (!Path.GetFileName(file).StartsWith(keep, StringComparison.OrdinalIgnoreCase))
                    TryDelete(file);
            }
        }
        catch (Exception) { }
    }

    private static async Task<bool> ZipAlreadyValidAsync(string zipPath, AppUpdateManifest remote)
    {
        if (!File.Exists(zipPath)) return false;
        try
        {
            // Checking the size first avoids hashing a file of the wrong length.
            if (remote.SizeBytes > 0 && new FileInfo(zipPath).Length != remote.SizeBytes) return false;
            await using var fs = File.OpenRead(zipPath);
            return AppUpdateClient.Sha256Matches(fs, remote.Sha256);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// A throwing subscriber is ignored so it cannot break a check.
    /// </summary>
    private void RaiseChanged() { try { Changed?.Invoke(this, EventArgs.Empty); } catch (Exception) { } }

    /// <summary>
    /// Short git SHA written beside the running executable in commit.txt, or empty for
    /// ad-hoc dev builds. Falls back to an assembly attribute when commit.txt is absent.
    /// </summary>
    internal static string ReadInstalledCommit()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
            {
                var dir = Path.GetDirectoryName(exe);
                if (!string.IsNullOrEmpty(dir))
                {
                    var stamp = Path.Combine(dir, "commit.txt");
                    if (File.Exists(stamp))
                        return AppUpdateClient.ResolveLocalCommit(File.ReadAllText(stamp), null);
                }
            }
        }
        catch (Exception) { }
        string? informational = null;
        try
        {
            informational = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        }
        catch (Exception) { }
        return AppUpdateClient.ResolveLocalCommit(null, informational);
    }

    /// <summary>When the running build was produced, as stamped in commit.txt beside the EXE.</summary>
    internal static DateTimeOffset? ReadStampedBuiltAt()
    {
        try
        {
            var dir = Path.GetDirectoryName(Environment.ProcessPath ?? "");
            if (string.IsNullOrEmpty(dir)) return null;
            var stamp = Path.Combine(dir, "commit.txt");
            return File.Exists(stamp) ? AppUpdateClient.ResolveLocalBuiltAt(File.ReadAllText(stamp)) : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>When the running build was produced: the stamp beside the EXE, else the binary's write time.</summary>
    internal static DateTimeOffset? ReadInstalledBuiltAt()
    {
        try
        {
            if (ReadStampedBuiltAt() is { } builtAt) return builtAt;
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return null;
            // The EXE's write time is only a fallback for comparisons. The update floor is fed
            // only from the stamped time, in the constructor.
            return new DateTimeOffset(File.GetLastWriteTimeUtc(exe), TimeSpan.Zero);
        }
        catch (Exception) { return null; }
    }

    private static string? InstallDir()
    {
        var exe = Environment.ProcessPath;
        return string.IsNullOrEmpty(exe) ? null : Path.GetDirectoryName(exe);
    }

    private static bool IsWritable(string dir)
    {
        try
        {
            var probe = Path.Combine(dir, ".melvelia-update-probe");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch (Exception) { return false; }
    }

    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { } }

    private static void TryDeleteTree(string dir) { try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); } catch (Exception) { } }
}
