/*
 * Runs the one settings pane. It shows one page panel at a time, fills every control from the
 * vault controller and the app's services, and saves what the user changes back through them.
 * Refresh is the hub. It sets _suppress while it rebinds every page, so the controls it writes to
 * do not fire their change handlers. It then builds a SettingsSnapshot and raises Refreshed.
 * Change handlers return early while _suppress is set. When a save fails, they put the control
 * back under _suppress and show the error. Longer actions such as sync, adopt, export, Windows
 * Hello and recovery await dialogs and vault calls, then report Vault.Error and refresh. Service
 * Changed events are attached on Loaded or Bind, detached on Unloaded, and moved onto the UI
 * thread before they refresh.
 */
using MelveLia.App.Notifications;
using MelveLia.App.Reminders;
using MelveLia.App.Sync;
using MelveLia.App.Update;
using MelveLia.App.Views.Controls;
using MelveLia.App.Vault;
using MelveLia.App.Win32;
using MelveLia.Crypto;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace MelveLia.App.Views.Panes;

/// The one settings pane. Every destructive-looking control opens a dialog.
public sealed partial class SettingsView : UserControl
{
    /// <summary>
    /// Maps each page id to its panel. ShowPage makes exactly one of these visible, and an id that
    /// is not a key falls back to "account". The comparison is ordinal, so ids must match exactly,
    /// case included.
    /// </summary>
    private readonly Dictionary<string, StackPanel> _panels;

    /// The tab the vault last asked for, so the same request does not navigate twice.
    private string? _appliedRequestedTab;

    /// <summary>
    /// Startup state worked out by the last BindAutoStart. It is kept only so ReadSnapshot can copy
    /// it into the snapshot without reading the registry again.
    /// </summary>
    StartupState _startup;
    /// <summary>
    /// True while code, not the user, is writing to controls. Every change handler that checks it
    /// returns at once, so a value being displayed is never saved straight back.
    /// </summary>
    bool _suppress;
    /// <summary>
    /// Whether OnServiceChanged is attached to the services, so that repeated Hook or Unhook calls
    /// attach or detach it at most once.
    /// </summary>
    bool _hooked;
    /// <summary>
    /// True while an export is writing its file. BindImport and BindExport read it to keep import
    /// and every export button disabled until the export's finally block clears it.
    /// </summary>
    bool _exporting;
    /// <summary>
    /// Last remembered width of the account action buttons while they were stacked.
    /// ReflowAccountCard feeds it to the layout decision, so a width is not forgotten between size
    /// changes.
    /// </summary>
    double _accountActionsWidth;
    /// <summary>
    /// Last device link answer that was not null. It stays after a read that could not say, so the
    /// row does not flicker back to its unlinked wording.
    /// </summary>
    DeviceLinkStatus? _linkStatus;
    /// <summary>
    /// Account email that _linkStatus was read for. LinkAnswered compares it with the current
    /// account, so an answer for a previous account is ignored.
    /// </summary>
    string? _linkStatusFor;
    /// <summary>
    /// Set while LinkSetUp_Click is awaiting set-up, so BindLink disables the Set up button and a
    /// second set-up cannot start.
    /// </summary>
    bool _linkBusy;
    /// <summary>
    /// Whether ReadLinkAsync is running. A second call that sees it set only asks for another pass
    /// instead of starting a parallel read.
    /// </summary>
    bool _linkReading;
    /// <summary>
    /// Asks the running ReadLinkAsync loop for one more pass. It is a bool, so three requests
    /// during one read still cause only one extra read.
    /// </summary>
    bool _linkReadAgain;
    /// <summary>
    /// Last export status sentence. BindExport shows it in preference to the unlock hint, and an
    /// empty value lets the status fall back or hide.
    /// </summary>
    string _exportSaid = "";

    private const string StrandedLine =
        "The Windows Hello credential MelveLia used is gone (a PIN change or a Hello reset removes it), and this "
        + "PC's copy of the Secret Key is wrapped to it, so nothing can open it now. The next unlock will ask for "
        + "the Secret Key from your emergency kit.";

    /// <summary>
    /// Default description for the shortcut row. BindAutoType restores it, and so does a cancelled
    /// recording that brings no message of its own.
    /// </summary>
    private const string ShortcutDescription =
        "Press it, then the new keys: two of Ctrl, Alt, Shift and Win with a letter, digit, F-key or Space. "
        + "Ctrl+Alt+A by default, so Ctrl+Shift+V stays paste as plain text.";

    public SettingsView()
    {
        // Must run first, because it creates the named panels and controls that the dictionary
        // below and the event wiring refer to.
        InitializeComponent();
        _panels = new Dictionary<string, StackPanel>(StringComparer.Ordinal)
        {
            ["account"] = AccountPanel,
            ["passwords"] = PasswordsPanel,
            ["breachcheck"] = BreachCheckPanel,
            ["security"] = SecurityPanel,
            ["appearance"] = AppearancePanel,
            ["startup"] = StartupPanel,
            ["autotype"] = AutoTypePanel,
            ["browser"] = BrowserPanel,
            ["transfer"] = TransferPanel,
            ["about"] = AboutPanel,
            ["developer"] = DeveloperPanel,
            ["disconnect"] = DisconnectPanel,
        };
        // Starting a recording pauses the live hotkey, and a recorded chord is saved at once. A
        // refusal puts its reason in the row, and a cancel applies the saved hotkey again.
        HotkeyRecorder.RecordingStarted += (_, _) => ShortcutRecording_Started();
        HotkeyRecorder.Recorded += (_, chord) => SaveAutoType(chord);
        HotkeyRecorder.Refused += (_, reason) => ShortcutRow.Description = reason;
        HotkeyRecorder.Cancelled += (_, message) => ShortcutRecording_Cancelled(message);
        // Fills the combo in the order of IdleChoices, so a combo index is also an index into
        // IdleChoices. BindAutoLock and SaveAutoLock both rely on this.
        foreach (var minutes in AutoLockSettings.IdleChoices) IdleLockCombo.Items.Add(IdleLabel(minutes));
        // Loaded and Unloaded attach and detach the service events. Both go through the _hooked
        // guard, so repeated events leave one subscription at most.
        Loaded += (_, _) => Hook();
        Unloaded += (_, _) => Unhook();
        // Starts on the account page. _page already holds "account", so ShowPage sees no page
        // change: it starts no device link read and does not reset the scroll.
        ShowPage("account");
    }

    /// Raised after every Refresh, i.e. every time the pane is shown and after every change.
    public event EventHandler<SettingsSnapshot>? Refreshed;

    /// The pane's live state, for whoever shows the word that mirrors it.
    public SettingsSnapshot Snapshot { get; private set; } = new();

    /// The page currently on screen, so the host can draw its header to match.
    public string CurrentPage => _page;

    /// <summary>
    /// Read through App.Current every time rather than cached, so the pane always talks to whatever
    /// controller the app currently holds.
    /// </summary>
    VaultController Vault => App.Current.Vault;

    /// <summary>
    /// Id of the visible page. After ShowPage it is always a key of _panels, which the rest of the
    /// class relies on when it looks the page up in SettingsMenu.
    /// </summary>
    string _page = "account";

    /// Whether the Developer page is offered. Folded into the Refreshed snapshot.
    public bool ShowsDeveloper { get; private set; }

    /// Shows the tab the vault last asked for, if it changed, then refreshes the pane.
    public void Bind()
    {
        // Hooks first, so service changes refresh the pane from now on even if Loaded has not
        // fired yet.
        Hook();
        var asked = Vault.SettingsTab;
        // Applies a requested tab only once. A user who has moved to another page is not pulled
        // back on every Bind, and a null request leaves the current page alone.
        if (asked is not null && asked != _appliedRequestedTab)
        {
            _appliedRequestedTab = asked;
            // SettingsMenu turns the vault's tab name into a page id. An id the pane does not know
            // ends up on the account page through ShowPage.
            ShowPage(SettingsMenu.PageFor(asked));
        }
        Refresh();
    }

    /// Opens a page and brings one of its rows into view.
    public void Open(SettingsNavigation where)
    {
        // The page is shown and refreshed before the row is looked up, so the visibility the binds
        // give each row is current when it is scrolled to.
        ShowPage(where.PageId);
        Refresh();
        // FindName looks the row up by its name. When no RowKey is given, or no element has that
        // name, only the page changes.
        if (where.RowKey is { } key && FindName(key) is FrameworkElement row)
            BringRowIntoView(row);
    }

    /// Guarded, because Loaded and Unloaded can each fire more than once.
    void Hook()
    {
        if (_hooked)
            return;
        _hooked = true;
        // A service that did not start is null and is not subscribed. Unhook makes the same check,
        // so attaching and detaching stay paired.
        if (App.Current.AutoType is { } service)
            service.Changed += OnServiceChanged;
        if (App.Current.Updates is { } updates)
            updates.Changed += OnServiceChanged;
    }

    void Unhook()
    {
        // Nothing to detach when Hook never ran or Unhook already did.
        if (!_hooked)
            return;
        _hooked = false;
        if (App.Current.AutoType is { } service)
            service.Changed -= OnServiceChanged;
        if (App.Current.Updates is { } updates)
            updates.Changed -= OnServiceChanged;
    }

    /// <summary>
    /// Both services share this handler. They can raise Changed off the UI thread, and controls may
    /// only be touched on it, so calls from elsewhere are queued to the dispatcher.
    /// </summary>
    void OnServiceChanged(object? sender, EventArgs e)
    {
        if (DispatcherQueue.HasThreadAccess) Refresh();
        else DispatcherQueue.TryEnqueue(() => Refresh());
    }

    void ShowPage(string pageId)
    {
        // Worked out before _page is overwritten and compared with the requested id. Asking for an
        // unknown id while on account therefore still counts as a page change: _page stays
        // "account", but the link read and the scroll reset both happen.
        var wasOffPage = pageId != _page;
        _page = _panels.ContainsKey(pageId) ? pageId : "account";
        foreach (var (id, panel) in _panels) panel.Visibility = id == _page ? Visibility.Visible : Visibility.Collapsed;
        // Arriving at the account page starts a device link read and does not wait for it.
        // ReadLinkAsync returns at once when sync is not connected.
        if (wasOffPage && _page == "account") _ = ReadLinkAsync();
        var page = SettingsMenu.Page(_page);
        // Title and subtitle depend on whether Passwords is on, so BindPasswords sets them again
        // after that setting changes.
        PageTitle.Text = SettingsMenu.Label(page, App.Current.PasswordsOn);
        PageSubtitle.Text = SettingsMenu.Subtitle(page, App.Current.PasswordsOn);
        // Scrolls to the top only on a real page change, so a Refresh on the same page keeps the
        // user's scroll position.
        if (wasOffPage)
            PageScroll.ChangeView(null, 0, null, disableAnimation: true);
    }

    /// Queued at low priority, so the row has had a layout pass before it is brought into view.
    void BringRowIntoView(FrameworkElement row)
    {
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            // A ratio of 0.3 places the row about a third of the way down the viewport rather than
            // at its top edge. Animation is off, so the flash and the focus land on a row that is
            // already in place.
            row.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0.3, AnimationDesired = false });
            // Only SettingsRow can flash. Other named elements are scrolled to and focused without
            // one.
            if (row is SettingsRow settingsRow) settingsRow.Flash();
            // Moves focus to the row's first control.
            if (FocusManager.FindFirstFocusableElement(row) is Control control)
                control.Focus(FocusState.Programmatic);
        });
    }

    /// Reads from disk rather than holding a flag, so a change made elsewhere is simply picked up
    /// the next time this page is shown.
    void BindKeepFiles()
    {
        var folder = VaultPaths.DirectoryPath;
        // A fresh KeepFilesSettings is built on each call, so the value comes from the folder, not
        // from anything this pane holds.
        bool keep = new KeepFilesSettings(folder).KeepOnThisPc;
        KeepFilesBox.IsOn = keep;
        // When files are kept, the status adds up the bytes in the vault's file store. At zero
        // bytes it says that no files are kept yet.
        KeepFilesStatusText.Text = keep
            ? KeptSpaceText(VaultSyncService.FileStore(folder).TotalBytes())
            : "Files are downloaded when you open them.";
    }

    /// <summary>
    /// Turns a byte total into the status sentence. 0 gives the "No files are kept yet." wording,
    /// and any other total is formatted by FileSizeText.
    /// </summary>
    static string KeptSpaceText(long bytes)
        => bytes == 0 ? "No files are kept yet." : $"They take {FileSizeText.Format(bytes)}.";

    void KeepFiles_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores the switch turning under _suppress, such as during Refresh or the undo below.
        if (_suppress)
            return;
        try
        {
            new KeepFilesSettings(VaultPaths.DirectoryPath).Save(KeepFilesBox.IsOn);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The switch is flipped back under _suppress, so this handler does not run again and
            // save the old value. The error goes in the keep-files status rather than the page's
            // error text.
            _suppress = true;
            KeepFilesBox.IsOn = !KeepFilesBox.IsOn;
            _suppress = false;
            KeepFilesStatusText.Text = "MelveLia could not save that: " + exception.Message;
            return;
        }
        // When a vault for files is available, the keep-files work starts in the background. Its
        // continuation runs whether the work succeeds or fails, and queues BindKeepFiles onto the
        // UI thread so the byte count updates when it ends.
        if (Vault.VaultForFiles() is { } vault)
            _ = VaultSyncService.KeepFilesAsync(vault, null).ContinueWith(_ =>
                DispatcherQueue.TryEnqueue(BindKeepFiles), TaskScheduler.Default);
        // Rebinds at once too, so the switch and the status show the saved choice before the
        // background work finishes.
        BindKeepFiles();
    }

    void Refresh()
    {
        // Suppression covers every bind below. The finally clears it even if a bind throws, so a
        // failed Refresh cannot leave every change handler silenced.
        _suppress = true;
        try
        {
            // The origin is resolved once per refresh and passed to the binds and the snapshot, so
            // they all describe the same origin.
            var origin = SiteOriginSettings.Default.ResolvedOrigin();
            // The Developer page depends on whether developer.flag exists in the vault folder and
            // whether the origin is production.
            ShowsDeveloper = SettingsMenu.ShowsDeveloper(File.Exists(DeveloperFlagFile),
                origin == SiteOrigin.Production);
            // The Disconnect page counts as offered only when AccountRowWords says a disconnect is
            // on offer.
            var online = AccountRowWords.OffersDisconnect(Vault.SyncConnected, Vault.SyncSignedOut);
            // The current page may stop being offered, for example once the developer flag or
            // Passwords changes. SettingsMenu.Shows is asked with these inputs, and when it says
            // no, the pane falls back to the account page.
            if (!SettingsMenu.Shows(SettingsMenu.Page(_page), ShowsDeveloper, online, App.Current.PasswordsOn,
                    App.Current.PasswordsAvailable))
                ShowPage("account");
            BindOrigin(origin);
            BindSiteBrowser();
            BindLinkBrowser();
            BindTheme();
            BindAutoStart();
            BindDesktopShortcut();
            BindPwaConsent();
            BindAutoLock();
            BindHello();
            BindChangePassphrase();
            BindRecoveryCode();
            BindSync(origin);
            // The device link is read again only when DeviceLinkAsk allows it. It weighs whether
            // the account page is showing, whether sync is connected, whether an answer already
            // exists for this account, and when the last read was tried. This paces reads across
            // frequent refreshes.
            if (DeviceLinkAsk.ShouldReadRow(_page == "account", Vault.SyncConnected,
                    LinkAnswered, _linkLastTry, DateTimeOffset.UtcNow))
                _ = ReadLinkAsync();
            BindKeepFiles();
            BindImport();
            BindAutoType();
            BindNativeHost();
            BindUpdate(origin);
            BindAbout();
            BindBreachCheck();
            // Must run after BindSync. With Passwords off it overwrites the origin line and the
            // sync pill that BindSync just set, and it sets the visibility of rows that BindSync
            // fills.
            BindPasswords();
            // Read last, so the snapshot reflects the values the binds above just loaded,
            // including _startup from BindAutoStart.
            Snapshot = ReadSnapshot(origin);
        }
        finally
        {
            _suppress = false;
        }
        // Raised outside the try, after _suppress is cleared, so listeners that change settings
        // are not silenced. It is not raised when a bind throws.
        Refreshed?.Invoke(this, Snapshot);
    }

    /// <summary>
    /// Only whether this file exists matters. Its contents are never read.
    /// </summary>
    static string DeveloperFlagFile => Path.Combine(VaultPaths.DirectoryPath, "developer.flag");

    SettingsSnapshot ReadSnapshot(string origin)
    {
        // Falls back to the default auto-type settings when the auto-type service did not start,
        // so the snapshot still reports the saved choice.
        var settings = App.Current.AutoType?.Settings ?? AutoTypeSettings.Default;
        var keystore = Vault.KeystoreStatus;
        var updates = App.Current.Updates;
        // SyncNeedsAnswer is true when any one of three questions is open: drops to review, held
        // deletes, or a passphrase changed elsewhere. OnlyCopy uses the same test that decides
        // BindExport's card. Build and Version are empty when the update checker is missing.
        return new SettingsSnapshot
        {
            Connected = Vault.SyncConnected,
            SignedOut = Vault.SyncSignedOut,
            LastSynced = Vault.LastSyncedAt is { } last ? RelativeTime.Ago(last) : null,
            AccountName = Vault.SyncAccountEmail,
            SyncNotIncluded = Vault.SyncNotIncluded,
            SyncNeedsAnswer = Vault.PendingDropCount is not null ||
                              Vault.PendingDeleteCount is not null ||
                              Vault.PassphraseChangedElsewhere,
            IdleMinutes = AutoLockSettings.Default.IdleMinutes,
            HelloSupported = keystore.HelloSupported,
            HelloOn = keystore.HelloRequested,
            Light = AppThemeSettings.Default.Resolved() == AppThemeKind.Light,
            Startup = _startup,
            SeparateTrayIcons = TraySettings.Default.SeparateIcons,
            BreachCheckOn = Vault.BreachCheckOn,
            Breached = Vault.Health.Breached,
            PasswordsOn = App.Current.PasswordsOn,
            PasswordsAvailable = App.Current.PasswordsAvailable,
            VaultExists = PasswordsSwitch.Default.VaultExists,
            AutoTypeOn = settings.Enabled,
            AutoTypeChord = settings.ResolvedHotkey().Display,
            PairedExtensions = App.Current.BrowserPairings?.All.Count ?? 0,
            OnlyCopy = Vault.Unlocked && !Vault.CanSyncNow,
            UpdateReady = updates?.UpdateReady ?? false,
            Build = updates?.LocalCommitShort ?? "",
            Version = updates?.LocalVersion ?? "",
            OriginLabel = origin == SiteOrigin.Production ? "Production" : SiteOrigin.Label(origin),
        };
    }


    void BindPasswords()
    {
        var settings = PasswordsSwitch.Default;
        var on = App.Current.PasswordsOn;
        PasswordsBox.IsOn = on;
        // Turning Passwords on is always allowed, but turning it off only when CanTurnOff says so.
        // For example, with Passwords on and a vault on this PC, the switch is disabled.
        PasswordsBox.IsEnabled = !on || settings.CanTurnOff;
        PasswordsRow.Description = !on
            ? "Keep your logins in a vault on this PC, locked with a passphrase only you know. On adds Passwords to the Start menu and the tray, the Auto-Type shortcut and the browser extension."
            : settings.CanTurnOff
                ? "On, with no vault yet. Off takes Passwords out of the Start menu and the tray again."
                : "This PC holds a vault, so Passwords stays on.";

        // These rows only matter with Passwords on.
        var visibility = on ? Visibility.Visible : Visibility.Collapsed;
        TrayIconsRow.Visibility = visibility;
        ExtensionHeading.Visibility = visibility;
        ExtensionCard.Visibility = visibility;
        AutoSyncRow.Visibility = visibility;
        KeepFilesRow.Visibility = visibility;
        SyncNowRow.Visibility = visibility;
        SyncStatusText.Visibility = visibility;
        DisagreeHeading.Visibility = visibility;
        DisagreeCard.Visibility = visibility;
        StoreRow.Visibility = visibility;
        AboutFootnoteText.Visibility = visibility;

        // With Passwords off, the same card is presented as the account itself rather than sync,
        // and the disconnect wording speaks of reminders instead of logins.
        SyncHeading.Text = on ? "SYNC" : "MELVELIA ACCOUNT";
        ConnectRow.Description = AccountRowWords.ConnectRowLine(on, Vault.SyncConnected, Vault.SyncSignedOut);
        DisconnectRow.Description = on
            ? "Logins stay on this PC and stop syncing. Your other devices keep theirs, and you can connect again later."
            : "Reminders stop ringing in this app. You can connect again later.";

        // With Passwords off, the origin line becomes the bare origin without BindSync's sentence
        // about encryption. A connected pill says "Connected" instead of the last sync time.
        if (!on)
        {
            AccountOriginText.Text = SiteOriginSettings.Default.ResolvedOrigin();
            if (Vault.SyncConnected)
                SyncPill.Text = "Connected";
        }
        // The About mark and product name follow the same switch.
        AboutMark.Kind = on ? AppMarkKind.Passwords : AppMarkKind.MelveLia;
        AboutProductText.Text = on ? "Passwords for Windows" : "MelveLia for Windows";

        // Titles are set again here because Passwords may have changed since ShowPage last set
        // them.
        var page = SettingsMenu.Page(_page);
        PageTitle.Text = SettingsMenu.Label(page, on);
        PageSubtitle.Text = SettingsMenu.Subtitle(page, on);
    }

    void BindBreachCheck()
    {
        var on = Vault.BreachCheckOn;
        BreachCheckBox.IsOn = on;
        // The status is only asked for while the check is on. A null status collapses the text, so
        // an empty line takes no space.
        var status = on ? Vault.BreachStatus : null;
        BreachCheckStatusText.Text = status ?? "";
        BreachCheckStatusText.Visibility = status is null ? Visibility.Collapsed : Visibility.Visible;
    }

    void BreachCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppress)
            return;
        try
        {
            Vault.SetBreachCheck(BreachCheckBox.IsOn);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _suppress = true;
            // On a failed save, the switch is set from what the vault reports rather than
            // inverted, so it shows the real setting whatever state it was in.
            BreachCheckBox.IsOn = Vault.BreachCheckOn;
            _suppress = false;
            ShowError("Could not save the breach check setting: " + exception.Message);
            return;
        }
        Refresh();
    }

    void Passwords_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppress)
            return;
        // SetPasswordsOn returns a failure message, or null on success. On failure the switch is
        // set back from the app's actual state under _suppress, and the message is shown.
        if (App.Current.SetPasswordsOn(PasswordsBox.IsOn) is { } failure)
        {
            _suppress = true;
            PasswordsBox.IsOn = App.Current.PasswordsOn;
            _suppress = false;
            ShowError(failure);
            return;
        }

        // Refreshes the whole pane, because Passwords changes rows, titles and the pages on offer.
        Refresh();
    }

    void BindTheme()
    {
        var light = AppThemeSettings.Default.Resolved() == AppThemeKind.Light;
        // Saves and restores the previous flag instead of clearing it. Inside Refresh it is
        // already true, and setting it false here would end Refresh's suppression early for every
        // bind after this one.
        bool was = _suppress;
        _suppress = true;
        // Index 0 is dark and 1 is light. Any resolved theme other than light shows as dark.
        ThemeChoice.SelectedIndex = light ? 1 : 0;
        _suppress = was;
    }

    /// Whether this browser's answer still describes this account.
    bool LinkAnswered
        => _linkStatus is not null && DeviceLinkAsk.AnswerIsFor(_linkStatusFor, Vault.SyncAccountEmail);

    void BindLink()
    {
        // Heading and card are shown only while sync is connected.
        var connected = Vault.SyncConnected;
        LinkHeading.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        LinkCard.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;

        // Counts as linked only when LinkAnswered holds, which already requires a status for this
        // account, and that status reports at least one link.
        var linked = LinkAnswered && _linkStatus!.Linked > 0;
        LinkRow.Title = "Let MelveLia ring reminders on this PC";
        LinkRow.Description = linked
            ? "MelveLia for Windows rings reminders on this PC."
            : "Your browser stays quiet for task reminders, birthdays and Keep in touch. "
            + "If MelveLia might have missed one, your browser rings it too.";

        LinkSetUpButton.Content = "Set up";
        // Set up is offered only while not linked, and it is disabled while a set-up is running.
        LinkSetUpButton.Visibility = linked ? Visibility.Collapsed : Visibility.Visible;
        LinkSetUpButton.IsEnabled = !_linkBusy;
    }

    /// When the device link was last read, so reads are paced. It is set before the read, not
    /// after, so a read that fails still paces out.
    DateTimeOffset _linkLastTry = DateTimeOffset.MinValue;

    /// Serialised rather than guarded: a read asked for while one is in flight runs again after it.
    async Task ReadLinkAsync()
    {
        // Reads nothing while disconnected, so no pass starts without an account to read for.
        if (!Vault.SyncConnected)
            return;
        // A request during a read only marks another pass. The running loop picks it up, so reads
        // never overlap.
        if (_linkReading)
        {
            _linkReadAgain = true;
            return;
        }
        _linkReading = true;
        try
        {
            do
            {
                _linkReadAgain = false;
                // Stamped before the await, so a read that throws or hangs still counts for
                // pacing, as the field's comment requires.
                _linkLastTry = DateTimeOffset.UtcNow;
                // The account is captured before the await, so the answer is recorded against the
                // account it was asked for, even if the account changes while it is awaited.
                var account = Vault.SyncAccountEmail;
                var status = await DeviceLinks.StatusAsync();
                // Null is "could not say", so the last answer is kept.
                if (status is not null)
                {
                    _linkStatus = status;
                    _linkStatusFor = account;
                }
                // Rebinds on every pass, including when the read could not say, so the Set up
                // button reflects _linkBusy either way.
                BindLink();
            } while (_linkReadAgain && Vault.SyncConnected);
        }
        finally
        {
            // Cleared in finally, so a read that throws does not block every later read.
            _linkReading = false;
        }
    }

    async void LinkSetUp_Click(object sender, RoutedEventArgs e)
    {
        // Marks set-up as running and rebinds, so the Set up button is disabled while it runs.
        _linkBusy = true;
        BindLink();
        try
        {
            await DeviceLinks.SetUpAsync();
        }
        finally
        {
            // Cleared in finally, so the button comes back even when set-up throws.
            _linkBusy = false;
            BindLink();
        }
    }

    void BindSync(string origin)
    {
        // Link row first, so the card's visibility follows the connection read below.
        BindLink();
        var connected = Vault.SyncConnected;
        var originOk = Vault.SyncOriginAllowed;
        var label = SiteOrigin.Label(origin);
        AccountMonogram.Title = label;
        // Asks the vault to make sure it has the account email before it is read for the account
        // line.
        if (connected)
            Vault.EnsureAccountEmail();
        var email = Vault.SyncAccountEmail;
        // A connected account shows "Connected to" and the origin label, with " as " and the email
        // when one is known. Otherwise AccountRowWords words the line from the signed-out state.
        AccountText.Text = connected
            ? string.IsNullOrWhiteSpace(email)
                ? "Connected to " + label
                : "Connected to " + label + " as " + email
            : AccountRowWords.Line(Vault.SyncSignedOut);
        AccountOriginText.Text = origin + " · the server only ever sees your vault encrypted";
        SyncPill.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        SyncPill.Kind = PillKind.Ok;
        // The pill says when it last synced if a time is known, and "Connected" otherwise.
        SyncPill.Text = Vault.LastSyncedAt is { } last ? "Synced " + RelativeTime.Ago(last) : "Connected";

        var connecting = Vault.CanCancelConnect;
        ConnectButton.Content = AccountRowWords.Button(connecting, connected, Vault.SyncSignedOut);
        // && binds tighter than ||, so this reads: connecting || (originOk && !Busy). While a
        // sign-in waits, the button stays enabled so it can cancel, whatever the origin or Busy.
        ConnectButton.IsEnabled = connecting || originOk && !Vault.Busy;
        SyncButton.IsEnabled = Vault.CanAttemptSync && !Vault.Busy;
        ReplaceServerButton.IsEnabled = Vault.CanAttemptSync && !Vault.Busy;
        AdoptServerButton.IsEnabled = Vault.CanAdoptNow && !Vault.Busy;
        var offersDisconnect = AccountRowWords.OffersDisconnect(connected, Vault.SyncSignedOut);
        DisconnectButton.IsEnabled = offersDisconnect && !Vault.Busy;
        DisconnectButton.Visibility = offersDisconnect ? Visibility.Visible : Visibility.Collapsed;
        // A pending drop count both shows the row and supplies its number. With no count the row
        // is collapsed and its text left as it was.
        DropReviewRow.Visibility = Vault.PendingDropCount is { } pending ? Visibility.Visible : Visibility.Collapsed;
        if (Vault.PendingDropCount is { } count)
        {
            // One login gets singular wording. For example, 3 gives "no longer holds 3 of the
            // logins".
            DropReviewRow.Description = count == 1
                ? "The MelveLia account no longer holds 1 of the logins on this PC. Nothing here or in the account has been changed."
                : "The MelveLia account no longer holds " + count + " of the logins on this PC. Nothing here or in the account has been changed.";
            DropReviewButton.IsEnabled = !Vault.Busy;
        }
        HeldDeleteRow.Visibility = Vault.PendingDeleteCount is { } held ? Visibility.Visible : Visibility.Collapsed;
        if (Vault.PendingDeleteCount is { } heldCount)
        {
            // Same pattern for deletes held back from the account: 1 is singular, and any other
            // count is put in front of the plural wording.
            HeldDeleteRow.Description = heldCount == 1
                ? "1 login the last sync knew is missing from this PC. Its deletion was not sent to the account, and everything else is still syncing."
                : heldCount + " logins the last sync knew are missing from this PC. Their deletion was not sent to the account, and everything else is still syncing.";
            HeldDeleteButton.IsEnabled = !Vault.Busy;
        }
        var changedElsewhere = Vault.PassphraseChangedElsewhere;
        PassphraseChangedRow.Visibility = changedElsewhere ? Visibility.Visible : Visibility.Collapsed;
        if (changedElsewhere)
        {
            PassphraseChangedRow.Description =
                "Your vault passphrase was changed on another device. Enter the new one to use it here. "
                + "Until you do, your old passphrase still opens this PC's copy.";
            PassphraseChangedButton.IsEnabled = !Vault.Busy;
        }
        var notIncluded = Vault.SyncNotIncluded;
        SyncNotIncludedRow.Visibility = notIncluded ? Visibility.Visible : Visibility.Collapsed;
        if (notIncluded)
        {
            SyncNotIncludedRow.Description =
                "Every login is still sealed on this PC and MelveLia works as it did. This is not a fault. "
                + "Sync is what copies the encrypted vault to your MelveLia account so another device can "
                + "unlock it. Nothing here is waiting to be fixed, and nothing was lost.";
        }

        // Not included wins over everything. Otherwise the state is On when a sync can run now and
        // Idle when it cannot.
        AutoSyncStateText.Text = notIncluded ? "Not included" : Vault.CanSyncNow ? "On" : "Idle";
        SyncNowRow.Description = Vault.LastSyncedAt is { } lastSynced
            ? "Last sync " + RelativeTime.Ago(lastSynced) + " · " + Vault.Entries.Count + " logins"
            : "Only the encrypted vault leaves this PC.";

        // Status lines are chosen in priority order, and the first case that matches returns: an
        // origin that is not allowed, sync not included, connected, and last the signed-out hint.
        if (!originOk)
        {
            SyncStatusText.Text = "Sync is off: this origin is not one MelveLia recognises. Pick one under Developer, then connect.";
            return;
        }
        if (notIncluded)
        {
            SyncStatusText.Text = "Sync vault still works if this account has been given sync since the last try. "
                + "Pressing it is how MelveLia finds out, because a change made on the website is not "
                + "something this PC is told about.";
            return;
        }
        if (connected)
        {
            // While connected, the wording depends on whether the vault is unlocked, because a
            // locked vault cannot sync.
            SyncStatusText.Text = Vault.Unlocked
                ? "Every save syncs by itself, so Sync vault is only needed if something looks out of date."
                : "Unlock to sync. If this PC should take the account's copy instead, use Adopt server vault below.";
            return;
        }
        SyncStatusText.Text = AccountRowWords.SyncHint(Vault.SyncSignedOut, origin);
    }

    void BindImport()
    {
        // Import needs an unlocked vault that is not busy and no export running. BindExport is
        // called from here, so import and export share one refresh path.
        ImportButton.IsEnabled = Vault.Unlocked && !Vault.Busy && !_exporting;
        ImportStatusText.Text = Vault.Unlocked ? "" : "Unlock the vault before importing.";
        BindExport();
    }

    void BindExport()
    {
        // With only this PC's copy, the export shows as a card instead of a row.
        var card = Vault.Unlocked && !Vault.CanSyncNow;
        ExportCard.Visibility = card ? Visibility.Visible : Visibility.Collapsed;
        ExportRow.Visibility = card ? Visibility.Collapsed : Visibility.Visible;

        // One gate covers all three export buttons. An unlocked vault is required, and neither
        // Busy nor _exporting may be set.
        var ready = Vault.Unlocked && !Vault.Busy && !_exporting;
        ExportCardButton.IsEnabled = ready;
        ExportRowButton.IsEnabled = ready;
        CsvExportButton.IsEnabled = ready;
        CsvExportRow.Description =
            "Every login and item in Bitwarden's layout, for moving to another password manager. Not "
            + "encrypted: anyone who can open the file can read every password in it. Passkeys stay out.";
        // A saved export sentence wins. Without one, a locked vault gets the unlock hint and an
        // unlocked vault gets empty text, which is then hidden. For example, unlocked with no
        // message gives an empty, collapsed status.
        var text = _exportSaid.Length > 0 ? _exportSaid : Vault.Unlocked ? "" : "Unlock the vault to export a copy of it.";
        ExportStatusText.Text = text;
        // An empty text still takes its margins, so it is hidden.
        ExportStatusText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void BindAutoType()
    {
        var service = App.Current.AutoType;
        var settings = service?.Settings ?? AutoTypeSettings.Default;
        // Reloads from disk before reading, so a change saved elsewhere appears here.
        settings.Reload();
        var current = settings.ResolvedHotkey();
        AutoTypeEnabledBox.IsOn = settings.Enabled;
        HotkeyRecorder.Chord = current;
        // The reset button shows only when the resolved chord differs from the default.
        ResetShortcutButton.Visibility = current == AutoTypeHotkey.Default ? Visibility.Collapsed : Visibility.Visible;
        ShortcutRow.Description = ShortcutDescription;
        PressEnterBox.IsOn = settings.PressEnter;
        // Chosen in order: host not started, Auto-Type off, hotkey registered, and otherwise the
        // service's registration error or a generic one naming the chord.
        if (service is null) AutoTypeStatusText.Text = "Auto-Type host did not start.";
        else if (!settings.Enabled) AutoTypeStatusText.Text = "Auto-Type is off.";
        else if (service.IsRegistered) AutoTypeStatusText.Text = ShortcutText.NoBreak(current.Display + " is ready. It types while the vault is unlocked, and never into MelveLia itself.");
        else AutoTypeStatusText.Text = ShortcutText.NoBreak(service.RegistrationError
            ?? "Could not register " + current.Display + ".");
    }

    void BindNativeHost()
    {
        // Extension ids are gathered from two files: the one installed next to the app and the
        // per-user allowed-origins file. Each origin is shown as a bare id, one per line.
        var installed = Path.Combine(AppContext.BaseDirectory, "native-host", "allowed-origins.txt");
        var ids = NativeHostManifest.LoadExtensionIds(new[] { installed, VaultPaths.NativeHostAllowedOriginsFile });
        ExtensionIdBox.Text = string.Join(Environment.NewLine, ids.Select(OriginToId));
        var listed = NativeHostRegistration.IsRegistered();
        // Not being registered outranks the id count. With registration in place, zero ids gets
        // instructions and any other count is reported as is.
        if (!listed)
            NativeHostStatusText.Text =
                "Host not registered. melvelia-proxy.exe must sit next to MelveLia.App.exe. "
                + "Log: %LOCALAPPDATA%\\MelveLia\\native-host.log.";
        else if (ids.Count == 0)
            NativeHostStatusText.Text =
                "Host registered. Paste the unpacked extension ID and Save, then restart the browser.";
        else
            NativeHostStatusText.Text =
                $"Host registered for {ids.Count} Chromium id(s). Restart the browser if the popup still says not connected.";
        // Paired browsers are rebuilt on every native-host bind.
        BindPairings();
    }

    void BindPairings()
    {
        // Rebuilt from scratch on each call, so a removed pairing leaves no row behind.
        PairedBrowsersPanel.Children.Clear();
        var pairings = App.Current.BrowserPairings;
        if (pairings is null)
        {
            PairedCountText.Text = "Browser pairing is not running.";
            return;
        }

        var paired = pairings.All;
        // Count wording: 0 gives "None yet.", 1 gives "1 extension." and 3 gives "3 extensions.".
        PairedCountText.Text = paired.Count switch
        {
            0 => "None yet.",
            1 => "1 extension.",
            _ => $"{paired.Count} extensions.",
        };
        foreach (var one in paired)
        {
            var name = NativeHostPairing.BrowserName(one.Browser) ?? one.Browser;
            // Shows "?" when the stored public key cannot be read, instead of leaving the code
            // out.
            var code = NativeHostPairing.TryReadPublicKey(one.PublicKey, out var key) ? NativeHostPairing.Code(key) : "?";
            // Formats the date with the invariant culture, so the month name does not follow the
            // user's locale.
            var since = one.Created.ToLocalTime().ToString("MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);
            // Only an explicit false from Verified adds the warning. Any other answer adds
            // nothing.
            var trust = pairings.Verified(one) == false ? " · not trusted, pair again from the extension" : "";
            // The pairing id travels in Tag, which is how RemovePairing_Click knows which pairing
            // to remove.
            var remove = new Button { Content = "Remove", MinWidth = 0, VerticalAlignment = VerticalAlignment.Center, Tag = one.Id };
            // The outline style is applied only when the app resources hold it as a Style.
            // Otherwise the button keeps the default look.
            if (Application.Current.Resources.TryGetValue("PineOutlineButtonStyle", out var style) && style is Style outline)
                remove.Style = outline;
            // The accessible name includes browser and code, so screen readers can tell several
            // Remove buttons apart.
            AutomationProperties.SetName(remove, "Remove " + name + " pairing " + code);
            remove.Click += RemovePairing_Click;
            PairedBrowsersPanel.Children.Add(new SettingsRow
            {
                Title = char.ToUpperInvariant(name[0]) + name[1..],
                Description = "Code " + code + " · paired " + since + trust,
                Action = remove,
            });
        }
    }

    void RemovePairing_Click(object sender, RoutedEventArgs e)
    {
        // Ignores any sender that is not a button carrying a string id.
        if (sender is not Button { Tag: string id })
            return;
        try
        {
            App.Current.BrowserPairings?.Remove(id);
            ErrorText.Visibility = Visibility.Collapsed;
        }
        catch (Exception exception)
        {
            ShowError("Could not remove the pairing: " + exception.Message);
        }
        // Rebinds after success or failure, so the list matches whatever the store now holds.
        BindPairings();
    }

    static string OriginToId(string origin)
    {
        const string prefix = "chrome-extension://";
        return origin.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? origin[prefix.Length..].Trim('/') : origin;
    }

    void BindUpdate(string origin)
    {
        var updates = App.Current.Updates;
        var commit = updates?.LocalCommitShort ?? "";
        var version = updates?.LocalVersion ?? "";
        // For example, version "1.2", no commit and origin o give "1.2 · (unstamped) @ o". With no
        // version, the version part and its separator are left out.
        BuildText.Text = (version.Length > 0 ? version + " · " : "") + (commit.Length == 0 ? "(unstamped)" : commit) + " @ " + origin;
        // Notes for a pending update win; otherwise the notes of the running version are shown.
        var pendingNotes = updates?.PendingNotes ?? [];
        // When there are no notes at all, the panel collapses and the heading text no longer
        // matters.
        var notes = pendingNotes.Count > 0 ? pendingNotes : updates?.LocalNotes ?? [];
        var label = pendingNotes.Count > 0 ? updates?.PendingLabel ?? "" : updates?.LocalLabel ?? "";
        WhatsNewPanel.Visibility = notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        WhatsNewHeading.Text = (pendingNotes.Count > 0 ? "COMING IN " : "NEW IN ") + label.ToUpperInvariant();
        WhatsNewText.Text = string.Join("\n", notes.Select(n => "•  " + n));

        // Without an update checker, the check, progress and restart controls are all disabled or
        // hidden.
        if (updates is null)
        {
            UpdateStatusText.Text = "Update checker did not start.";
            CheckUpdateButton.IsEnabled = false;
            UpdateProgress.Visibility = Visibility.Collapsed;
            RestartUpdateButton.Visibility = Visibility.Collapsed;
            return;
        }

        UpdateStatusText.Text = updates.StatusText;
        // The check button is disabled while a check runs, and its label says so.
        CheckUpdateLabel.Text = updates.IsChecking ? "Checking…" : "Check for update";
        CheckUpdateButton.IsEnabled = !updates.IsChecking;
        if (updates.ShowProgress)
        {
            UpdateProgress.Visibility = Visibility.Visible;
            UpdateProgress.IsIndeterminate = updates.ProgressIndeterminate;
            if (!updates.ProgressIndeterminate)
                UpdateProgress.Value = Math.Max(0, Math.Min(100, updates.Progress * 100));
        }
        else
        {
            UpdateProgress.Visibility = Visibility.Collapsed;
        }

        RestartUpdateButton.Visibility = updates.UpdateReady ? Visibility.Visible : Visibility.Collapsed;
        // Restart shows once an update is ready, but it is disabled while another check is still
        // running.
        RestartUpdateButton.IsEnabled = updates.UpdateReady && !updates.IsChecking;
    }

    void BindAbout()
    {
        StorePathText.Text = VaultPaths.StoreFile;
        AboutLogText.Text = VaultPaths.DirectoryPath;
        var setting = CrashDumpPolicy.HoldsProcessMemory;
        // The warning is shown only when the crash-dump policy holds process memory. A missing
        // warning text becomes an empty string.
        CrashDumpText.Visibility = setting ? Visibility.Visible : Visibility.Collapsed;
        if (setting)
            CrashDumpText.Text = CrashDumpPolicy.WarningText ?? "";
    }

    void Theme_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores programmatic changes, and any item that is not a tagged RadioButton.
        if (_suppress || ThemeChoice.SelectedItem is not RadioButton { Tag: string tag })
            return;
        // Any tag other than "light" means dark.
        var theme = tag == "light" ? AppThemeKind.Light : AppThemeKind.Dark;
        // Selecting the theme already in effect does nothing, so it is not applied twice.
        if (theme == AppThemeSettings.Default.Resolved())
            return;
        App.Current.SetUiTheme(theme);
        // Rebinds so the selection matches the theme that is now resolved.
        BindTheme();
    }

    void Lock_Click(object sender, RoutedEventArgs e) => Vault.Lock();

    void BindSiteBrowser()
    {
        var pref = SitePaneBrowserSettings.Default.Preference();
        // Chrome is index 1 and Edge index 2. Every other preference, the default included,
        // selects index 0.
        SiteBrowserCombo.SelectedIndex = pref switch
        {
            SitePaneBrowser.Chrome => 1,
            SitePaneBrowser.Edge => 2,
            _ => 0,
        };
        // Looks for the browser the preference resolves to. With none found, the row explains that
        // nothing supported is installed.
        var found = BrowserLauncher.FindInstalledBrowser(pref);
        // Names the exe actually found, so whether the preference took can be seen here.
        SiteBrowserRow.Description = found is null
            ? "No supported browser found. Install Edge or Chrome to open MelveLia from here."
            : "Uses your default profile, so you stay signed in. Now: "
                + SitePaneBrowserSettings.Label(pref, found) + "\n" + found;
    }

    void SiteBrowser_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress || SiteBrowserCombo.SelectedItem is not RadioButton { Tag: string tag })
            return;

        try
        {
            // The tag is parsed into a preference. On success the refresh rebinds the row with the
            // browser that is now found, and any failure shows its message.
            SitePaneBrowserSettings.Default.SetPreference(SitePaneBrowserSettings.Parse(tag));
            ErrorText.Visibility = Visibility.Collapsed;
            Refresh();
        }
        catch (Exception exception)
        {
            ShowError(exception.Message);
        }
    }

    /// Parallel to the ComboBox items by index, so a selection can be mapped back without the rows
    /// having to carry anything and without parsing a Content string.
    readonly List<LinkBrowserChoice> _linkChoices = new();

    void BindLinkBrowser()
    {
        _linkChoices.Clear();
        // Both lists are cleared and rebuilt together, so index n always means the same choice in
        // each. This runs only inside Refresh, so the selection changes caused by clearing reach a
        // handler that returns early.
        LinkBrowserCombo.Items.Clear();

        // Windows default is always entry 0.
        _linkChoices.Add(LinkBrowserChoice.Default);
        LinkBrowserCombo.Items.Add("Windows default browser");

        // Only Edge and Chrome are listed, and only if installed, with one entry per profile.
        foreach (var browser in new[] { LinkBrowser.Edge, LinkBrowser.Chrome })
        {
            if (LinkOpener.Find(browser) is null) continue;
            foreach (var profile in LinkOpener.Profiles(browser))
            {
                _linkChoices.Add(new LinkBrowserChoice(browser, profile.Directory));
                LinkBrowserCombo.Items.Add(browser + ": " + profile.Name);
            }
        }

        // A stale selection is kept rather than reset, so pointing at a profile on another machine is
        // survivable. Grafting it on the end also keeps SelectedIndex in step with _linkChoices.
        var wanted = LinkOpener.Settings.Choice();
        var at = _linkChoices.IndexOf(wanted);
        if (at < 0)
        {
            _linkChoices.Add(wanted);
            // A missing profile directory is labelled "last used profile", and the whole entry is
            // marked "(not found)".
            LinkBrowserCombo.Items.Add(wanted.Browser + ": " + (wanted.ProfileDirectory ?? "last used profile") + " (not found)");
            at = _linkChoices.Count - 1;
        }
        LinkBrowserCombo.SelectedIndex = at;

        // The plan is used only for BrowserExe: a chosen browser that resolves to no program gets
        // the fallback wording.
        var plan = OpenLink.Plan("https://example.com/", wanted, LinkOpener.Find, LinkOpener.Profiles);
        LinkBrowserRow.Description = wanted.Browser != LinkBrowser.Default && plan.BrowserExe is null
            ? "That browser is not installed, so links open in the Windows default browser."
            : "Once the web app is set to send links to MelveLia for Windows.";
    }

    void LinkBrowser_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress)
            return;
        // Rejects an index outside _linkChoices, such as -1 while the combo is empty or cleared.
        var at = LinkBrowserCombo.SelectedIndex;
        if (at < 0 || at >= _linkChoices.Count)
            return;

        try
        {
            // The choice is read from the parallel list, not from the item text.
            LinkOpener.Settings.Set(_linkChoices[at]);
            ErrorText.Visibility = Visibility.Collapsed;
            Refresh();
        }
        catch (Exception exception)
        {
            ShowError(exception.Message);
        }
    }

    void TryLink_Click(object sender, RoutedEventArgs e)
    {
        // Opens the resolved origin's root through the chosen link browser and reports only a
        // failed open.
        var url = SiteOriginSettings.Default.ResolvedOrigin() + "/";
        if (!LinkOpener.Open(url))
            ShowError("Could not open a browser.");
    }

    void BindOrigin(string origin)
    {
        var index = -1;
        // Case-insensitive search, and the last match wins when two items share the origin.
        for (var it = 0; it < OriginCombo.Items.Count; it++)
            if (OriginCombo.Items[it] is ChooserOption { Tag: string tag } && string.Equals(tag, origin, StringComparison.OrdinalIgnoreCase))
                index = it;
        // An origin with no option yet is appended as a new option. It then stays in the combo, so
        // later binds find it instead of adding it again.
        if (index < 0)
        {
            OriginCombo.Items.Add(new ChooserOption { Label = SiteOrigin.Label(origin), Tag = origin });
            index = OriginCombo.Items.Count - 1;
        }
        OriginCombo.SelectedIndex = index;
        OriginRow.Description = "What Open MelveLia, sync and updates talk to.\n" + origin;
    }

    void Origin_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores programmatic changes, and any item that is not a ChooserOption with a string
        // tag.
        if (_suppress || OriginCombo.SelectedItem is not ChooserOption { Tag: string tag })
            return;

        try
        {
            // Saves the origin as an override. A failure shows its message, and the refresh and
            // the new requests below do not happen.
            SiteOriginSettings.Default.SetOverride(tag);
            ErrorText.Visibility = Visibility.Collapsed;
            Refresh();
            // Reminders and updates are asked again for the new origin.
            App.Current.Reminders?.RefreshNow();
            App.Current.Updates?.CheckNow();
        }
        catch (Exception exception)
        {
            ShowError(exception.Message);
        }
    }

    /// <summary>
    /// Fixed labels for 0, 1, 60, 120 and 240. Any other value reads as minutes, so 30 gives "30
    /// minutes" and 0 gives "Never".
    /// </summary>
    static string IdleLabel(int minutes) => minutes switch
    {
        0 => "Never",
        1 => "1 minute",
        60 => "1 hour",
        120 => "2 hours",
        240 => "4 hours",
        _ => minutes + " minutes",
    };

    void BindAutoLock()
    {
        var settings = AutoLockSettings.Default;
        // A saved value that is not among the choices selects the 10-minute entry. If 10 is not a
        // choice either, the index is -1 and nothing is selected.
        var at = Array.IndexOf(AutoLockSettings.IdleChoices, settings.IdleMinutes);
        IdleLockCombo.SelectedIndex = at >= 0 ? at : Array.IndexOf(AutoLockSettings.IdleChoices, 10);
        LockOnHideBox.IsOn = settings.LockOnHide;
        // The tray switch is bound alongside the lock settings.
        RefreshTrayIcons();
    }

    void RefreshTrayIcons()
    {
        var separate = TraySettings.Default.SeparateIcons;
        SeparateTrayIconsBox.IsOn = separate;
        ShowTrayIconHint(separate);
    }

    void ShowTrayIconHint(bool separate)
    {
        // Hint text, hint panel and settings button appear only with separate icons on.
        SeparateTrayIconsHint.Text = separate
            ? "Windows decides which tray icons sit on the taskbar. A new one usually starts behind "
              + "the arrow, so you may need to drag it out or turn it on here."
            : "";
        var visibility = separate ? Visibility.Visible : Visibility.Collapsed;
        TrayIconsHintPanel.Visibility = visibility;
        TrayIconSettingsButton.Visibility = visibility;
    }

    void SeparateTrayIcons_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppress)
            return;
        // Captured before the save, so the hint shown afterwards matches the value that was saved.
        var separate = SeparateTrayIconsBox.IsOn;
        try
        {
            TraySettings.Default.Save(separate);
        }
        catch (Exception exception)
        {
            _suppress = true;
            // On failure, the switch is set back from the stored setting under _suppress, so it
            // shows what is really saved.
            SeparateTrayIconsBox.IsOn = TraySettings.Default.SeparateIcons;
            _suppress = false;
            ShowError(exception.Message);
            return;
        }

        ShowTrayIconHint(separate);
        // Lets the tray pick up the new setting.
        App.Current.ApplyTraySettings();
    }

    /// Opens the taskbar settings and watches for the new icons, reporting anything Windows refuses.
    void TrayIconSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // ms-settings:taskbar is a URI, not an executable, so it needs UseShellExecute for the
            // shell to open it. A failure to open returns quietly, without starting the guide.
            Process.Start(new ProcessStartInfo("ms-settings:taskbar") { UseShellExecute = true });
        }
        catch (Exception)
        {
            return;
        }
        // The queue is captured so the guide's callback, from whatever thread it runs on, posts
        // its message back to the UI thread.
        var queue = DispatcherQueue;
        TraySwitchGuide.Start(Environment.ProcessPath, App.Current.TrayIconIds(),
            message => queue.TryEnqueue(() => ShowTrayIconBlocked(message)));
    }

    /// Shows what the guide reports, while separate icons are on.
    void ShowTrayIconBlocked(string message)
    {
        // A message that arrives after separate icons were turned off is dropped, so the collapsed
        // hint does not come back.
        if (!SeparateTrayIconsBox.IsOn)
            return;
        SeparateTrayIconsHint.Text = message;
        TrayIconsHintPanel.Visibility = Visibility.Visible;
    }

    void AutoLock_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Both the idle combo and the lock-on-hide switch lead to SaveAutoLock, which always saves
        // both values together.
        if (_suppress)
            return;
        SaveAutoLock();
    }

    void AutoLockBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppress)
            return;
        SaveAutoLock();
    }

    void SaveAutoLock()
    {
        var at = IdleLockCombo.SelectedIndex;
        // An index outside IdleChoices saves 10 minutes. For example, -1 with nothing selected
        // gives 10.
        var minutes = at >= 0 && at < AutoLockSettings.IdleChoices.Length
            ? AutoLockSettings.IdleChoices[at]
            : 10;
        try
        {
            // Idle minutes and lock-on-hide are saved in one call. A failure is shown, and the
            // controls are left as the user set them.
            AutoLockSettings.Default.Save(minutes, LockOnHideBox.IsOn);
            ErrorText.Visibility = Visibility.Collapsed;
        }
        catch (Exception exception)
        {
            ShowError(exception.Message);
        }
    }

    void BindAutoStart()
    {
        AutoStartState state;
        try
        {
            // A registry read that throws is treated as Off, so the page still shows.
            state = AutoStartRegistry.Read();
        }
        catch (Exception)
        {
            state = AutoStartState.Off;
        }
        // The three registry states map onto the snapshot's startup state, and any state other
        // than the two named ones counts as Off.
        _startup = state switch
        {
            AutoStartState.Enabled => StartupState.On,
            AutoStartState.DisabledByWindows => StartupState.BlockedByWindows,
            _ => StartupState.Off,
        };
        // The switch is on only when the entry is enabled. Disabled by Windows shows as off, with
        // the status below explaining why.
        AutoStartBox.IsOn = state == AutoStartState.Enabled;
        // Said rather than hidden, so a startup Windows skips does not look like a switch that is off.
        AutoStartStatusText.Text = state == AutoStartState.DisabledByWindows
            ? "Windows is set to skip MelveLia at startup, so it will not start until you turn this "
              + "back on here or in Task Manager under Startup apps."
            : "";
        AutoStartStatusText.Visibility = state == AutoStartState.DisabledByWindows
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    void BindDesktopShortcut()
    {
        var target = Environment.ProcessPath;
        bool exists;
        try
        {
            // Counts as present only when the desktop shortcut exists and IsOurs accepts it for
            // this program's path. An unknown program path or any error reads as absent.
            exists = !string.IsNullOrEmpty(target) && DesktopShortcut.IsOurs(DesktopShortcut.DefaultPath, target);
        }
        catch (Exception) { exists = false; }
        DesktopShortcutBox.IsOn = exists;
        DesktopShortcutStatusText.Visibility = Visibility.Collapsed;
    }

    void DesktopShortcut_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppress)
            return;
        var target = Environment.ProcessPath;
        try
        {
            if (string.IsNullOrEmpty(target)) throw new InvalidOperationException("MelveLia could not find its own program file.");
            // The icon comes from StableIcoPath when it gives one, and otherwise from the program
            // itself.
            if (DesktopShortcutBox.IsOn) DesktopShortcut.Create(DesktopShortcut.DefaultPath, target, NativeIcon.StableIcoPath() ?? target);
            else DesktopShortcut.Remove(DesktopShortcut.DefaultPath, target);
            DesktopShortcutStatusText.Visibility = Visibility.Collapsed;
        }
        catch (Exception exception)
        {
            // On failure, rebinds from disk under _suppress, so the switch shows whether the
            // shortcut exists, and the error stays visible in the row.
            _suppress = true;
            BindDesktopShortcut();
            _suppress = false;
            DesktopShortcutStatusText.Text = exception.Message;
            DesktopShortcutStatusText.Visibility = Visibility.Visible;
        }
    }

    void BindPwaConsent()
    {
        // Only one sentence in this row varies. It is chosen from what can be read on this PC.
        PwaConsentRow.Title = "Reminders open in the MelveLia app";
        PwaConsentRow.Description =
            "When MelveLia is installed as an app, a tapped reminder opens in that window rather than a "
            + "new browser one. Edge asks once before it will, and “Remember this choice” is off by "
            + "default. If you chose “Don’t allow”, taps go nowhere and nothing says so: uninstall "
            + "MelveLia from Edge’s app list and install it again to be asked afresh.";
        string word;
        try
        {
            // Checks the browser that Open MelveLia resolves to. Any browser other than Edge gets
            // the Chrome sentence, and Edge does not ask.
            var browser = SitePaneBrowserSettings.DescribeExe(BrowserLauncher.FindInstalledBrowser());
            // Chosen in order: not Edge, no installed app for the production origin, notice
            // already accepted, and otherwise a word that it will be explained on the next tap.
            if (browser != "Edge")
                word =
                    "Open MelveLia is set to use Chrome on this PC and the installed app is an Edge one, "
                    + "so reminders open in a Chrome window and Edge does not ask anything.";
            else if (InstalledSiteApp.FindAumid(SiteOrigin.Production) is null)
                word =
                    "MelveLia is not installed as an app on this PC, so reminders open in a browser window "
                    + "and Edge does not ask anything.";
            else if (PwaConsentSettings.Default.NoticeAccepted)
                word =
                    "MelveLia has explained this prompt on this PC. Edge’s own answer is kept by Edge, "
                    + "and cannot be read back from here.";
            else word = "You will see this explained the next time you tap a reminder, just before Edge asks.";
        }
        catch (Exception)
        {
            // Any failure in these checks leaves the status empty, and the empty text is collapsed
            // below.
            word = "";
        }
        PwaConsentStatusText.Text = word;
        PwaConsentStatusText.Visibility = word.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    async void AutoStart_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppress)
            return;
        var on = AutoStartBox.IsOn;
        // Put it back first: the switch only turns when the registry does. The next Refresh re-reads
        // it, so if this all fails the screen and the registry still agree.
        _suppress = true;
        AutoStartBox.IsOn = !on;
        _suppress = false;

        string? failure = null;
        try
        {
            // Turning it off is confirmed first; turning it on is not.
            if (!on && await VaultDialogs.ConfirmAutoStartOffAsync(XamlRoot) is false)
                return;

            // Enable and Disable change the registry itself. The switch catches up when
            // BindAutoStart re-reads it in finally.
            if (on) AutoStartRegistry.Enable();
            else AutoStartRegistry.Disable();
            // Records that the user has made this choice.
            AutoStartSettings.Default.Save(true);
        }
        catch (Exception exception)
        {
            // The failure is kept for finally, which rebinds before it shows anything.
            failure = exception.Message;
        }
        finally
        {
            _suppress = true;
            // Runs on every path, including a declined confirmation that returns early. The switch
            // always ends at the registry's real state, and a success clears any earlier error.
            BindAutoStart();
            _suppress = false;
            if (failure is not null) ShowError(failure);
            else ErrorText.Visibility = Visibility.Collapsed;
        }
    }

    void BindHello()
    {
        var status = Vault.KeystoreStatus;
        // The switch shows what was asked for. The status below explains what actually protects
        // the key.
        HelloBox.IsOn = status.HelloRequested;
        // Checked in order: Hello unsupported, vault locked, vault busy, and otherwise enabled.
        // Only the first two and the last set the status text.
        if (!status.HelloSupported)
        {
            HelloBox.IsEnabled = false;
            HelloStatusText.Text = WithoutHelloLine(status);
            return;
        }
        // The device key is what opens the rest of the vault, so it cannot change without it.
        if (!Vault.Unlocked)
        {
            HelloBox.IsEnabled = false;
            HelloStatusText.Text = status.DeviceKeyStranded
                ? "The Windows Hello credential MelveLia used is gone (a PIN change or a Hello reset "
                    + "removes it), and this PC's copy of the Secret Key is wrapped to it, so nothing "
                    + "can open it now. The next unlock will ask for the Secret Key from your emergency "
                    + "kit. Unlock with the kit and this setting can be turned off and on again to "
                    + "protect the new copy."
                : "Unlock the vault to change this.";
            return;
        }
        // While busy, the switch is only disabled. The status keeps whatever it last said, such as
        // Hello_Changed's waiting text.
        if (Vault.Busy)
        {
            HelloBox.IsEnabled = false;
            return;
        }
        HelloBox.IsEnabled = true;
        HelloStatusText.Text = HelloLine(status);
    }

    /// Follows what protects the key on disk, not only what was asked for.
    static string WithoutHelloLine(DeviceKeystoreStatus status) => status.OnDisk switch
    {
        DeviceWrapKind.Hello => "Windows Hello is no longer set up on this PC, and this PC's copy of the Secret Key "
            + "is wrapped to it, so nothing can open it now. The next unlock will ask for the Secret Key from "
            + "your emergency kit, and this PC will keep its copy under your Windows account from then on.",
        DeviceWrapKind.None => "Windows Hello is not set up on this PC. This PC keeps no copy of the Secret Key "
            + "either, so every unlock asks for the one from your emergency kit.",
        _ => status.HelloRequested
            ? "Windows Hello is no longer set up on this PC, so there is nothing for this to use. The "
              + "Secret Key here is wrapped to your Windows account instead, and unlocking is unaffected."
            : "Windows Hello is not set up on this PC. The Secret Key stays wrapped to your Windows account.",
    };

    static string HelloLine(DeviceKeystoreStatus status)
    {
        // A stranded credential overrides every other state, whether or not Hello was asked for.
        if (status.DeviceKeyStranded)
            return "The Windows Hello credential MelveLia used is gone (a PIN change or a Hello reset removes "
                + "it), and this PC's copy of the Secret Key is wrapped to it, so nothing can open it now. The "
                + "next unlock will ask for the Secret Key from your emergency kit. Turning this off and then "
                + "on again, now, re-protects this PC's copy with a new credential.";
        // With Hello asked for, each way the key can be stored on disk gets its own line. A kind
        // not named falls to the unreadable-file line.
        if (status.HelloRequested)
            return status.OnDisk switch
            {
                DeviceWrapKind.Hello => "Wrapped to Windows Hello. Every unlock asks for the gesture as well as the passphrase.",
                DeviceWrapKind.Dpapi => "Windows Hello is on, but this PC's copy of the Secret Key is wrapped to your "
                    + "Windows account, so anything running as you can unwrap it. That is what a Hello reset and the "
                    + "recovery after it leave behind. Turn this off and then on again to put it back under Hello.",
                DeviceWrapKind.None => "This PC keeps no copy of the Secret Key, so there is nothing for Windows Hello "
                    + "to protect and every unlock asks for the one from your emergency kit. Turn this off and then on "
                    + "again to save a copy under Hello.",
                _ => "There is a Secret Key file on this PC that MelveLia cannot make sense of, "
                    + "so it cannot say what protects it. Turn this off and then on again to rewrite it under Windows Hello.",
            };
        // With Hello not asked for, Unknown has its own line. Any other kind not named reads as
        // wrapped to the Windows account.
        return status.OnDisk switch
        {
            DeviceWrapKind.Hello => "This is off, but this PC's copy of the Secret Key is still wrapped to Windows Hello, "
                + "so unlocking still asks for the gesture. Turn this on and then off again to move it back to your Windows account.",
            DeviceWrapKind.None => "This PC keeps no copy of the Secret Key, so every unlock asks for the one from your "
                + "emergency kit.",
            DeviceWrapKind.Unknown => "There is a Secret Key file on this PC that MelveLia cannot make sense of, so it cannot "
                + "say what protects it. Turning this on rewrites it under Windows Hello.",
            _ => "Wrapped to your Windows account, so anything running as you can unwrap it.",
        };
    }

    async void Hello_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppress)
            return;
        // Put it back first: the switch only turns when the vault does. BindHello re-reads the real
        // state on every pass, so if this all fails the screen and the files still agree.
        bool on = HelloBox.IsOn;
        _suppress = true;
        HelloBox.IsOn = !on;
        _suppress = false;
        // Disabled while the change runs. BindHello in finally decides whether it comes back.
        HelloBox.IsEnabled = false;

        string? failure = null;
        try
        {
            // Only turning Hello on asks for confirmation. A refusal returns, and finally still
            // puts the switch back from the vault's state.
            if (on && await VaultDialogs.ConfirmWindowsHelloAsync(XamlRoot, Vault) is false)
                return;
            HelloStatusText.Text = on ? "Waiting for Windows Hello…" : "Moving the Secret Key back to your Windows account…";
            // Returns a failure message, or null on success.
            failure = await Vault.SetWindowsHelloAsync(on);
        }
        catch (Exception exception)
        {
            failure = exception.Message;
        }
        finally
        {
            _suppress = true;
            BindHello();
            _suppress = false;
            if (failure is not null)
            {
                ShowError(failure);
                // Also written to the Hello status, after BindHello has just replaced that text,
                // so the reason stays next to the switch.
                HelloStatusText.Text = failure;
            }
            else
            {
                ErrorText.Visibility = Visibility.Collapsed;
            }
        }
    }

    void AutoType_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppress)
            return;
        // Both Auto-Type switches lead here with null, so the saved chord is kept and only the
        // switches change.
        SaveAutoType(null);
    }

    /// Releases the hotkey while a new one is recorded, so the current chord can be chosen again.
    void ShortcutRecording_Started()
    {
        try
        {
            // A service that is already disposed is ignored, so recording can still start.
            App.Current.AutoType?.PauseHotkey();
        }
        catch (ObjectDisposedException)
        {
        }
        ShortcutRow.Description = "Press the new keys now. Escape cancels.";
    }

    /// Escape, or losing focus: the saved hotkey is taken back.
    void ShortcutRecording_Cancelled(string? message)
    {
        try
        {
            // Applies the saved settings again, which takes back the hotkey that was paused when
            // recording started.
            App.Current.AutoType?.Apply();
        }
        catch (ObjectDisposedException)
        {
        }
        // A cancel that brings a message shows it. Otherwise the default description returns.
        ShortcutRow.Description = message ?? ShortcutDescription;
    }

    void ResetShortcut_Click(object sender, RoutedEventArgs e)
        => SaveAutoType(AutoTypeHotkey.Default);

    /// chord == null keeps whichever chord is currently saved, which is what the two toggles mean:
    /// switching Auto-Type off does not throw the shortcut away.
    void SaveAutoType(AutoTypeHotkey? chord)
    {
        var enabled = AutoTypeEnabledBox.IsOn;
        try
        {
            // Saves through the running service's settings when there is one, so Apply below sees
            // the new values. Otherwise the defaults object is used.
            var settings = App.Current.AutoType?.Settings ?? AutoTypeSettings.Default;
            chord ??= settings.ResolvedHotkey();
            // The chord is stored as its display text, together with both switches.
            settings.Save(enabled, chord.Display, PressEnterBox.IsOn);
            // Applies the saved settings to the running service.
            App.Current.AutoType?.Apply();
            ErrorText.Visibility = Visibility.Collapsed;
            _suppress = true;
            // Rebinds under _suppress, so switching the recorder's chord and the toggles back to
            // saved values does not save again.
            BindAutoType();
            _suppress = false;
        }
        catch (Exception exception)
        {
            App.Current.AutoType?.Apply(); // Restore the last running state if this mode cannot continue.
            ShowError(exception.Message);
        }
    }

    void SaveExtensionId_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Splits on CR and LF and drops empty entries, so blank lines and CRLF pairs never
            // become empty ids.
            var ids = ExtensionIdBox.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
            NativeHostManifest.WriteAllowedOriginsFile(VaultPaths.NativeHostAllowedOriginsFile, ids);
            // The allowed-origins file is written before registration. A false return is reported
            // with its own message, and the page is not rebound.
            if (!NativeHostRegistration.RegisterCurrentUser(null))
            {
                ShowError("Could not write HKCU native-messaging manifests. Is melvelia-proxy.exe next to MelveLia.App.exe?");
                return;
            }
            ErrorText.Visibility = Visibility.Collapsed;
            BindNativeHost();
        }
        catch (Exception exception)
        {
            ShowError(exception.Message);
        }
    }

    async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        var updates = App.Current.Updates;
        if (updates is null)
            return;
        // Disabled until the check ends. Refresh re-enables it from IsChecking.
        CheckUpdateButton.IsEnabled = false;
        try
        {
            await updates.CheckNowAsync();
        }
        catch (Exception exception)
        {
            ShowError(exception.Message);
        }
        // Refreshes after success or failure, so status and progress follow the checker's final
        // state.
        Refresh();
    }

    void RestartUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Quits once the update has started applying, so the new build starts straight away.
        if (App.Current.Updates?.TryStartApply() == true)
            App.Current.RequestQuit();
    }

    async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // The same button cancels a browser sign-in that is still waiting.
        if (Vault.CanCancelConnect)
        {
            // A waiting sign-in is only cancelled here. The pane is refreshed by other means once
            // the wait ends.
            Vault.CancelConnectWait();
            return;
        }
        // After connecting, the vault's message is shown. A device link read is started for the
        // new account, the pane refreshes, and reminders are asked again.
        await Vault.ConnectMelveLiaAsync();
        ShowVaultMessage();
        ReadLinkAsync();
        Refresh();
        App.Current.Reminders?.RefreshNow();
    }

    async void Sync_Click(object sender, RoutedEventArgs e)
    {
        // The vault's result is reported through its Error text, then the pane refreshes.
        await Vault.SyncVaultAsync();
        ShowVaultMessage();
        Refresh();
    }

    async void ReplaceServer_Click(object sender, RoutedEventArgs e)
    {
        // Close is the default button, so Enter cancels rather than replacing the account's vault.
        var dlg = new ContentDialog
        {
            Title = "Replace server vault?",
            Content = "This uploads this PC's ciphertext and wrapped key, replacing whatever is on that "
                + "MelveLia account. The server still cannot decrypt. Use it when this PC is the source of truth.",
            PrimaryButtonText = "Replace server",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        // Only the primary button goes ahead. Closing, Escape and Cancel all return without
        // touching the server.
        if (await DestructiveDialog.Destructive(AppThemePalette.Themed(dlg, XamlRoot), ContentDialogButton.Primary).ShowAsync()
            != ContentDialogResult.Primary)
            return;

        await Vault.ReplaceServerVaultAsync();
        ShowVaultMessage();
        Refresh();
    }

    async void AdoptServer_Click(object sender, RoutedEventArgs e)
    {
        // The first of two dialogs only confirms. Credentials are asked for in a second one.
        var confirm = new ContentDialog
        {
            Title = "Adopt server vault?",
            Content = "This replaces the vault on this PC with the account copy. You need the vault passphrase and "
                + "emergency kit, not the MelveLia login. Local logins that were never uploaded will be lost.",
            PrimaryButtonText = "Continue",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        if (await DestructiveDialog.Destructive(AppThemePalette.Themed(confirm, XamlRoot), ContentDialogButton.Primary).ShowAsync()
            != ContentDialogResult.Primary)
            return;

        var passphraseBox = new PasswordBox { Header = "Vault passphrase", PasswordRevealMode = PasswordRevealMode.Hidden };
        var kitBox = new TextBox
        {
            Header = "Emergency kit",
            FontFamily = new FontFamily("Consolas"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 72,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
            MinWidth = 0,
        };
        // Hidden until the guard reports another program writing into the passphrase box.
        var foreignWrite = new TextBlock
        {
            Text = "Another program on this PC changed this box, so it was emptied. Type it again.",
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };
        if (Application.Current.Resources.TryGetValue("DangerBrush", out var danger) && danger is Brush dangerBrush)
            foreignWrite.Foreground = dangerBrush;
        // Another process writing into the passphrase box empties it and says so.
        var guard = new PasswordWriteGuard(passphraseBox);
        guard.Detected += (_, _) => foreignWrite.Visibility = Visibility.Visible;

        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = "Same passphrase and Secret Key as the device that first created this vault.",
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(passphraseBox);
        panel.Children.Add(kitBox);
        panel.Children.Add(foreignWrite);
        // Set by the recovery link, and read after the dialog closes to choose between the
        // recovery flow and adoption.
        var useCode = false;
        var recoveryLink = new HyperlinkButton { Content = "Lost them? Use a recovery code instead.", Padding = new Thickness(0) };
        panel.Children.Add(recoveryLink);

        var dialog = AppThemePalette.Themed(new ContentDialog
        {
            Title = "Unlock the account vault",
            Content = panel,
            PrimaryButtonText = "Adopt",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        }, XamlRoot);
        // Hiding the dialog ends the awaited ShowAsync. The code then sees useCode and takes the
        // recovery path whatever the result says.
        recoveryLink.Click += (_, _) =>
        {
            useCode = true;
            dialog.Hide();
        };
        var result = await dialog.ShowAsync();

        if (useCode)
        {
            // Empties both boxes before the recovery dialogs open, so the typed passphrase and kit
            // are not kept in them.
            guard.SetPassword("");
            kitBox.Text = "";
            // The recovery dialogs are given the vault's recovery steps as delegates, and the
            // dialog code calls them in its own order.
            await RecoveryDialogs.ForgotPassphraseAsync(XamlRoot, Vault.RecoverFromAccountAsync,
                () => Vault.RecoveryNewKit, Vault.CopyRecoveryKit, Vault.FinishAccountRecoveryAsync,
                Vault.CancelRecovery, () => Vault.RecoveryCounts);
            ShowVaultMessage();
            Refresh();
            return;
        }
        if (result != ContentDialogResult.Primary)
            return;

        // The vault is handed a callback that asks the user to confirm the counts before the local
        // vault is replaced.
        await Vault.AdoptServerVaultAsync(passphraseBox.Password, kitBox.Text,
            counts => VaultDialogs.ConfirmAdoptAsync(XamlRoot, counts));
        ShowVaultMessage();
        Refresh();
    }

    void Import_Click(object sender, RoutedEventArgs e)
    {
        // The import flow is owned by the vault, and this pane only shows its message afterwards.
        Vault.OpenImport();
        ShowVaultMessage();
    }

    /// <summary>
    /// Wrapped, so a failure outside the export's own catches still ends up in the export status.
    /// </summary>
    async void Export_Click(object sender, RoutedEventArgs e) => await ExportGuardedAsync(ExportKdbxAsync);

    async Task ExportKdbxAsync()
    {
        // Returns while another export runs or the vault is locked.
        if (_exporting || !Vault.Unlocked)
            return;
        // Clears the previous export sentence before starting.
        SayAboutExport("");

        // Checks the bundled export host first and names what is wrong, instead of attempting an
        // export that will fail anyway.
        var problem = KdbxBridge.ExportProblem();
        if (problem is not null)
        {
            SayAboutExport(problem);
            return;
        }

        KdbxExportSet set;
        // An InvalidOperationException while building the set ends the export without any message.
        try { set = await Vault.ExportSetAsync(); }
        catch (InvalidOperationException) { return; }
        // An empty set stops before the file picker. LeftOut explains what was excluded, when
        // anything was.
        if (set.Entries.Count == 0)
        {
            SayAboutExport(set.LeftOut() ?? "There is nothing in this vault to export.");
            return;
        }

        var file = await PickExportFileAsync("KeePass database", ".kdbx");
        if (file is null)
            return;

        var passphrase = await ExportDialogs.AskForPassphraseAsync(XamlRoot, set.Contents(), file.Name);
        if (passphrase is null)
        {
            SayAboutExport("Export cancelled. Nothing was written.");
            return;
        }
        // The vault can lock while a dialog is open, so the check is repeated before anything
        // starts.
        if (!Vault.Unlocked) return;

        // Setting _exporting and refreshing disables import and every export button for the whole
        // run.
        _exporting = true;
        Refresh();
        try
        {
            ShowExportProgress(ExportProgress.Preparing());
            var readFile = await Vault.ExportFileReaderAsync(set);
            var result = await KdbxBridge.ExportAsync(new KdbxCreateRequest(passphrase, "MelveLia"),
                set.Entries, ShowExportProgress, readFile);
            // A lock during the run leaves nothing that may be written.
            if (!Vault.Unlocked)
            {
                SayAboutExport("The vault locked, so nothing was written.");
                return;
            }
            // The file is written only after the unlock check above, so a lock during the build
            // writes nothing.
            ShowExportProgress(ExportProgress.Writing(file.Name));
            await FileIO.WriteBytesAsync(file, result.File);
            SayAboutExport(Said(result, set, file.Name));
        }
        catch (ExportFailedException failure) { SayAboutExport(failure.Message); }
        catch (KdbxHostException failure) { SayAboutExport(failure.Message + " Nothing was written."); }
        catch (OperationCanceledException) { SayAboutExport("Export cancelled. Nothing was written."); }
        catch (Exception failure) { SayAboutExport("The file was built but could not be saved: " + failure.Message); }
        finally
        {
            // Runs on every path, so the buttons return and the progress panel hides even after a
            // failure.
            _exporting = false;
            ExportProgressPanel.Visibility = Visibility.Collapsed;
            Refresh();
        }
    }

    static string Said(KdbxExportResult result, KdbxExportSet set, string fileName)
    {
        // A missing attachment changes this sentence: the file is written either way, but it would
        // be wrong to say it was written in full.
        var entries = result.Entries == set.Entries.Count ? set.Contents() : result.Entries + " entries";
        var message = ExportPassphrase.WhatTheFileIs(entries, fileName);
        var wrapping = ExportPassphrase.ProtectedWith(result.Protection());
        // Protection wording is added only when there is some. Each further note goes on its own
        // line.
        if (wrapping is { Length: > 0 })
            message += " " + wrapping;
        if (set.LeftOut() is { } left)
            message += "\n" + left;
        if (result.FilesLeftOutLine() is { } filesLeft)
            message += "\n" + filesLeft;
        if (set.InKeePassXC() is { } echo)
            message += "\n" + echo;
        foreach (var warning in result.Warnings)
            message += "\n" + warning;
        return message;
    }

    async void ExportCsv_Click(object sender, RoutedEventArgs e) => await ExportGuardedAsync(ExportCsvAsync);

    async Task ExportCsvAsync()
    {
        // Returns while another export runs or the vault is locked.
        if (_exporting || !Vault.Unlocked)
            return;
        SayAboutExport("");

        CsvExportSet set;
        try { set = await Vault.CsvExportSetAsync(); }
        catch (InvalidOperationException) { return; }
        // An empty set stops before anything is asked. LeftOut explains what was excluded.
        if (set.Rows == 0)
        {
            SayAboutExport(set.LeftOut() ?? "There is nothing in this vault to export.");
            return;
        }

        // The file holds every password in the clear, so it asks before the save dialog.
        if (!await PassphraseDialogs.ConfirmCsvExportAsync(XamlRoot, set.Contents(), Vault.ConfirmPassphraseAsync))
            return;

        // Starts the save dialog in Downloads. Cancelling, or a vault that locked meanwhile,
        // returns without writing.
        var file = await PickExportFileAsync("CSV file", ".csv", PickerLocationId.Downloads);
        if (file is null || !Vault.Unlocked)
            return;

        _exporting = true;
        Refresh();
        try
        {
            await FileIO.WriteBytesAsync(file, set.Bytes());
            var saved = CsvExportWords.Wrote(set, file.Name);
            // Any of these variables can be unset, and the null entries are passed to
            // InSyncedFolder as they are.
            var syncFolders = new[]
            {
                Environment.GetEnvironmentVariable("OneDrive"),
                Environment.GetEnvironmentVariable("OneDriveConsumer"),
                Environment.GetEnvironmentVariable("OneDriveCommercial"),
            };
            // A file saved under one of these folders gets an extra line telling the user to
            // delete it there as well.
            if (CsvExportWords.InSyncedFolder(file.Path, syncFolders))
                saved += "\nThat folder is synced by OneDrive, so the file is uploaded there too. Delete it from OneDrive as well.";
            SayAboutExport(saved);
        }
        catch (Exception failure)
        {
            SayAboutExport("The file could not be saved: " + failure.Message);
        }
        finally
        {
            // Clears the flag and refreshes on every path, so the export buttons come back.
            _exporting = false;
            Refresh();
        }
    }

    /// Runs an export so that a failure anywhere along the way is reported in the export's status
    /// text instead of escaping the click handler.
    async Task ExportGuardedAsync(Func<Task> export)
    {
        try
        {
            await export();
        }
        catch (Exception problem)
        {
            // Resets what the exports' own finally blocks reset. A throw before their try blocks,
            // such as while building the set, would otherwise leave _exporting set and the buttons
            // disabled.
            _exporting = false;
            ExportProgressPanel.Visibility = Visibility.Collapsed;
            Refresh();
            SayAboutExport("The export stopped: " + problem.Message + " Nothing was written.");
        }
    }

    async Task<StorageFile?> PickExportFileAsync(string kind, String extension, PickerLocationId start = PickerLocationId.DocumentsLibrary)
    {
        try
        {
            // The suggested name is "MelveLia-" followed by today's date in yyyy-MM-dd form.
            var picker = new FileSavePicker
            {
                SuggestedStartLocation = start,
                SuggestedFileName = "MelveLia-" + DateTimeOffset.Now.ToString("yyyy-MM-dd"),
            };
            picker.FileTypeChoices.Add(kind, new List<string> { extension });
            var window = App.Current.MainWindowHandle();
            // In a desktop app the picker needs an owner window. A zero handle skips that, and the
            // picker is tried anyway.
            if (window != nint.Zero)
                InitializeWithWindow.Initialize(picker, window);
            return await picker.PickSaveFileAsync();
        }
        catch (Exception problem)
        {
            // Null stands for both a cancelled picker and one that failed. Only a failure sets a
            // message.
            SayAboutExport("Could not open the save dialog: " + problem.Message);
            return null;
        }
    }

    void ShowExportProgress(ExportProgress progress)
    {
        // Progress can be reported from a background thread, and controls may only be touched on
        // the UI thread.
        if (!DispatcherQueue.HasThreadAccess)
        {
            // Ephemeral, and reported at the very end as well, so dropping an intermediate one is safe.
            DispatcherQueue.TryEnqueue(() => ShowExportProgress(progress));
            return;
        }
        ExportProgressPanel.Visibility = Visibility.Visible;
        ExportProgressHeadline.Text = progress.Headline;
        ExportProgressStatus.Text = progress.Status;
        ExportProgressBar.IsIndeterminate = !progress.IsDeterminate;
        // A determinate fraction is scaled to the bar's range. For example, 0.25 sets 25.
        if (progress.IsDeterminate)
            ExportProgressBar.Value = progress.Fraction * 100;
    }

    void SayAboutExport(string said)
    {
        // Stores the sentence, then rebinds the export area so the text and its visibility follow
        // at once.
        _exportSaid = said;
        BindExport();
    }

    async void DropReview_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no drops are pending any more.
        if (Vault.PendingDropCount is not { } count)
            return;
        DropReviewButton.IsEnabled = false;
        try
        {
            // Confirming hands the same count back to the vault. Declining tells the vault the
            // drops were refused.
            if (await VaultDialogs.ConfirmSyncDropsAsync(XamlRoot, count))
                await Vault.ConfirmDropsAsync(count);
            else
                Vault.DeclineDrops();
        }
        finally
        {
            // Reports and refreshes however the dialog ended, which also re-enables the button
            // through BindSync.
            ShowVaultMessage();
            Refresh();
        }
    }

    void BindChangePassphrase()
    {
        // Changing the passphrase needs an unlocked vault. The status line is shown only while it
        // is locked.
        ChangePassphraseButton.IsEnabled = Vault.Unlocked;
        ChangePassphraseStatusText.Visibility = Vault.Unlocked ? Visibility.Collapsed : Visibility.Visible;
    }

    void BindRecoveryCode()
    {
        // Whether a code is set decides both the button label and whether Remove is offered.
        var set = Vault.RecoveryCodeSet;
        RecoverySetUpLabel.Text = set ? "Replace" : "Set up";
        RecoverySetUpButton.IsEnabled = Vault.Unlocked;
        RecoveryRemoveButton.Visibility = set ? Visibility.Visible : Visibility.Collapsed;
        RecoveryRemoveButton.IsEnabled = Vault.Unlocked;
        RecoveryStatusText.Text = !Vault.Unlocked
            ? "Unlock the vault to manage it."
            : set ? "On. The code you saved opens this vault." : "Off.";
    }

    async void RecoverySetUp_Click(object sender, RoutedEventArgs e)
    {
        var replacing = Vault.RecoveryCodeSet;
        // BeginRecoveryCode returns the new code, or null, which stops before the button is
        // touched.
        var code = Vault.BeginRecoveryCode();
        if (code is null)
            return;
        RecoverySetUpButton.IsEnabled = false;
        try
        {
            // The dialog is given delegates to copy and confirm the code. The setup completes only
            // through ConfirmRecoveryCodeAsync.
            await RecoveryDialogs.SetUpAsync(XamlRoot, code, replacing,
                Vault.CopyRecoveryCode, Vault.ConfirmRecoveryCodeAsync);
        }
        finally
        {
            // Drops the pending code however the dialog closed.
            Vault.CancelRecoveryCode();
            ShowVaultMessage();
            Refresh();
        }
    }

    async void RecoveryRemove_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while the dialog is open. The refresh in finally restores it.
        RecoveryRemoveButton.IsEnabled = false;
        try
        {
            await RecoveryDialogs.RemoveAsync(XamlRoot, Vault.RemoveRecoveryCodeAsync);
        }
        finally
        {
            ShowVaultMessage();
            Refresh();
        }
    }

    async void ChangePassphrase_Click(object sender, RoutedEventArgs e)
    {
        // Returns at once when the vault is locked, since the button should already be disabled
        // then.
        if (!Vault.Unlocked)
            return;
        ChangePassphraseButton.IsEnabled = false;
        try
        {
            // The dialog is told whether sync is connected, and it calls the vault's
            // ChangePassphraseAsync itself.
            await PassphraseDialogs.AskForNewPassphraseAsync(XamlRoot, Vault.SyncConnected,
                Vault.ChangePassphraseAsync);
        }
        finally
        {
            ShowVaultMessage();
            Refresh();
        }
    }

    async void PassphraseChanged_Click(object sender, RoutedEventArgs e)
    {
        // Returns when the passphrase-changed state has already cleared.
        if (!Vault.PassphraseChangedElsewhere)
            return;
        PassphraseChangedButton.IsEnabled = false;
        try
        {
            await PassphraseDialogs.AskForChangedPassphraseAsync(XamlRoot, Vault.AdoptChangedPassphraseAsync);
        }
        finally
        {
            ShowVaultMessage();
            Refresh();
        }
    }

    async void HeldDeleteReview_Click(object sender, RoutedEventArgs e)
    {
        if (Vault.PendingDeleteCount is not { } count)
            return;
        HeldDeleteButton.IsEnabled = false;
        try
        {
            // Only Restore and Delete do anything. Any other choice leaves the held deletes as
            // they are.
            var choice = await VaultDialogs.ReviewHeldDeletesAsync(XamlRoot, count);
            switch (choice)
            {
                case HeldDeleteChoice.Restore:
                    await Vault.RestoreHeldDeletesAsync();
                    break;
                case HeldDeleteChoice.Delete:
                    await Vault.ConfirmHeldDeletesAsync(count);
                    break;
            }
        }
        finally
        {
            ShowVaultMessage();
            Refresh();
        }
    }

    void AccountCard_SizeChanged(object sender, SizeChangedEventArgs e)
        => ReflowAccountCard(e.NewSize.Width);

    /// The buttons can only be measured after they have arranged themselves, and they grow with their
    /// text, so the card is checked once more here.
    void AccountActions_SizeChanged(object sender, SizeChangedEventArgs e)
        => ReflowAccountCard(AccountGrid.ActualWidth);

    void ReflowAccountCard(double available)
    {
        // The current row shows whether the actions are stacked now, so the decision can hold its
        // state between calls.
        bool wasStacked = Grid.GetRow(AccountActions) == 1;
        // Only its stacked width, and only when stacked, because within a column it is wider than the
        // text and remembering that would leave a needless gap under every paragraph.
        _accountActionsWidth = SettingsRowLayout.RememberedActionWidth(
            _accountActionsWidth, AccountActions.DesiredSize.Width, wasStacked);
        bool stack = SettingsRowLayout.ShouldStack(
            SettingsRowLayout.AfterLeadingColumn(
                available, AccountGrid.ColumnDefinitions[0].ActualWidth, AccountGrid.ColumnSpacing),
            AccountGrid.ColumnDefinitions[1].MinWidth, AccountGrid.ColumnSpacing,
            _accountActionsWidth, wasStacked);
        // Nothing is touched when the decision does not change, so a resize that keeps the layout
        // does not set the grid properties again.
        if (stack == wasStacked) return;
        // Stacked, the actions move to row 1, column 1, spanning two columns, with a gap above and
        // left alignment. Side by side, they sit in row 0, column 2, aligned right.
        Grid.SetRow(AccountActions, stack ? 1 : 0);
        Grid.SetColumn(AccountActions, stack ? 1 : 2);
        Grid.SetColumnSpan(AccountActions, stack ? 2 : 1);
        Grid.SetColumnSpan(AccountTextPanel, stack ? 2 : 1);
        AccountActions.Margin = stack ? new Thickness(0, 10, 0, 0) : new Thickness(0);
        AccountActions.HorizontalAlignment = stack ? HorizontalAlignment.Left : HorizontalAlignment.Right;
    }

    async void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while the device link check runs, then re-enabled for the dialog.
        DisconnectButton.IsEnabled = false;
        // The browser is only mentioned when a device link exists.
        var linked = await DeviceLinks.AnyLinkedAsync();
        DisconnectButton.IsEnabled = true;
        var email = Vault.SyncAccountEmail;
        var dlg = new ContentDialog
        {
            Title = "Disconnect this PC?",
            Content = (string.IsNullOrWhiteSpace(email)
                  ? "This PC stops syncing with your MelveLia account."
                  : "This PC stops syncing with " + email + ".")
                + " Every login stays on this PC, your other devices keep theirs, and you can connect again later."
                + (linked
                  ? " Your browser goes back to ringing reminders here."
                  : ""),
            PrimaryButtonText = "Disconnect",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        if (await DestructiveDialog.Destructive(AppThemePalette.Themed(dlg, XamlRoot), ContentDialogButton.Primary).ShowAsync()
            != ContentDialogResult.Primary)
            return;

        DisconnectButton.IsEnabled = false;
        try
        {
            // The finally reports, refreshes and tells reminders, whether disconnecting succeeded
            // or threw.
            await Vault.DisconnectMelveLiaAsync();
        }
        finally
        {
            ShowVaultMessage();
            Refresh();
            // The reminder service has to hear about the sign-out too.
            App.Current.Reminders?.RefreshNow();
        }
    }

    void ShowVaultMessage()
    {
        // Shows the vault's error if it has one. Otherwise the page's error text is hidden, so a
        // successful action clears an earlier error.
        if (!string.IsNullOrEmpty(Vault.Error))
        {
            ShowError(Vault.Error);
        }
        else
        {
            ErrorText.Visibility = Visibility.Collapsed;
        }
    }

    void ShowError(string message)
    {
        // Only sets and shows the text. Other methods hide it again after a later success.
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
