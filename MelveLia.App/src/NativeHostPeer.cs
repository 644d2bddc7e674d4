using System.IO;
using System.IO.Pipes;
using System.Runtime.Versioning;
using MelveLia.Crypto;

namespace MelveLia.App;

// Resolves who is on the other end of the pipe: the native host proxy, or anything else.
[SupportedOSPlatform("windows")]
internal static class NativeHostPeer
{
    // Next to the app executable. Resolved rather than constant so a moved install
    // still finds its proxy.
    public static string ProxyPath { get; } = Path.Combine(
        AppContext.BaseDirectory, "melvelia-proxy.exe");

    /// <summary>
    /// Checks the peer against the proxy path resolved beside this app's executable.
    /// </summary>
    public static NativeHostCaller Identify(NamedPipeServerStream pipe) =>
        Identify(pipe, ProxyPath);

    /// <summary>
    /// Only an affirmative image-path match yields NativeMessaging. Every other outcome, including
    /// an unreadable path, is Other.
    /// </summary>
    internal static NativeHostCaller Identify(NamedPipeServerStream pipe, string expectedProxyPath) =>
        NativeHostGate.IsProxyImage(ClientImagePath(pipe), expectedProxyPath)
            ? NativeHostCaller.NativeMessaging
            : NativeHostCaller.Other;

    private static string? ClientImagePath(NamedPipeServerStream pipe)
    {
        // Every exception is caught here, not just a known few, so identifying the peer can never
        // throw into the connection handler.
        try
        {
            return NativeHostPipePeer.ClientImagePath(pipe.SafePipeHandle);
        }
        catch (Exception)
        {
            // A pipe from a process that is already gone, or a name we do not own.
            // Both are "cannot say", and cannot-say must not become "is".
            return null;
        }
    }
}
