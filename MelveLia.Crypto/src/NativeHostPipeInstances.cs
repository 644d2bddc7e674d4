using System.IO.Pipes;

namespace MelveLia.Crypto;

/// <summary>
/// The server ends of the native host's pipe, one per connection. The first is created as the
/// name's first instance, so a name another process already holds fails with
/// <see cref="UnauthorizedAccessException"/> instead of sharing its connections.
/// </summary>
public sealed class NativeHostPipeInstances(string name)
{
    private const int MaxInstances = 8;
    private readonly object _gate = new();
    private int _live;

    public NamedPipeServerStream Create()
    {
        lock (_gate)
        {
            var options = PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly
                | (_live == 0 ? PipeOptions.FirstPipeInstance : PipeOptions.None);
            // Once eight instances are live, a further Create fails.
            var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, MaxInstances, PipeTransmissionMode.Byte, options);
            // The count goes up only after the constructor succeeds, so a failed Create leaves it
            // unchanged.
            _live++;
            return pipe;
        }
    }

    public void Release(NamedPipeServerStream? pipe)
    {
        if (pipe is null) return;
        lock (_gate) _live--;
        pipe.Dispose();
    }
}
