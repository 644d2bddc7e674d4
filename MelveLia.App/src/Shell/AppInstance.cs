using System.IO.Pipes;
using System.Security.Principal;
using MelveLia.App.Vault;
using MelveLia.Crypto;
using Microsoft.UI.Dispatching;

namespace MelveLia.App;

/// <summary>
/// One MelveLia per Windows user. The launch that owns the per-user lock (<see cref="SingleInstance"/>) runs; a later
/// launch hands its work (show the vault, a device-link code, a finished browser connect) to it over a pipe only this
/// user can open, and exits. A lock held with no MelveLia answering after <see cref="SingleInstance.ClosingWait"/> is
/// <see cref="Blocked"/>.
/// </summary>
public static class AppInstance
{
    private const string ShowVault = "show", LinkCode = "link", Connected = "connected";

    private static readonly string Name = SingleInstance.PerUserName(SingleInstance.LegacyName, UserId());
    private static Mutex? _owned;
    private static CancellationTokenSource? _watch;
    private static Task? _listening;

    public static bool Blocked { get; private set; }

    public static bool TryOwn()
    {
        if (_owned is not null) return true;
        var claim = Claim(Name, SingleInstance.ClosingWait, OtherMelveLiaRunning, out _owned);
        Blocked = claim == InstanceClaim.Blocked;
        return claim == InstanceClaim.Owned;
    }

    /// <summary>Takes the lock at once, or, while no instance answers (one may be closing), after waiting for it.</summary>
    internal static InstanceClaim Claim(string name, TimeSpan wait, Func<bool> running, out Mutex? owned)
    {
        var mutex = new Mutex(false, name);
        bool got;
        try { got = mutex.WaitOne(0) || (!Answers(name) && mutex.WaitOne(wait)); }
        catch (AbandonedMutexException) { got = true; } // its owner died holding it: the lock is this launch's now
        owned = got ? mutex : null;
        if (!got) mutex.Dispose();
        return SingleInstance.AfterWait(got, !got && (Answers(name) || running()));
    }

    public static void Release()
    {
        _watch?.Cancel();
        _watch = null;
        _listening?.Wait(TimeSpan.FromSeconds(1)); // the name is gone before the lock is
        if (_owned is null) return;
        try { _owned.ReleaseMutex(); } catch (ApplicationException) { } // released on another thread already
        _owned.Dispose();
        _owned = null;
    }

    /// <summary>Leaves the code in the inbox the running instance takes it from, then tells it.</summary>
    public static void HandOverLinkCode(string code)
    {
        new DeviceLinkInbox(VaultPaths.DirectoryPath).Put(code);
        Send(Name, LinkCode);
    }

    public static void SignalConnected() => Send(Name, Connected);

    public static void SignalShowVault() => Send(Name, ShowVault);

    /// <summary>Runs each hand-over from a later launch on the UI thread.</summary>
    public static void Watch(DispatcherQueue ui, Action showVault, Action takeLinkCode, Action connected) =>
        Listen(Name, action => ui.TryEnqueue(() => action()), showVault, takeLinkCode, connected);

    internal static void Listen(string name, Action<Action> post, Action showVault, Action takeLinkCode, Action connected)
    {
        _watch?.Cancel();
        var stop = (_watch = new CancellationTokenSource()).Token;
        _listening = Task.Run(async () =>
        {
            var pipe = Server(name);
            try
            {
                while (true)
                {
                    await pipe.WaitForConnectionAsync(stop).ConfigureAwait(false);
                    // The next instance listens before this one is read, so no launch finds the name gone.
                    var client = pipe;
                    pipe = Server(name);
                    try
                    {
                        using var reader = new StreamReader(client);
                        Action? act = await reader.ReadLineAsync(stop).ConfigureAwait(false) switch
                        {
                            ShowVault => showVault,
                            LinkCode => takeLinkCode,
                            Connected => connected,
                            _ => null,
                        };
                        if (act is not null) post(act);
                    }
                    catch (IOException) { }
                    finally { await client.DisposeAsync().ConfigureAwait(false); }
                }
            }
            catch (OperationCanceledException) { }
            finally { await pipe.DisposeAsync().ConfigureAwait(false); }
        }, stop);
    }

    private static NamedPipeServerStream Server(string name) => new(PipeName(name), PipeDirection.In,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    internal static bool Send(string name, string signal, int timeoutMs = 3000)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName(name), PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(timeoutMs);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(signal);
            return true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException) { return false; }
    }

    private static bool Answers(string name) => Send(name, "", 300);

    // Pipe names are machine-wide while a Local\ lock is per session: the session keeps a second sign-in's MelveLia apart.
    private static string PipeName(string name) => $"{name[(name.LastIndexOf('\\') + 1)..]}.{Session}.signal";

    private static readonly int Session = System.Diagnostics.Process.GetCurrentProcess().SessionId;

    private static string UserId() =>
        OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName : Environment.UserName;

    private static bool OtherMelveLiaRunning()
    {
        using var self = System.Diagnostics.Process.GetCurrentProcess();
        var same = System.Diagnostics.Process.GetProcessesByName(self.ProcessName);
        try { return same.Any(p => p.Id != self.Id); }
        finally { foreach (var p in same) p.Dispose(); }
    }
}
