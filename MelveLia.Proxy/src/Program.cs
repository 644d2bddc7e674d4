using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Versioning;
using MelveLia.Crypto;

namespace MelveLia.Proxy;

/// <summary>
/// Native messaging host the browser launches for MelveLia. It speaks the browser's stdio side and
/// forwards to MelveLia.App's pipe; with the app not connected it answers itself, so the badge still
/// reads "locked" and an Unlock click launches the app. The decisions live in
/// <see cref="NativeHostProxyLoop"/> and <see cref="NativeHostProxyLink"/>. Logged by
/// <see cref="NativeHostLog"/>.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Program
{
    private const int PipeTimeoutMs = 1000;

    private static readonly string AppPath =
        Path.Combine(AppContext.BaseDirectory, "MelveLia.App.exe");

    public static int Main(string[] args)
    {
        try
        {
            string? caller = NativeHostManifest.CallerFromNativeMessagingArgs(args);
            IReadOnlyList<string> allowed = NativeHostManifest.LoadProxyAllowedOrigins(AppContext.BaseDirectory);
            // Refused before stdin is opened, so a caller outside the allowed origins gets no
            // reply at all.
            if (!NativeHostManifest.IsAllowedCaller(caller, allowed))
            {
                Log("refused caller: " + (caller ?? "(missing)"));
                return 1;
            }

            using Stream input = Console.OpenStandardInput();
            using Stream output = Console.OpenStandardOutput();
            using var link = new NativeHostProxyLink(Connect);
            NativeHostProxyEnd ended = NativeHostProxyLoop.Run(
                input,
                output,
                request => Dispatch(link, request),
                () => link.ExitAfterReply,
                () =>
                {
                    Log("proxy: the browser closed while Auto-Type was waiting, exiting");
                    // Ends the process from inside the loop, without returning to Main.
                    Environment.Exit(0);
                });
            if (ended == NativeHostProxyEnd.AppConnectionChanged)
            {
                // This is a normal end: the exit code stays 0.
                Log("proxy: app connection changed, closing the port so the browser reconnects");
            }

            return 0;
        }
        catch (Exception exc)
        {
            // Any unexpected failure gives exit code 1, the same as a refused caller.
            Log("proxy exit: " + exc.Message);
            return 1;
        }
    }

    /// Forward to MelveLia.App when a link is up. Otherwise answer locked and, on an unlock
    /// request, launch the app.
    private static byte[] Dispatch(NativeHostProxyLink link, byte[] request)
    {
        if (link.TryForward(request, out byte[]? reply))
        {
            // TryForward returning true is taken to mean reply was set.
            return reply!;
        }

        string message = NativeMessaging.DecodeUtf8(request);
        if (NativeHostProtocol.RequestIsUnlock(message))
        {
            // The reply below still reports Disconnected. The new app is reached only on a later
            // request, once the link connects.
            TryLaunchApp();
        }

        return NativeMessaging.EncodeUtf8(
            NativeHostProtocol.Handle(message, NativeHostState.Disconnected));
    }

    /// The MelveLia.App end of the pipe, or null if none is here. A name squatter is refused by
    /// what the pipe's server process is running; Connect's IOException means the same.
    private static Stream? Connect()
    {
        NamedPipeClientStream? pipe = null;
        try
        {
            pipe = new NamedPipeClientStream(
                ".",
                "io.melvelia.browser",
                PipeDirection.InOut,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            // Waits at most PipeTimeoutMs (1000 ms) for the app. A timeout only means no app is
            // here, so Dispatch answers "locked" itself.
            pipe.Connect(PipeTimeoutMs);
            if (IsMelveLia(pipe))
            {
                return pipe;
            }
        }
        catch (TimeoutException)
        {
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (PlatformNotSupportedException)
        {
        }

        // Every failed or refused connect ends here, so a half-opened pipe is disposed and never
        // handed out.
        pipe?.Dispose();
        return null;
    }

    private static bool IsMelveLia(NamedPipeClientStream pipe)
    {
        // The pipe name alone proves nothing. Only a server process running AppPath gets the
        // request; any other process, or an unknown one, is refused before anything is written.
        string? serverImage = NativeHostPipePeer.ServerImagePath(pipe.SafePipeHandle);
        if (NativeHostGate.IsAppImage(serverImage, AppPath))
        {
            return true;
        }

        Log("proxy: the pipe's server is " + (serverImage ?? "(unknown)") + ", not " + AppPath + "; nothing sent");
        return false;
    }

    /// Start the installed MelveLia. The path is fixed and the argument is one of ours: the caller
    /// steers nothing here. UseShellExecute keeps the child detached from this host's console.
    private static void TryLaunchApp()
    {
        try
        {
            if (!File.Exists(AppPath))
            {
                Log("unlock: MelveLia.App.exe not next to proxy");
                return;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = AppPath,
                Arguments = "--passwords",
                UseShellExecute = true
            });
        }
        catch (Exception exc)
        {
            Log("unlock launch: " + exc.Message);
        }
    }

    private static void Log(string message) => NativeHostLog.Write(message);
}
