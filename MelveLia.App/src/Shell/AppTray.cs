using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using MelveLia.App.Win32;

namespace MelveLia.App;

/// <summary>Which part of MelveLia a tray icon stands for: the site, Passwords, or both in one icon.</summary>
public enum TrayRole { Combined, Site, Passwords }

/// <summary>
/// One MelveLia icon in the notification area (Shell_NotifyIcon on a hidden window of the UI thread): a left click opens
/// what its <see cref="Role"/> stands for, a right click its menu. The menu shows the vault's rows while Passwords is on,
/// and the update row as <see cref="SetUpdateState"/> last said. Events are raised on the UI thread.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AppTray : IDisposable
{
    private const uint WmApp = 0x8000, CallbackMessage = WmApp + 1;
    private const uint WmLButtonUp = 0x0202, WmContextMenu = 0x007B, NinBalloonUserClick = 0x0405;
    private const uint NimAdd = 0, NimModify = 1, NimDelete = 2, NimSetVersion = 4, NotifyIconVersion4 = 4;
    private const uint NifMessage = 1, NifIcon = 2, NifTip = 4, NifInfo = 0x10, NifShowTip = 0x80;
    private const uint NiifUser = 4, NiifNoSound = 0x10;
    private const uint MfString = 0, MfGrayed = 1, MfSeparator = 0x800, TpmReturnCmd = 0x100, TpmRightButton = 2;
    private const string WindowClass = "MelveLia.App.Tray";

    private enum Item { MelveLia = 1, Passwords, AutoType, Generate, SyncNow, Lock, Settings, Update, Exit }

    private static readonly WndProc Proc = StaticWndProc;
    private static readonly Dictionary<nint, AppTray> Trays = [];
    private static uint _nextId;
    private static bool _classRegistered;

    private readonly string? _icoPath;
    private nint _hwnd, _icon;
    private bool _shown;
    private string _tip = "MelveLia";
    private bool _unlocked, _canSync;
    private string _shortcut = "";
    private TrayUpdateState _update;
    private string? _updateLabel;
    private string? _reminderUrl;

    public AppTray(string? icoPath, TrayRole role)
    {
        _icoPath = icoPath;
        Role = role;
        IconId = ++_nextId;
    }

    public uint IconId { get; }
    public TrayRole Role { get; set; }
    public bool PasswordsOn { get; set; }

    public event EventHandler? MelveLiaClicked;
    public event EventHandler<ForegroundSnapshot>? AutoTypeClicked;
    public event EventHandler? GenerateClicked;
    public event EventHandler? SyncNowClicked;
    public event EventHandler? LockClicked;
    public event EventHandler? SettingsClicked;
    public event EventHandler? RestartToUpdateClicked;
    public event EventHandler? CheckForUpdatesClicked;
    public event EventHandler? ExitClicked;
    public event EventHandler<string>? ReminderOpened;

    public void Show()
    {
        if (_shown) return;
        EnsureWindow();
        string? path = _icoPath ?? Path.Combine(AppContext.BaseDirectory, "Assets", Role == TrayRole.Passwords ? "passwords.ico" : "melvelia.ico");
        _icon = File.Exists(path) ? LoadImage(0, path, 1, 0, 0, 0x10 | 0x40) : 0;
        if (_icon == 0) _icon = LoadIcon(0, 32512);
        var data = Data(NifMessage | NifIcon | NifTip | NifShowTip);
        if (!Shell_NotifyIcon(NimAdd, ref data)) throw new Win32Exception(Marshal.GetLastWin32Error(), "The tray icon could not be added.");
        data.uVersion = NotifyIconVersion4;
        Shell_NotifyIcon(NimSetVersion, ref data);
        _shown = true;
    }

    public void SetTip(string tip)
    {
        _tip = tip.Length > 127 ? tip[..127] : tip;
        Modify(NifTip | NifShowTip);
    }

    public void SetVaultState(bool unlocked, bool canSyncNow, string shortcut) =>
        (_unlocked, _canSync, _shortcut) = (unlocked, canSyncNow, shortcut);

    public void SetUpdateState(TrayUpdateState state, string? label) => (_update, _updateLabel) = (state, label);

    /// <summary>A reminder as a balloon, when its toast could not be shown; a click on it opens <paramref name="url"/>.</summary>
    public void ShowReminder(string title, string body, string url, bool sound)
    {
        _reminderUrl = url;
        var data = Data(NifInfo);
        data.szInfoTitle = title.Length > 63 ? title[..63] : title;
        data.szInfo = body.Length > 255 ? body[..255] : body;
        data.dwInfoFlags = NiifUser | (sound ? 0 : NiifNoSound);
        if (_shown) Shell_NotifyIcon(NimModify, ref data);
    }

    public void Dispose()
    {
        if (_shown) { var data = Data(0); Shell_NotifyIcon(NimDelete, ref data); _shown = false; }
        if (_icon != 0) { DestroyIcon(_icon); _icon = 0; }
        if (_hwnd != 0) { Trays.Remove(_hwnd); DestroyWindow(_hwnd); _hwnd = 0; }
    }

    private void Modify(uint flags)
    {
        if (!_shown) return;
        var data = Data(flags);
        Shell_NotifyIcon(NimModify, ref data);
    }

    private NotifyIconData Data(uint flags) => new()
    {
        cbSize = (uint)Marshal.SizeOf<NotifyIconData>(),
        hWnd = _hwnd,
        uID = IconId,
        uFlags = flags,
        uCallbackMessage = CallbackMessage,
        hIcon = _icon,
        szTip = _tip,
        szInfo = "",
        szInfoTitle = "",
    };

    private void OnCallback(uint message, int x, int y)
    {
        switch (message)
        {
            case WmLButtonUp: Open(); break;
            case WmContextMenu: ShowMenu(x, y); break;
            case NinBalloonUserClick when _reminderUrl is { } url: ReminderOpened?.Invoke(this, url); break;
        }
    }

    // The Passwords icon opens the vault; the others open the MelveLia site, where reminders are read afresh.
    private void Open()
    {
        if (Role == TrayRole.Passwords) { ProtocolRegistration.RequestPasswords(); return; }
        OpenSite();
    }

    private void OpenSite()
    {
        BrowserLauncher.TryLaunchSite();
        MelveLiaClicked?.Invoke(this, EventArgs.Empty);
    }

    private void ShowMenu(int x, int y)
    {
        // Auto-Type types into the window that was in front before the menu took focus.
        var target = ForegroundWindow.CaptureAutoTypeTarget();
        nint menu = CreatePopupMenu();
        try
        {
            bool site = Role != TrayRole.Passwords, vault = TrayMenuPlan.VaultRows(Role, PasswordsOn);
            if (site) AppendMenu(menu, MfString, (nuint)Item.MelveLia, "Open MelveLia");
            if (vault)
            {
                AppendMenu(menu, MfString, (nuint)Item.Passwords, "Passwords");
                AppendMenu(menu, _unlocked ? MfString : MfGrayed, (nuint)Item.AutoType,
                    _shortcut.Length == 0 ? "Auto-Type" : $"Auto-Type\t{_shortcut}");
                AppendMenu(menu, MfString, (nuint)Item.Generate, "Generate a password");
                AppendMenu(menu, _canSync ? MfString : MfGrayed, (nuint)Item.SyncNow, "Sync now");
                AppendMenu(menu, _unlocked ? MfString : MfGrayed, (nuint)Item.Lock, "Lock");
            }
            AppendMenu(menu, MfSeparator, 0, null);
            AppendMenu(menu, MfString, (nuint)Item.Settings, "Settings");
            AppendMenu(menu, _update == TrayUpdateState.Checking ? MfGrayed : MfString, (nuint)Item.Update, _update switch
            {
                TrayUpdateState.Ready => _updateLabel is null ? "Restart to update" : $"Restart to update to {_updateLabel}",
                TrayUpdateState.Checking => "Checking for updates…",
                _ => "Check for updates",
            });
            AppendMenu(menu, MfSeparator, 0, null);
            AppendMenu(menu, MfString, (nuint)Item.Exit, "Exit MelveLia");

            // The menu closes on a click elsewhere only while its window is in front.
            SetForegroundWindow(_hwnd);
            var chosen = (Item)TrackPopupMenuEx(menu, TpmReturnCmd | TpmRightButton, x, y, _hwnd, 0);
            PostMessage(_hwnd, 0, 0, 0);
            Raise(chosen, target);
        }
        finally { DestroyMenu(menu); }
    }

    private void Raise(Item chosen, ForegroundSnapshot target)
    {
        switch (chosen)
        {
            case Item.MelveLia: OpenSite(); break;
            case Item.Passwords: ProtocolRegistration.RequestPasswords(); break;
            case Item.AutoType: AutoTypeClicked?.Invoke(this, target); break;
            case Item.Generate: GenerateClicked?.Invoke(this, EventArgs.Empty); break;
            case Item.SyncNow: SyncNowClicked?.Invoke(this, EventArgs.Empty); break;
            case Item.Lock: LockClicked?.Invoke(this, EventArgs.Empty); break;
            case Item.Settings: SettingsClicked?.Invoke(this, EventArgs.Empty); break;
            case Item.Update when _update == TrayUpdateState.Ready: RestartToUpdateClicked?.Invoke(this, EventArgs.Empty); break;
            case Item.Update: CheckForUpdatesClicked?.Invoke(this, EventArgs.Empty); break;
            case Item.Exit: ExitClicked?.Invoke(this, EventArgs.Empty); break;
        }
    }

    private void EnsureWindow()
    {
        if (_hwnd != 0) return;
        nint instance = GetModuleHandle(null);
        if (!_classRegistered)
        {
            var wc = new WndClassEx
            {
                cbSize = (uint)Marshal.SizeOf<WndClassEx>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(Proc),
                hInstance = instance,
                lpszClassName = WindowClass,
            };
            if (RegisterClassEx(ref wc) == 0 && Marshal.GetLastWin32Error() != 1410)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "The tray's window class could not be registered.");
            _classRegistered = true;
        }
        // A hidden top-level window, not a message-only one: only those hear TaskbarCreated.
        _hwnd = CreateWindowEx(0x80, WindowClass, "", 0x80000000u, 0, 0, 0, 0, 0, 0, instance, 0);
        if (_hwnd == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "The tray's window could not be created.");
        Trays[_hwnd] = this;
    }

    private static readonly uint TaskbarCreated = RegisterWindowMessage("TaskbarCreated");

    private static nint StaticWndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        if (Trays.TryGetValue(hwnd, out var tray))
        {
            if (msg == CallbackMessage)
            {
                // Version 4: the event in lParam's low word, the cursor in wParam.
                tray.OnCallback((uint)(lParam & 0xFFFF), (short)(wParam & 0xFFFF), (short)((wParam >> 16) & 0xFFFF));
                return 0;
            }
            if (msg == TaskbarCreated && tray._shown)
            {
                // Explorer restarted: the icon is gone and has to be added again.
                tray._shown = false;
                tray.Show();
            }
        }
        return DefWindowProc(hwnd, msg, wParam, lParam);
    }

    private delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClassEx
    {
        public uint cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Shell_NotifyIcon(uint message, ref NotifyIconData data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassEx(ref WndClassEx wc);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(uint exStyle, string className, string name, uint style, int x, int y, int w, int h, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll")]
    private static extern nint DefWindowProc(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string name);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadImage(nint instance, string name, uint type, int cx, int cy, uint flags);
    [DllImport("user32.dll")]
    private static extern nint LoadIcon(nint instance, nint name);
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);
    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(nint menu, uint flags, nuint id, string? text);
    [DllImport("user32.dll")]
    private static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint tpm);
    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint menu);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);
}
