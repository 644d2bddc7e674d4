using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MelveLia.App.Sync;
using MelveLia.App.Vault;
using MelveLia.App.Views;
using MelveLia.Crypto;
using MelveLia.App.Win32;
using MelveLia.App.Reminders;
using MelveLia.App.Update;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Application = Microsoft.UI.Xaml.Application;

namespace MelveLia.App;

[SuppressMessage("Design", "CA1001:Types that own disposable fields should be disposable", Justification = "App lives for the process; Quit disposes what it owns.")]
public partial class App : Application
{
    private Window? _window;
    private AppTray? _tray;
    // Passwords has its own icon only while its own setting asks for one and Passwords is on.
    private AppTray? _passwordsTray;
    private DispatcherQueue? _ui;
    private AutoTypeService? _autoType;
    private NativeReminderService? _reminders;
    public VaultController Vault { get; private set; } = null!;
    public AutoTypeService? AutoType => _autoType;
    public NativeReminderService? Reminders => _reminders;
    public AppUpdateService? Updates => _updates;
    private AppUpdateService? _updates;
    private NativeHostServer? _nativeHost;
    // Shared by Auto-Type and the native host.
    private readonly NativeHostAutoTypeListeners _browserPages = new();

    internal MelveLia.Crypto.NativeHostPairings? BrowserPairings => _browserPairings;
    private MelveLia.Crypto.NativeHostPairings? _browserPairings;
    private ForegroundWatcher? _foreground;
    private AutoLockWatch? _autoLock;
    private PwaConsentGate? _pwaConsent;
    private bool? _appliedPasswordsOn;
    private bool _autoTypeStarted;
    public static new App Current => (App)Application.Current;

    /// <summary>
    /// Application.RequestedTheme is set before InitializeComponent because WinUI accepts it only
    /// at startup. The unhandled-exception hook is attached here, before OnLaunched creates Vault.
    /// </summary>
    public App() { RequestedTheme = ToApplicationTheme(Crypto.AppThemeSettings.Default.Resolved()); InitializeComponent(); UnhandledException += OnUnhandledException; }

    /// <summary>
    /// Every kind other than Light maps to Dark, here and in ToElementTheme.
    /// </summary>
    internal static ApplicationTheme ToApplicationTheme(AppThemeKind kind) => kind == AppThemeKind.Light ? ApplicationTheme.Light : ApplicationTheme.Dark;
    internal static ElementTheme ToElementTheme(AppThemeKind kind) => kind == AppThemeKind.Light ? ElementTheme.Light : ElementTheme.Dark;

    /// <summary>Changes the whole color set: brushes in Resources, the main window's theme, and Auto-Type's chooser.</summary>
    internal void SetUiTheme(AppThemeKind kind)
    {
        // The choice is saved before the palette is applied. If applying throws, the saved choice
        // stays, but the window and Auto-Type keep their old look.
        AppThemeSettings.Default.Set(kind);
        try { AppThemePalette.Apply(kind, Resources); }
        catch (Exception ex) { CrashReport.Show("theme apply", ex); return; }
        SelectionHighlight.Install();
        if (_window is MainWindow main) main.ApplyElementTheme(ToElementTheme(kind));
        _autoType?.ApplyTheme();
    }

    /// <summary>The HWND every native dialog needs as its owner, or zero.</summary>
    internal IntPtr MainWindowHandle()
    {
        // Zero both when no window exists and when the interop lookup throws.
        if (_window is null) return IntPtr.Zero;
        try { return global::WinRT.Interop.WindowNative.GetWindowHandle(_window); }
        catch (Exception) { return IntPtr.Zero; }
    }

    /// <summary>
    /// With no Auto-Type service this completes at once and types nothing. HideVaultWindow is
    /// handed over so the vault can step aside before typing.
    /// </summary>
    internal Task TypeFromVaultAsync(LoginEntry entry) => _autoType is { } svc ? svc.TypeFromVaultAsync(entry, HideVaultWindow) : Task.CompletedTask;

    /// <summary>The vault comes forward first (a hidden one has no XamlRoot and the dialog would throw); a failed dialog is a NO,
    /// so the caller hears the refusal instead of waiting out its timeout.</summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "The caller must hear NO, not wait out its timeout over a dialog we could not show.")]
    private async Task<bool> ConfirmBrowserFillAsync(NativeHostFillPrompt prompt)
    {
        try
        {
            ShowVaultWindow();
            var root = (_window?.Content as FrameworkElement)?.XamlRoot;
            // A missing XamlRoot answers false without showing anything.
            return root is not null && await NativeHostDialogs.ConfirmFillAsync(root, prompt, NativeHostGate.ConfirmTimeout);
        }
        catch (Exception) { return false; }
    }

    /// <summary>Same rules as a fill: the vault comes forward (a hidden one has no XamlRoot and the dialog would throw) and a
    /// failure is a NO. A thrown exception would leave the caller waiting out its timeout instead of hearing the refusal.</summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Same as ConfirmBrowserFillAsync: a failed dialog must say NO, not strand the caller until its timeout.")]
    private async Task<bool> ConfirmBrowserSaveAsync(NativeHostSavePrompt prompt)
    {
        try
        {
            ShowVaultWindow();
            var root = (_window?.Content as FrameworkElement)?.XamlRoot;
            return root is not null && await NativeHostDialogs.ConfirmSaveAsync(root, prompt, NativeHostGate.ConfirmTimeout);
        }
        catch (Exception) { return false; }
    }

    /// <summary>Same rules as a save: the vault comes forward first
    /// (a hidden one has no XamlRoot and the dialog would throw) and a failure is a NO, never a thrown exception, so the caller
    /// hears the refusal instead of waiting out its timeout.</summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Same as ConfirmBrowserSaveAsync: a failed dialog must say NO, not strand the caller until its timeout.")]
    private async Task<bool> ConfirmBrowserUpdateAsync(NativeHostUpdatePrompt prompt)
    {
        try
        {
            ShowVaultWindow();
            var root = (_window?.Content as FrameworkElement)?.XamlRoot;
            return root is not null && await NativeHostDialogs.ConfirmUpdateAsync(root, prompt, NativeHostGate.ConfirmTimeout);
        }
        catch (Exception) { return false; }
    }

    /// <summary>Same rules as every other prompt here: the vault comes
    /// forward first (a hidden one has no XamlRoot and the dialog would throw), and a failed dialog is a NO, never a thrown exception,
    /// so the caller hears the refusal instead of waiting out its timeout.</summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Same as ConfirmBrowserSaveAsync: a failed dialog must say NO, not strand the caller until its timeout.")]
    private async Task<bool> ConfirmBrowserAddWebsiteAsync(NativeHostAddWebsitePrompt prompt)
    {
        try
        {
            ShowVaultWindow();
            var root = (_window?.Content as FrameworkElement)?.XamlRoot;
            return root is not null && await NativeHostDialogs.ConfirmAddWebsiteAsync(root, prompt, NativeHostGate.ConfirmTimeout);
        }
        catch (Exception) { return false; }
    }

    /// <summary>The vault comes forward first (a hidden one has no XamlRoot and the dialog would throw); a failed dialog is Not now.</summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Same as ConfirmBrowserFillAsync: a failed dialog must say Not now, not strand the browser.")]
    private async Task<NativeHostPairingAnswer> ConfirmBrowserPairAsync(NativeHostPairingPrompt prompt)
    {
        try
        {
            ShowVaultWindow();
            var root = (_window?.Content as FrameworkElement)?.XamlRoot;
            // Pairing waits on the pairing's own AssociateTimeout, not the ConfirmTimeout the
            // other prompts use.
            return root is null ? NativeHostPairingAnswer.NotNow : await NativeHostDialogs.ConfirmPairAsync(root, prompt, NativeHostPairing.AssociateTimeout);
        }
        catch (Exception) { return NativeHostPairingAnswer.NotNow; }
    }

    /// <summary>
    /// Returns false both when no XamlRoot exists and when the notice throws.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "A failed notice must not strand the callback: false reads as Not now.")]
    private async Task<bool> ShowPwaConsentNoticeAsync()
    {
        try
        {
            ShowVaultWindow();
            var root = (_window?.Content as FrameworkElement)?.XamlRoot;
            return root is not null && await MelveLia.App.Views.ReminderDialogs.ShowPwaConsentNoticeAsync(root);
        }
        catch (Exception) { return false; }
    }

    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Closing during QUIT (or a check started without the window) must not stop the caller.")]
    private void HideVaultWindow()
    {
        try
        {
            // Taskbar button and Alt+Tab entry go too, so Auto-Type's activation lands on the
            // window behind the vault instead of on MelveLia.
            if (_window is MainWindow main) main.HideToTray(); else _window?.AppWindow?.Hide();
        }
        catch (Exception) { }
    }

    /// <summary>Locks what is open when the user has stepped away.</summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "An idle watcher must never decide whether the app runs.")]
    private void StartAutoLock()
    {
        try
        {
            // On any failure the field goes back to null and the app runs without auto-lock.
            _autoLock = new AutoLockWatch(AutoLockSettings.Default);
            _autoLock.LockRequested += (_, reason) => LockIfOpen(reason);
            _autoLock.Start();
        }
        catch (Exception) { _autoLock = null; }
    }

    internal void LockIfOpen(AutoLockReason reason = AutoLockReason.Idle)
    {
        var vault = Vault;
        // The property pattern also covers a Vault not yet assigned, which happens if an exception
        // arrives before OnLaunched creates it. Only the Suspending reason passes true to Lock.
        if (vault is { Unlocked: true }) vault.Lock(reason == AutoLockReason.Suspending);
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Unlink and revoke run without any window and exit; a handled link launch exits too.
        if (Environment.GetCommandLineArgs().Any(DeviceLink.IsUnlinkSwitch)) { UnlinkThenExit(); return; }
        if (Environment.GetCommandLineArgs().Any(DeviceLink.IsRevokeSwitch)) { RevokeThenExit(); return; }
        if (LinkOpener.TryHandleLaunch(Environment.GetCommandLineArgs())) { Exit(); return; }
        // A device-link launch that yields no code exits here. One with a code carries on, so the
        // code is either handed to the running instance or redeemed at the end of this launch.
        if (LinkOpener.TryTakeDeviceLink(Environment.GetCommandLineArgs(), out var inlineLink) && inlineLink is null) { Exit(); return; }

        // A running MelveLia owns the single-instance lock; a second launch hands its work over to it and exits.
        if (!AppInstance.TryOwn())
        {
            if (AppInstance.Blocked)
            {
                // The lock is held yet no MelveLia is running: say so and don't start.
                ReminderLog.Write("start: the single-instance lock is held and no MelveLia is running; not starting");
                InstanceBlockedToast.Show();
                Exit();
                return;
            }

            // Hand a device link from this launch to the running instance.
            if (inlineLink is not null) AppInstance.HandOverLinkCode(inlineLink);
            // Tell the running instance that a browser connect just finished.
            if (ConnectedLink.InArgs(Environment.GetCommandLineArgs())) AppInstance.SignalConnected();
            // A launch that would open the vault brings the running instance's window forward instead.
            if (ColdStart.Run() == ColdStartKind.OpenVault) AppInstance.SignalShowVault();
            Exit();
            return;
        }

        bool passwordsOn;
        // A palette failure is reported, but startup continues with whatever brushes the XAML
        // defined.
        try { AppThemePalette.Apply(AppThemeSettings.Default.Resolved(), Resources); }
        catch (Exception ex) { CrashReport.Show("theme apply", ex); }
        SelectionHighlight.Install();
        try
        {
            // The initial scale is read before the named styles are scaled.
            TextScaleWatch.ReadInitial();
            TextScaled.ScaleStyles(Resources,
                "PineButtonStyle", "PineOutlineButtonStyle", "NavItemButtonStyle",
                "FieldTextBoxStyle", "GrowingFieldTextBoxStyle", "VaultPasswordBoxStyle",
                "FieldPasswordBoxStyle", "FieldLabelStyle", "PillStyle");
        }
        catch (Exception ex) { CrashReport.Show("text scale", ex); }
        // Captured on the launch thread. Enqueue and every service below post work back through
        // it.
        _ui = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        AppInstance.Watch(_ui, ShowPasswords, TakeLinkCode, AfterBrowserConnect);
        Vault = new VaultController(_ui);
        Vault.StartQuietPull();
        StartAutoLock();

        // The account's Passwords entitlement can change while this runs.
        VaultSyncService.PasswordsEntitlementChanged = () => Enqueue(ApplyPasswordsAccess);
        VaultSyncService.RefreshAccountEmailAsync();
        ProtocolRegistration.PasswordsRequested += (_, _) => Enqueue(ShowPasswords);
        ProtocolRegistration.RegisterCurrentUser();
        // ReadPasswordsOn may save the switch as on. Seeding _appliedPasswordsOn here means a
        // later ApplyPasswordsAccess takes the full switch path only when the value really
        // changes.
        passwordsOn = ReadPasswordsOn();
        _appliedPasswordsOn = passwordsOn;
        // The native host starts before Auto-Type exists. Both share _browserPages.
        ApplyBrowserHost(passwordsOn);

        try { ToastAumid.Ensure(); } catch (Exception) { }
        AutoStartRegistry.ApplyOnLaunch();
        _foreground = ForegroundWatcher.Start();
        // Passwords' icon follows its own setting and only while Passwords is on, so an Auto-Type-only setup
        // keeps exactly one icon.
        _tray = new AppTray(null, MainTrayRole(passwordsOn)) { PasswordsOn = passwordsOn };
        WireTray(_tray);
        // Enqueue keeps tray updates on the UI thread wherever StateChanged is raised.
        Vault.StateChanged += (_, _) => Enqueue(ApplyTrayVaultState);
        // A tray that fails to show stays assigned, so later state calls still reach it.
        try { _tray.Show(); } catch (Exception) { }
        ApplyTraySettings();
        // Created whether or not Passwords is on, so switching on later only needs StartAutoType.
        _autoType = new AutoTypeService(Vault, _ui, ShowVaultWindow, _browserPages);
        // Auto-Type starts only while Passwords is on.
        if (passwordsOn) StartAutoType();

        var ui = _ui;
        // The dispatcher is copied to a local for the lambda. With no dispatcher the gate gets a
        // null enqueue.
        _pwaConsent = new PwaConsentGate(PwaConsentSettings.Default,
            ui is null ? null : action => ui.TryEnqueue(() => action()),
            ShowPwaConsentNoticeAsync);
        // Protocol launches in the browser ask the consent gate first.
        BrowserLauncher.ProtocolConsent = _pwaConsent.Decide;

        // Reminders use the main icon only, never the Passwords icon.
        _reminders = new NativeReminderService(_tray);
        try { _reminders.Start(); } catch (Exception) { }
        _updates = new AppUpdateService();
        _updates.Changed += (_, _) => Enqueue(ApplyUpdateTrayTip);
        _updates.ApplyRequested += (_, _) => Enqueue(ApplyStagedUpdate);
        try { _updates.Start(); } catch (Exception) { }
        // UpdatedFrom is set only on the first run after an update. A failed toast is only logged.
        if (_updates.UpdatedFrom is { } baseline)
        {
            try
            {
                UpdateToast.ShowUpdated(_updates.LocalLabel, _updates.LocalNotes,
                    () => Enqueue(() => { ShowVaultWindow(); Vault.OpenSettings("about"); }));
                UpdateLog.Write($"updated toast shown {_updates.LocalLabel} from {AppUpdateClient.ShortSha(baseline)}");
            }
            catch (Exception ex) { UpdateLog.Write($"updated toast fail: {ex.GetType().Name} {ex.Message}"); }
        }
        // Run once by hand so the tray shows the vault state and the Auto-Type shortcut from the
        // start. The call from ApplyTraySettings came before Auto-Type existed.
        ApplyTrayVaultState();
        if (ColdStart.Run() == ColdStartKind.OpenVault) ShowVaultWindow();
        // Redeem a device link hand-off after cold-start/open-vault wiring.
        if (inlineLink is not null) _ = DeviceLinks.RedeemAsync(inlineLink);
    }

    private static void TakeLinkCode()
    {
        // The code a second launch left in the inbox.
        string? code = new DeviceLinkInbox(VaultPaths.DirectoryPath).Take();
        // Take yields null when the inbox holds no code.
        if (code is not null) _ = DeviceLinks.RedeemAsync(code);
    }

    /// <summary>Forgets this PC without showing a window, then exits.</summary>
    [SuppressMessage("Usage", "VSTHRD100:Avoid async void methods", Justification = "Same dialog-free path as Settings' Forget this PC; first caller redeems the lock.")]
    private async void UnlinkThenExit()
    {
        try
        {
            // Only a process that wins the single-instance lock forgets this PC. Release and Exit
            // run on every path, failures included.
            if (AppInstance.TryOwn()) await DeviceLinks.ForgetThisPcAsync();
            else ReminderLog.Write("unlink: MelveLia is running, nothing done");
        }
        catch (Exception ex) { ReminderLog.Write($"unlink: failed: {ex.GetType().Name}"); }
        finally { AppInstance.Release(); Exit(); }
    }

    [SuppressMessage("Usage", "VSTHRD100:Avoid async void methods", Justification = "Same dialog-free path as unlink; first caller redeems the lock.")]
    private async void RevokeThenExit()
    {
        try
        {
            if (AppInstance.TryOwn())
            {
                var state = await VaultSyncService.DisconnectAsync();
                ReminderLog.Write($"revoke: {state}");
            }
            else ReminderLog.Write("revoke: MelveLia is running, nothing done");
        }
        catch (Exception ex) { ReminderLog.Write($"revoke: failed: {ex.GetType().Name}"); }
        finally { AppInstance.Release(); Exit(); }
    }

    internal void ShowVaultWindow()
    {
        // Cold start and a second launch both land here.
        if (_window is null) { _window = new MainWindow(Vault); _window.Closed += (_, _) => _window = null; }
        // A MainWindow brings itself forward. Any other window falls back to Show and Activate.
        // The Closed handler above clears the field, so the next call builds a fresh window.
        if (_window is MainWindow main) { main.BringToFront(); return; }
        try { _window.AppWindow?.Show(); } catch (Exception) { }
        _window.Activate();
    }

    /// <summary>After a browser connect, brings the vault forward only while a connect is waiting or has just ended;
    /// with no window open, Settings opens on the account section.</summary>
    private void AfterBrowserConnect()
    {
        // Vault is null until OnLaunched assigns it, and a signal that early brings nothing
        // forward.
        if (Vault is null || !ConnectedLink.BringsForward(Vault.CanCancelConnect, Vault.ConnectEndedAt, DateTimeOffset.UtcNow))
        {
            ReminderLog.Write("connected link: no connect waiting or just ended, so nothing came forward");
            return;
        }
        // Settings is chosen before the window exists, so the new window opens on the account
        // section.
        if (_window is null) Vault.OpenSettings("account");
        ShowVaultWindow();
        ReminderLog.Write(Win32.ForegroundWindow.OwnsForeground()
            ? "connected link: the window came forward"
            : "connected link: raised without focus");
    }

    private void ShowPasswords()
    {
        // Without Passwords, open the site instead.
        if (!PasswordsAvailable) { BrowserLauncher.TryLaunchSite(); return; }
        // A plain taskbar click must not close Settings, so only a switched-off Passwords does.
        if (!PasswordsOn) Vault.CloseSettings();
        ShowVaultWindow();
    }

    // Read fresh every time: the settings window can switch it while MelveLia is open.
    internal bool PasswordsOn => PasswordsAccess.IsOn;

    internal bool PasswordsAvailable => PasswordsAccess.Available;

    internal void HidePasswordsWindow()
    {
        HideVaultWindow();
    }

    // Turning Passwords on or off. Off is refused while this PC holds a vault; a failed save returns the message to show.
    internal string? SetPasswordsOn(bool on)
    {
        var passwordsSwitch = MelveLia.Crypto.PasswordsSwitch.Default;
        // The refusal message is returned without saving anything.
        if (!on && !passwordsSwitch.CanTurnOff) return "Passwords stays on while this PC holds a vault.";
        try { passwordsSwitch.Save(on); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        { return $"MelveLia could not save that on this PC: {ex.Message}"; }
        ApplyPasswordsAccess();
        return null;
    }

    private void ApplyPasswordsAccess()
    {
        var on = PasswordsAccess.IsOn;
        // A null never equals a bool, so any call before the launch seeds the field takes the full
        // switch path.
        if (_appliedPasswordsOn != on)
        {
            _appliedPasswordsOn = on;
            ApplyPasswordsSwitch(on);
            return;
        }
        // The switch is unchanged, but availability may have changed.
        Vault.PasswordsSwitched(on);
    }

    // The native host, Auto-Type, the icons and the vault all follow the switch.
    private void ApplyPasswordsSwitch(bool on)
    {
        ApplyBrowserHost(on);
        // Off only pauses the hotkey. The service stays alive, so turning on again reaches Apply
        // rather than a second Start.
        if (on) StartAutoType();
        else _autoType?.PauseHotkey();
        try { ToastAumid.Ensure(); } catch (Exception) { }
        try
        {
            var exePath = Environment.ProcessPath;
            // The shortcut is rewritten only when it already points at this exe. That way its icon
            // follows the switch without touching a user's own shortcut.
            if (exePath is not null && DesktopShortcut.IsOurs(DesktopShortcut.DefaultPath, exePath))
                DesktopShortcut.Create(DesktopShortcut.DefaultPath, exePath, NativeIcon.StableIcoPath() ?? exePath);
        }
        catch (Exception) { }
        // The window's own icon, separately: Alt+Tab and a taskbar button do not read the tray icon.
        if (_window is not null) NativeIcon.ApplyToWindow(_window);
        ApplyTraySettings();
        ApplyTrayVaultState();
        Vault.PasswordsSwitched(on);
    }

    /// <summary>Turns the switch on when a vault exists on this PC.</summary>
    private static bool ReadPasswordsOn()
    {
        var passwordsSwitch = MelveLia.Crypto.PasswordsSwitch.Default;
        passwordsSwitch.Reload();
        if (passwordsSwitch.VaultExists && !passwordsSwitch.TurnedOn)
        {
            // Best-effort.
            try { passwordsSwitch.Save(true); } catch (Exception) { }
        }
        // Returns PasswordsAccess.IsOn rather than TurnedOn, so the answer comes from the same
        // source as PasswordsOn, even when the save failed.
        return PasswordsAccess.IsOn;
    }

    // With Passwords on and no separate icons, the main icon is the combined one; otherwise it is Site.
    private static TrayRole MainTrayRole(bool passwordsOn)
    {
        // Passwords on with separate icons gives Site; on without them gives Combined; off always
        // gives Site.
        if (passwordsOn) return ReadSeparateIcons() ? TrayRole.Site : TrayRole.Combined;
        return TrayRole.Site;
    }

    private void StartAutoType()
    {
        if (_autoType is null) return;

        // A failed hook must not stop the app.
        try
        {
            // _autoTypeStarted is set only after Start returns, so a failed Start is tried again
            // on the next call.
            if (_autoTypeStarted) { _autoType.Apply(); return; }
            _autoType.Start();
            _autoTypeStarted = true;
        }
        catch (Exception) { }
    }

    // The native host runs and is registered only while Passwords is on.
    private void ApplyBrowserHost(bool passwordsOn)
    {
        if (!passwordsOn)
        {
            // Off disposes the server and removes the registration. A failed unregister is
            // ignored.
            _nativeHost?.Dispose();
            _nativeHost = null;
            try { NativeHostRegistration.UnregisterCurrentUser(); } catch (Exception) { }
            return;
        }

        // Registration is rewritten on every on-call, but the server is built only once.
        try { NativeHostRegistration.RegisterCurrentUser(); } catch (Exception) { }
        if (_nativeHost is not null) return;
        try
        {
            // The pairings file is wrapped with DPAPI for the current user.
            _browserPairings ??= new MelveLia.Crypto.NativeHostPairings(
                VaultPaths.DirectoryPath,
                plain => System.Security.Cryptography.ProtectedData.Protect(plain, null, System.Security.Cryptography.DataProtectionScope.CurrentUser),
                wrapped => System.Security.Cryptography.ProtectedData.Unprotect(wrapped, null, System.Security.Cryptography.DataProtectionScope.CurrentUser),
                Vault.LocalState);
            _nativeHost = new NativeHostServer(Vault, _ui, ShowVaultWindow, ConfirmBrowserFillAsync, ConfirmBrowserSaveAsync, ConfirmBrowserUpdateAsync, ConfirmBrowserAddWebsiteAsync, ConfirmBrowserPairAsync, _browserPairings, _browserPages);
            _nativeHost.Start();
        }
        catch (Exception) { _nativeHost?.Dispose(); _nativeHost = null; }
    }

    private void Enqueue(Action action)
    {
        // Runs inline on the UI thread, and also before _ui exists. If TryEnqueue refuses, the
        // action is dropped.
        if (_ui is null || _ui.HasThreadAccess) { action(); return; }
        _ = _ui.TryEnqueue(() => action());
    }

    private void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        // A crash must never leave an open vault in memory behind the error screen.
        try { LockIfOpen(); } catch { }
        // Handled is set only after the report shows without throwing.
        try { CrashReport.Show("unhandled", e.Exception); e.Handled = true; }
        catch { }
    }

    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Tray state drift at startup/shutdown must not break the app.")]
    private void ApplyTrayVaultState()
    {
        if (_tray is null) return;
        try
        {
            // The shortcut text is empty when Auto-Type is missing or disabled.
            var shortcut = _autoType?.Settings.Enabled == true ? _autoType.Settings.ResolvedHotkey().Display : "";
            _tray.SetVaultState(Vault.Unlocked, Vault.CanSyncNow, shortcut);
            _passwordsTray?.SetVaultState(Vault.Unlocked, Vault.CanSyncNow, shortcut);
        }
        catch (Exception) { }
    }

    private static bool ReadSeparateIcons()
    {
        // A failed read counts as no separation, which gives one icon.
        try { TraySettings.Default.Reload(); return TraySettings.Default.SeparateIcons; }
        catch (Exception) { return false; }
    }

    private void WireTray(AppTray tray)
    {
        // Quit runs through Enqueue so teardown happens on the UI thread.
        tray.ExitClicked += (_, _) => Enqueue(Quit);
        tray.MelveLiaClicked += (_, _) => _reminders?.RefreshNow();
        tray.AutoTypeClicked += (_, snap) => _autoType?.TriggerFor(snap);
        tray.GenerateClicked += (_, _) => Enqueue(() => { ShowVaultWindow(); Vault.OpenGenerator(); });
        tray.SyncNowClicked += (_, _) => Enqueue(() => _ = Vault.SyncVaultAsync());
        tray.LockClicked += (_, _) => Enqueue(Vault.Lock);
        tray.SettingsClicked += (_, _) => Enqueue(() => { ShowVaultWindow(); Vault.OpenSettings(); });
        tray.RestartToUpdateClicked += (_, _) => Enqueue(RestartToUpdateFromTray);
        tray.CheckForUpdatesClicked += (_, _) => Enqueue(() => _ = CheckForUpdatesFromTrayAsync());
        // During OnLaunched _updates is still null, so the main icon gets its update rows later
        // from ApplyUpdateTrayTip when Changed fires.
        ApplyUpdateToTray(tray);
    }

    /// <summary>The update rows reflect the check, download, ready-to-install lifecycle.</summary>
    private void ApplyUpdateToTray(AppTray? tray)
    {
        if (tray is null || _updates is null) return;
        // Ready outranks Checking, and Checking outranks Idle.
        var state = _updates.UpdateReady ? TrayUpdateState.Ready
            : _updates.IsChecking ? TrayUpdateState.Checking
            : TrayUpdateState.Idle;
        tray.SetUpdateState(state, _updates.PendingLabel);
    }

    private void RestartToUpdateFromTray()
    {
        if (_updates is null) return;
        // Quit only once the apply has started. Otherwise the failure goes to a notice and the app
        // keeps running.
        if (_updates.TryStartApply()) { Quit(); return; }
        ShowUpdateNotice(TrayMenuPlan.ApplyFailed(_updates.StatusText));
    }

    /// <summary>A manual check puts its result on TWO surfaces: the toast, which survives MelveLia
    /// being closed while a download runs, and the tray line below it.</summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "A failed check is logged and the tray line already reports it.")]
    private async Task CheckForUpdatesFromTrayAsync()
    {
        if (_updates is null) return;
        // Say a download is starting while downloading is still the reason the result isn't out yet.
        using (var downloading = new UpdateDownloadNotice(_updates))
        {
            try
            {
                await _updates.CheckNowAsync();
                await downloading.UntilIdleAsync();
            }
            catch (Exception ex) { UpdateLog.Write($"tray check failed: {ex.GetType().Name} {ex.Message}"); return; }
        }
        // A staged update supersedes the check result, exactly as the tray line already reads.
        if (_updates.UpdateReady) return;
        ShowUpdateNotice(TrayMenuPlan.CheckResult(_updates.LastCheckFailed, _updates.StatusText));
    }

    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "A toast that fails is logged; the tray line still answers.")]
    private void ShowUpdateNotice((string Toast, string? Tray) notice)
    {
        var (toast, tray) = notice;
        try
        {
            UpdateToast.ShowCheckResult(toast, tray, () => Enqueue(() => { ShowVaultWindow(); Vault.OpenSettings("about"); }));
            UpdateLog.Write($"check toast shown: {toast}");
        }
        catch (Exception ex) { UpdateLog.Write($"check toast fail: {ex.GetType().Name} {ex.Message}"); }
    }

    /// <summary>
    /// One icon when separation is off, two icons only while Passwords is on and separation is on.
    /// The main icon's role follows the same settings.
    /// </summary>
    internal void ApplyTraySettings()
    {
        if (_tray is null) return;
        var passwordsOn = PasswordsOn;
        // Separate icons need Passwords on. The setting alone is not enough.
        var separate = passwordsOn && ReadSeparateIcons();
        _tray.PasswordsOn = passwordsOn;
        _tray.Role = MainTrayRole(passwordsOn);
        if (!separate)
        {
            // Leaving separation disposes the second icon, so its menu and id disappear with it.
            if (_passwordsTray is not null) { _passwordsTray.Dispose(); _passwordsTray = null; }
            return;
        }
        if (_passwordsTray is not null) return;
        try { var p = new AppTray(null, TrayRole.Passwords); WireTray(p); p.Show(); _passwordsTray = p; }
        catch (Exception) { _passwordsTray?.Dispose(); _passwordsTray = null; }
    }

    /// <summary>One id per icon this process has.</summary>
    internal IReadOnlyCollection<uint> TrayIconIds()
    {
        // At most two icons exist: the main one and the Passwords one.
        var ids = new List<uint>(2);
        if (_tray is not null) ids.Add(_tray.IconId);
        if (_passwordsTray is not null) ids.Add(_passwordsTray.IconId);
        return ids;
    }

    private void ApplyUpdateTrayTip()
    {
        if (_tray is null || _updates is null) return;
        ApplyUpdateToTray(_tray);
        ApplyUpdateToTray(_passwordsTray);
        // Only the main icon carries the update tip.
        try { _tray.SetTip(_updates.TrayTipText); } catch (Exception) { }
    }

    internal void RequestQuit() => Enqueue(Quit);

    /// <summary>
    /// Quits only when the apply actually started.
    /// </summary>
    private void ApplyStagedUpdate() { if (_updates?.TryStartApply() == true) Quit(); }

    private void Quit()
    {
        // Runs first, while _updates is still undisposed.
        _updates?.ApplyOnExitIfReady();
        _nativeHost?.Dispose();
        _reminders?.Dispose();
        _autoType?.Dispose();
        _passwordsTray?.Dispose();
        _tray?.Dispose();
        _foreground?.Dispose();
        _autoLock?.Dispose();
        _updates?.Dispose();
        if (_window is MainWindow main)
        {
            // Its idle ticker and deferred lock must not run after the process exits.
            try { main.DestroyForQuit(); } catch (Exception) { }
        }
        // The vault runtime goes after every service that can reach it has been disposed. The lock
        // is released before Exit so the next launch can own it.
        Vault.DisposeRuntime();
        AppInstance.Release();
        Exit();
    }
}
