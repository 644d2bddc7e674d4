/*
 * Creates, reads and deletes the desktop shortcut file through the shell's ShellLink COM object,
 * used through IShellLinkW for its fields and through IPersistFile to save or load the file. Each
 * method makes its own object and releases it in a finally. Removal deletes the file only when its
 * stored target matches the given program path.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Text;

namespace MelveLia.App.Win32;

/// <summary>MelveLia's shortcut on the desktop, written and read through the shell's ShellLink object. A shortcut is
/// "ours" when it starts this exe; one the user points elsewhere is left alone.</summary>
[SupportedOSPlatform("windows")]
public static class DesktopShortcut
{
    /// <summary>
    /// The current user's desktop folder.
    /// </summary>
    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MelveLia.lnk");

    /// <summary>
    /// A missing file is never ours; paths compare without case, as Windows paths do.
    /// </summary>
    public static bool IsOurs(string path, string target) =>
        File.Exists(path) && string.Equals(TargetOf(path), target, StringComparison.OrdinalIgnoreCase);

    public static void Create(string path, string target, string iconPath)
    {
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(target);
            // The target's own folder; a target with no directory part gives an empty working
            // directory.
            link.SetWorkingDirectory(Path.GetDirectoryName(target) ?? "");
            // Uses the first icon in iconPath.
            link.SetIconLocation(iconPath, 0);
            link.SetDescription("MelveLia");
            ((IPersistFile)link).Save(path, true);
        }
        finally { Marshal.ReleaseComObject(link); }
    }

    public static void Remove(string path, string target)
    {
        // A shortcut that now points elsewhere is left in place.
        if (IsOurs(path, target)) File.Delete(path);
    }

    private static string TargetOf(string path)
    {
        var link = (IShellLinkW)new ShellLink();
        try
        {
            ((IPersistFile)link).Load(path, 0);
            // A 1024-character buffer whose capacity is passed to GetPath as its size.
            var target = new StringBuilder(1024);
            link.GetPath(target, target.Capacity, IntPtr.Zero, 0);
            return target.ToString();
        }
        finally { Marshal.ReleaseComObject(link); }
    }

    /// <summary>
    /// Its Guid names the COM class that new creates.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink;

    /// <summary>
    /// The methods must stay in this order, since COM calls them by their position in the
    /// interface's table; the unused ones hold their slots.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int size);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int size);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int size, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
