using System;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using MelveLia.App.Win32;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

// A .kdbx database the person opens themselves is handed to ONE pinned helper
// process: picked by exact path, hashed before it is started, run inside a job
// that kills it on close, and spoken to over its standard streams.
[SupportedOSPlatform("windows")]
public static class KdbxBridge
{
    // The fixed noun that differs between the two tools, and nothing else: the
    // *Words sets below carry what makes an export unwritten instead of an
    // import unmade.
    private sealed record HostWords(
        string Noun,
        string Nothing,
        Func<string, Exception> Failure,
        Func<Exception, bool> Ours
    );

    // Generous for the largest vault a person is likely to hold. It exists to
    // bound a child that has stopped responding rather than to hurry one that
    // has not.
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(3);

    private static readonly HostWords ImportWords = new(
        Noun: "importer",
        Nothing: "Nothing was imported.",
        Failure: static message => new ImportFormatException(message),
        Ours: static ex => ex is ImportFormatException
    );

    private static readonly HostWords ExportWords = new(
        Noun: "exporter",
        Nothing: "Nothing was written.",
        Failure: static message => new ExportFailedException(message),
        Ours: static ex => ex is ExportFailedException
    );

    // Why an import cannot be done on this machine, or null when it can.
    public static string? Problem() => KdbxHostPin.Problem();

    // What "Export the vault" shows on a machine where it cannot be done: the
    // same exact-match rule as the import, against the same file.
    public static string? ExportProblem() => KdbxHostPin.ExportProblem();

    // What the person actually opened, read through the pinned importer.
    public static async Task<ImportReport> ImportAsync(
        KdbxOpenRequest request,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentNullException.ThrowIfNull(request);
        // Held until the awaited run completes, because disposal waits for the end of this method.
        using var host = KdbxHostPin.Verified();
        return await RunAsync(
                host,
                (input, output, token) => KdbxHostImport.Run(input, output, request, token),
                ImportWords,
                cancellationToken
            )
            .ConfigureAwait(false);
    }

    // Writes a .kdbx of everything in `entries` through the pinned exporter.
    public static async Task<KdbxExportResult> ExportAsync(
        KdbxCreateRequest request,
        System.Collections.Generic.IReadOnlyList<LoginEntry> entries,
        Action<ExportProgress>? progress = null,
        Func<Dkf1File, byte[]>? readFile = null,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(entries);
        using var host = KdbxHostPin.VerifiedForExport();
        return await RunAsync(
                host,
                (input, output, token) =>
                    KdbxHostExport.Run(input, output, request, entries, progress, token, readFile),
                ExportWords,
                cancellationToken
            )
            .ConfigureAwait(false);
    }

    // The mechanics are one set whichever way the bytes travel: start, feed, end
    // what failed, and name the failure in the caller's words.
    private static async Task<T> RunAsync<T>(
        KdbxHostPin.PinnedHost host,
        Func<Stream, Stream, CancellationToken, T> work,
        HostWords words,
        CancellationToken cancellationToken
    )
    {
        // Refused rather than attempted unconfined when Windows will not make the
        // job.
        using var job =
            JobObject.KillOnClose()
            ?? throw words.Failure(
                $"The {words.Noun} would not start: Windows would not make the job that contains it. "
                    + words.Nothing
            );

        using var process = StartOrFail(host, job, words);
        // Collected from before the exchange starts, so a child that fills its error pipe cannot
        // stall the reads and writes on its other streams.
        var stderr = new HostStderr();

        // The child's error output is read while the exchange runs.
        var draining = Drain(process.StandardError, stderr);

        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The timeout and the caller's own token both end up on `stop.Token`, so one registration
        // and one token serve both. The catch below tells them apart by checking the caller's
        // token first.
        stop.CancelAfter(Timeout);

        try
        {
            // A thread runs the exchange while this one waits. Killing the owned
            // child is what makes a stuck blocking read end rather than pending
            // forever.
            await using var kill = stop.Token.Register(() => TryKill(process));
            var input = process.StandardInput;
            var output = process.StandardOutput;
            // `CancellationToken.None` here means the thread always gets to run the exchange.
            // Stopping is left to `stop.Token` inside `work` and to the kill registered above.
            return await Task.Run(
                    () => work(input, output, stop.Token),
                    CancellationToken.None
                )
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (words.Ours(ex) || ex is OperationCanceledException)
        {
            // The caller's own cancellation is passed on as it is; our timeout is
            // reported as a stopped host.
            cancellationToken.ThrowIfCancellationRequested();
            // The caller's token was not cancelled, so if `stop` was cancelled, the three-minute
            // timer fired.
            if (stop.IsCancellationRequested)
            {
                throw words.Failure(
                    $"The {words.Noun} took longer than {(int)Timeout.TotalMinutes} minutes and was stopped. {words.Nothing}"
                );
            }
            // Only the caller's own failure type has the child's error output added. Any other
            // cancellation is rethrown unchanged.
            throw words.Ours(ex) ? WithDetail(ex, words, stderr, draining) : ex;
        }
        finally
        {
            // This runs on success as well. Closing input is how the child learns the exchange is
            // over.
            Finish(process);
        }
    }

    // The job owns the started process from this line on.
    private static LowIntegrityProcess StartOrFail(
        KdbxHostPin.PinnedHost host,
        JobObject job,
        HostWords words
    )
    {
        try
        {
            return LowIntegrityProcess.Start(host.Path, job);
        }
        catch (Exception ex)
        {
            // Every kind of start failure becomes the caller's failure type. It is thrown before
            // the `try` in `RunAsync`, so `Finish` never runs for a child that never started.
            throw words.Failure($"The {words.Noun} would not start: {ex.Message}");
        }
    }

    // Consumed CONCURRENTLY rather than after the exchange, line by line until
    // the pipe closes.
    private static Task Drain(Stream stream, HostStderr stderr) =>
        Task.Run(() =>
        {
            try
            {
                // Lines the child writes are decoded as UTF-8 and kept in the order they arrive.
                using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
                while (reader.ReadLine() is { } line)
                {
                    stderr.Add(line);
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                // Killed mid-flight: what was collected before the pipe closed
                // is what exists, and the outcome comes from the exchange
                // rather than from here.
            }
        });

    // Closes the child's input and gives it two seconds to exit before it is
    // killed.
    private static void Finish(LowIntegrityProcess process)
    {
        try
        {
            process.StandardInput.Close();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
        if (!process.WaitForExit(2000))
        {
            TryKill(process);
        }
    }

    // Tolerant of the process having gone on its own.
    private static void TryKill(LowIntegrityProcess process)
    {
        if (!process.HasExited)
        {
            process.Kill();
        }
    }

    // What the child printed explains the failure. This runs inside the
    // `catch`, so a slow drain is bounded first.
    private static Exception WithDetail(
        Exception ex,
        HostWords words,
        HostStderr stderr,
        Task draining
    )
    {
        // If the 250 ms pass before the pipe closes, the detail holds only the lines collected by
        // then.
        draining.Wait(TimeSpan.FromMilliseconds(250));
        var detail = stderr.Detail();
        // With nothing printed, the original exception is returned as it was, not wrapped in a new
        // one.
        return detail is { Length: > 0 } ? words.Failure(ex.Message + detail) : ex;
    }
}
