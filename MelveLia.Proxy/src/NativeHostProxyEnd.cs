namespace MelveLia.Proxy;

/// <summary>Why the proxy's loop over the browser port ended.</summary>
internal enum NativeHostProxyEnd
{
    /// <summary>The browser closed stdin: the port is gone.</summary>
    BrowserClosed,
    /// <summary>The app came or went; the port is closed so the browser reconnects to a fresh proxy.</summary>
    AppConnectionChanged
}
