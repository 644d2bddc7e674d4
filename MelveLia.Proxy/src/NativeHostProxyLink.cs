using MelveLia.Crypto;

namespace MelveLia.Proxy;

/// <summary>
/// The proxy's one connection to the app for the life of the browser port: the app keeps pairing
/// and Auto-Type state per connection. With no app the proxy answers itself; the app coming or
/// going mid-port sets <see cref="ExitAfterReply"/>, so the browser reconnects to a fresh proxy.
/// </summary>
internal sealed class NativeHostProxyLink : IDisposable
{
    // Each try costs the connect timeout when no app is there, so it is not made per request.
    private const long RetryMs = 5000;

    private readonly Func<Stream?> _connect;
    private Stream? _app;
    private bool _tried;
    private long _nextTry;

    public NativeHostProxyLink(Func<Stream?> connect) => _connect = connect;

    public bool ExitAfterReply { get; private set; }

    public bool TryForward(byte[] request, out byte[]? reply)
    {
        reply = null;
        if (_app is null)
        {
            if (_tried && Environment.TickCount64 < _nextTry) return false;
            _app = _connect();
            if (_app is not null && _tried) ExitAfterReply = true;
            _tried = true;
            _nextTry = Environment.TickCount64 + RetryMs;
            if (_app is null) return false;
        }

        try
        {
            NativeMessaging.WriteMessage(_app, request);
            if (NativeMessaging.TryReadMessage(_app, ref reply)) return true;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ObjectDisposedException)
        {
        }

        // The app went away mid-port: this request is answered here, and the port closed after it.
        reply = null;
        _app.Dispose();
        _app = null;
        ExitAfterReply = true;
        return false;
    }

    public void Dispose() => _app?.Dispose();
}
