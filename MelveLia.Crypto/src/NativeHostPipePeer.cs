using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MelveLia.Crypto;

/// <summary>
/// The executable on the other end of a named pipe, for the peer checks both ends make. Null when
/// it cannot be told - a process already gone, or a system without these calls - and "cannot
/// say" is never taken for a match.
/// </summary>
public static class NativeHostPipePeer
{
    /// <summary>
    /// This limited access right is enough to query the image name.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;

    /// <summary>
    /// The Windows check comes first, so the kernel32 calls are never bound elsewhere.
    /// </summary>
    public static string? ServerImagePath(SafePipeHandle pipe)
        => OperatingSystem.IsWindows() && GetNamedPipeServerProcessId(pipe, out uint pid) ? ImageOf(pid) : null;

    public static string? ClientImagePath(SafePipeHandle pipe)
        => OperatingSystem.IsWindows() && GetNamedPipeClientProcessId(pipe, out uint pid) ? ImageOf(pid) : null;

    private static string? ImageOf(uint pid)
    {
        nint process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (process == 0) return null;
        try
        {
            // This is room for the longest Windows path in characters.
            var buffer = new char[32768];
            uint size = (uint)buffer.Length;
            // Flag 0 asks for a Win32 path. On success, size is the number of characters written,
            // without the terminator.
            return QueryFullProcessImageNameW(process, 0, buffer, ref size) ? new string(buffer, 0, (int)size) : null;
        }
        finally
        {
            CloseHandle(process);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(nint process, uint flags, char[] name, ref uint size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}
