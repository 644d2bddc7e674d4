using MelveLia.Crypto;

namespace MelveLia.Proxy;

/// <summary>
/// The browser port: one reply per request, in order. The next frame is already being read while
/// a request waits, so a browser that closes the port mid-wait (an Auto-Type hold) is heard at once.
/// </summary>
internal static class NativeHostProxyLoop
{
    public static NativeHostProxyEnd Run(Stream input, Stream output, Func<byte[], byte[]> dispatch,
        Func<bool> exitAfterReply, Action browserClosedWhileWaiting)
    {
        Task<byte[]?> next = ReadNext(input);
        while (true)
        {
            byte[]? request = next.GetAwaiter().GetResult();
            if (request is null) return NativeHostProxyEnd.BrowserClosed;

            next = ReadNext(input);
            Task<byte[]> reply = Task.Run(() => dispatch(request));
            if (Task.WaitAny(reply, next) == 1 && !reply.IsCompleted && next is { IsCompletedSuccessfully: true, Result: null })
            {
                browserClosedWhileWaiting();
                return NativeHostProxyEnd.BrowserClosed;
            }

            NativeMessaging.WriteMessage(output, reply.GetAwaiter().GetResult());
            if (exitAfterReply()) return NativeHostProxyEnd.AppConnectionChanged;
        }
    }

    private static Task<byte[]?> ReadNext(Stream input) => Task.Run(() =>
    {
        byte[]? frame = null;
        return NativeMessaging.TryReadMessage(input, ref frame) ? frame : null;
    });
}
