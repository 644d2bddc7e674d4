using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace MelveLia.App.Win32;

// A helper started at low integrity (a copy of this process's token labelled S-1-16-4096), suspended
// until it is inside its job, and spoken to over three anonymous pipes. At low integrity it can read
// the file it is handed but write nowhere the person keeps anything.
[SupportedOSPlatform("windows")]
internal sealed class LowIntegrityProcess : IDisposable
{
    private const uint TokenDuplicate = 0x0002, TokenQuery = 0x0008, TokenAssignPrimary = 0x0001, TokenAdjustDefault = 0x0080;
    private const int TokenIntegrityLevel = 25, SecurityImpersonation = 2, TokenPrimary = 1;
    private const uint GroupIntegrity = 0x20, CreateSuspended = 0x4, CreateNoWindow = 0x08000000, UseStdHandles = 0x100;

    private nint _process;

    private LowIntegrityProcess(nint process, Stream input, Stream output, Stream error)
    {
        _process = process;
        StandardInput = input;
        StandardOutput = output;
        StandardError = error;
    }

    public Stream StandardInput { get; }
    public Stream StandardOutput { get; }
    public Stream StandardError { get; }

    public bool HasExited => WaitForSingleObject(_process, 0) == 0;

    public bool WaitForExit(int milliseconds) => WaitForSingleObject(_process, (uint)milliseconds) == 0;

    public void Kill() => TerminateProcess(_process, 1);

    // Starts `path` with no arguments. The job owns the process before its first instruction runs; a
    // process the job will not take is ended rather than left running unconfined.
    public static LowIntegrityProcess Start(string path, JobObject job)
    {
        var input = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
        var output = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
        var error = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
        nint token = 0, low = 0, sid = 0;
        try
        {
            if (!OpenProcessToken(GetCurrentProcess(), TokenDuplicate | TokenQuery | TokenAssignPrimary | TokenAdjustDefault, out token)
                || !DuplicateTokenEx(token, 0, 0, SecurityImpersonation, TokenPrimary, out low)
                || !ConvertStringSidToSidW("S-1-16-4096", out sid))
                throw new Win32Exception();
            var label = new MandatoryLabel { Sid = sid, Attributes = GroupIntegrity };
            if (!SetTokenInformation(low, TokenIntegrityLevel, ref label, Marshal.SizeOf<MandatoryLabel>() + GetLengthSid(sid)))
                throw new Win32Exception();

            var startup = new StartupInfo
            {
                cb = Marshal.SizeOf<StartupInfo>(),
                dwFlags = UseStdHandles,
                hStdInput = input.ClientSafePipeHandle.DangerousGetHandle(),
                hStdOutput = output.ClientSafePipeHandle.DangerousGetHandle(),
                hStdError = error.ClientSafePipeHandle.DangerousGetHandle(),
            };
            if (!CreateProcessAsUserW(low, path, "\"" + path + "\"", 0, 0, true, CreateSuspended | CreateNoWindow, 0,
                    Path.GetDirectoryName(path), ref startup, out var started))
                throw new Win32Exception();
            try
            {
                if (!job.Assign(started.hProcess))
                {
                    TerminateProcess(started.hProcess, 1);
                    CloseHandle(started.hProcess);
                    throw new Win32Exception();
                }
                ResumeThread(started.hThread);
            }
            finally { CloseHandle(started.hThread); }

            input.DisposeLocalCopyOfClientHandle();
            output.DisposeLocalCopyOfClientHandle();
            error.DisposeLocalCopyOfClientHandle();
            return new LowIntegrityProcess(started.hProcess, input, output, error);
        }
        catch
        {
            input.Dispose();
            output.Dispose();
            error.Dispose();
            throw;
        }
        finally
        {
            if (sid != 0) LocalFree(sid);
            if (low != 0) CloseHandle(low);
            if (token != 0) CloseHandle(token);
        }
    }

    public void Dispose()
    {
        StandardInput.Dispose();
        StandardOutput.Dispose();
        StandardError.Dispose();
        if (_process != 0) CloseHandle(_process);
        _process = 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MandatoryLabel
    {
        public nint Sid;
        public uint Attributes;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute;
        public uint dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(nint token, uint access, nint attributes, int level, int type, out nint duplicate);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ConvertStringSidToSidW(string sid, out nint pointer);

    [DllImport("advapi32.dll")]
    private static extern int GetLengthSid(nint sid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(nint token, int infoClass, ref MandatoryLabel info, int length);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUserW(nint token, string application, string commandLine, nint processAttributes,
        nint threadAttributes, bool inheritHandles, uint flags, nint environment, string? directory,
        ref StartupInfo startup, out ProcessInformation information);

    [DllImport("kernel32.dll")]
    private static extern uint ResumeThread(nint thread);

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(nint handle, uint milliseconds);

    [DllImport("kernel32.dll")]
    private static extern bool TerminateProcess(nint process, uint exitCode);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);
}
