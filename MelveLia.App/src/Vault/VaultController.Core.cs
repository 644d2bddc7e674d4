/*
 * Ties the vault to the pages. The constructor builds the keystore, vault, clipboard guard,
 * organize session, breach check and sync queue over the app's data folder. Pages read the public
 * properties, and each public action changes them and then calls Raise so the pages can redraw.
 * Work started off the UI thread, such as the breach check or pin migration, hands its results
 * back through ApplyIfUnlocked. The vault itself is changed through VaultWorkAsync, and background
 * syncs are serialized by SyncQueue, which also runs each one inside VaultWorkAsync.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveLia.App.Sync;
using MelveLia.Crypto;
using Microsoft.UI.Dispatching;

namespace MelveLia.App.Vault;

// The controller's core: the vault, keystore, clipboard and timers it holds, the state the
// pages bind to, the list and its filter, health and the breach check, and the queue that
// runs background syncs one at a time.
public sealed partial class VaultController
{
    private static readonly TimeSpan QuietPullInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan DestroyGateBudget = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan Dkp2KeyringTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan AccountKeyringTimeout = TimeSpan.FromSeconds(10);
    // Pushes smaller than this are not narrated on the sync strip.
    private const int NarratedPushFloor = 20;

    private readonly DispatcherQueue _ui;
    private readonly DeviceKeystore _keystore;
    private readonly PasswordVault _vault;
    private readonly ClipboardGuard _clipboard;
    /// <summary>
    /// A semaphore with a single slot, so only one holder proceeds at a time.
    /// </summary>
    private readonly SemaphoreSlim _work = new(1, 1);
    private readonly object _destroyGate = new();
    private readonly OrganizeSession _organize;
    private readonly SyncQueue _sync;
    private readonly BreachCheck _breach;
    private readonly Timer _quietPull;
    private readonly Timer _statusTick;
    /// <summary>
    /// Ids of refused files already reported, compared ordinally; SayRefusedFiles names only ids
    /// not yet in it.
    /// </summary>
    private readonly HashSet<string> _refusedSaid = new(StringComparer.Ordinal);

    private byte[]? _pendingSecretKey;
    private byte[]? _pendingRecovery;
    private SyncKeyring? _rewrapped;
    private RecoveredVault? _recovered;
    private AdoptCounts? _recoveryCounts;
    private CancellationTokenSource? _importPush;
    private CancellationTokenSource? _connectWait;
    private DateTimeOffset _lastAutoPull;
    private bool _autoSyncRunning;
    private bool _syncNotIncludedSaid;
    private bool _emailAsked;
    private string? _syncError;
    private bool _generatorWanted;
    private string? _notice;
    private AppView _returnFromSettings = AppView.List;
    private AppView _returnFromOrganize = AppView.List;
    private AppView _returnFromImport = AppView.List;
    private DuplicateReport? _duplicates;
    private FolderReport? _folderSuggestions;
    private IReadOnlyList<TitleFix>? _titleFixes;
    private IReadOnlyList<TitleNearMiss>? _titleNearMisses;
    private IReadOnlyList<KindFix>? _kindFixes;
    private IReadOnlyList<JunkItem>? _junk;
    private IReadOnlyList<WebsiteFieldFix>? _websiteFields;
    private IReadOnlyList<UnusedItem>? _unused;
    private UnusedThreshold? _unusedThreshold;
    private LastUsedStore? _lastUsed;

    public VaultController(DispatcherQueue ui)
    {
        _ui = ui;
        // The folder is made before the keystore, store file and breach-check file are set up on
        // it; CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(VaultPaths.DirectoryPath);
        _keystore = new DeviceKeystore(VaultPaths.DirectoryPath);
        _vault = new PasswordVault(VaultPaths.StoreFile, _keystore);
        _clipboard = new ClipboardGuard(ui);
        // The factory is called each time a skip store is wanted, so whether the vault is unlocked
        // at that moment decides between a store and null.
        _organize = new OrganizeSession(() => _vault.IsUnlocked ? new OrganizeSkipStore(VaultPaths.OrganizeSkipsFile, _vault) : null);
        // Each queued sync runs inside VaultWorkAsync, the same wrapper that vault saves go
        // through.
        _sync = new SyncQueue(ask => VaultWorkAsync(async () => { await RunBackgroundSyncAsync(ask).ConfigureAwait(false); return 0; }));
        _breach = new BreachCheck(Path.Combine(VaultPaths.DirectoryPath, "breach-check.txt"));
        // Created with no due time, so this timer does not fire until it is changed; its callback
        // runs on a pool thread and only queues QuietPullAsync onto the UI thread.
        _quietPull = new Timer(_ => _ui.TryEnqueue(() => _ = QuietPullAsync()));
        _statusTick = new Timer(_ => Raise());
        // Starting at PasswordsOff means that PasswordsSwitched(true) takes its "on" branch and
        // picks Unlock or Create, while an off switch leaves the view as it is.
        View = AppView.PasswordsOff;
        PasswordsSwitched(PasswordsAccess.IsOn);
    }

    /// <summary>Raised on the UI thread whenever anything below changes.</summary>
    public event EventHandler? StateChanged;

    /// <summary>Raised on the UI thread once a copy is on the clipboard.</summary>
    public event EventHandler<CopyNotice>? Copied;

    /// <summary>
    /// Write-only: assigning a notice here raises Copied with it.
    /// </summary>
    private CopyNotice CopiedUp { set => Copied?.Invoke(this, value); }

    public AppView View { get; private set; }
    public bool Busy { get; private set; }
    public string? Error { get; private set; }

    /// <summary>The status line. A new one drops the action the previous one offered.</summary>
    public string? Notice
    {
        get => _notice;
        // Because any new notice clears the action, code that offers an action must set
        // NoticeAction after setting Notice.
        private set { _notice = value; NoticeAction = null; }
    }

    public NoticeAction? NoticeAction { get; private set; }
    public string? Warning { get; private set; }
    public bool Unlocked => _vault.IsUnlocked;

    /// <summary>The live logins.</summary>
    public IReadOnlyList<LoginEntry> Entries { get; private set; } = [];

    /// <summary>Every live item, of every kind.</summary>
    public IReadOnlyList<LoginEntry> Items { get; private set; } = [];

    public IReadOnlyList<LoginEntry> BinEntries { get; private set; } = [];
    public IReadOnlyList<LoginEntry> FilteredEntries { get; private set; } = [];
    public VaultFilter Filter { get; private set; } = VaultFilter.All;
    public int MoreInAll { get; private set; }
    public int MoreInBin { get; private set; }
    public string? SelectedId { get; private set; }

    /// <summary>
    /// The id is looked up in the filtered list first, then in every live item, then in the bin; an
    /// id found in none of them gives null.
    /// </summary>
    public LoginEntry? Selected => SelectedId is not { } id ? null
        : FilteredEntries.FirstOrDefault(e => e.Id == id) ?? Items.FirstOrDefault(e => e.Id == id)
          ?? BinEntries.FirstOrDefault(e => e.Id == id);

    /// <summary>Counts each request to open an entry on its own page, so the page can tell a new one.</summary>
    public int OpenRequests { get; private set; }

    public LoginEntry? Editing { get; private set; }
    public bool IsNew { get; private set; }
    public bool IsCopy { get; private set; }
    public ImportProgress? ImportState { get; private set; }
    public string? SettingsTab { get; private set; }
    public VaultHealth.Report Health { get; private set; } = VaultHealth.Report.Empty;

    public bool KitConfirming { get; private set; }
    public bool KitSaved { get; private set; }
    public string? EmergencyKitText { get; private set; }
    public bool EnteringSecretKey { get; private set; }
    public bool NeedsTypedSecretKey { get; private set; }

    public bool SyncConnected => VaultSyncService.IsConnected;
    /// <summary>
    /// Signed out means not connected while the signed-out marker file exists; a marker left behind
    /// while connected does not count.
    /// </summary>
    public bool SyncSignedOut => !SyncConnected && File.Exists(VaultPaths.SignedOutFile);
    public bool SyncOriginAllowed => VaultSyncService.CanSyncOrigin();
    public bool SyncNotIncluded { get; private set; }
    public string? SyncAccountEmail => VaultSyncService.AccountEmail;
    public bool CanAttemptSync => SyncConnected && SyncOriginAllowed;
    public bool CanSyncNow => Unlocked && CanAttemptSync;
    /// <summary>
    /// Adopting is held back while an import push is in flight.
    /// </summary>
    public bool CanAdoptNow => CanAttemptSync && _importPush is null;
    public bool CanCancelImport => _importPush is not null;
    public bool CanCancelConnect => _connectWait is not null;
    public DateTimeOffset? ConnectEndedAt { get; private set; }
    public DateTimeOffset? LastSyncedAt { get; private set; }
    public int? PendingDropCount { get; private set; }
    public int? PendingDeleteCount { get; private set; }
    public bool PassphraseChangedElsewhere => _rewrapped is not null;

    public bool BreachCheckOn => _breach.On;
    public string? BreachStatus => _breach.Status;
    public DeviceKeystoreStatus KeystoreStatus => _keystore.Status(VaultPaths.SecretKeyFile);

    /// <summary>The vault as the keeper of this PC's local state, for the stores that sign theirs.</summary>
    public ILocalStateAuthenticator LocalState => _vault;

    // The open vault; null while locked.
    private PasswordVault? Vault => _vault.IsUnlocked ? _vault : null;

    /// <summary>The app's Passwords switch moved, or what it may offer did: the vault follows.</summary>
    public void PasswordsSwitched(bool on)
    {
        // Turning the switch off locks an open vault first; turning it on acts only from
        // PasswordsOff, and every other combination just raises.
        if (!on && View != AppView.PasswordsOff)
        {
            if (Unlocked) Lock();
            View = AppView.PasswordsOff;
        }
        else if (on && View == AppView.PasswordsOff)
        {
            // The typed secret key question is asked only of a vault that exists; a new vault goes
            // to Create.
            NeedsTypedSecretKey = _vault.Exists && _vault.NeedsTypedSecretKey();
            View = _vault.Exists ? AppView.Unlock : AppView.Create;
            if (View == AppView.Create) PrepareCreateKit();
        }
        Raise();
    }

    public void Select(string? id)
    {
        // Selecting the id already selected returns without raising.
        if (SelectedId == id) return;
        SelectedId = id;
        Raise();
    }

    /// <summary>Opens an entry on its own page, showing the list that holds it when the current one does not.</summary>
    public void OpenEntry(string id)
    {
        // Only live items and the bin are searched, so an id in neither ends with an error and
        // nothing changes.
        var hit = Items.FirstOrDefault(e => e.Id == id) ?? BinEntries.FirstOrDefault(e => e.Id == id);
        if (hit is null)
        {
            SetError("That item is not in the list.");
            return;
        }
        if (!FilteredEntries.Any(e => e.Id == id))
        {
            // The filter is changed only when the current one hides the entry: a deleted item gets
            // the bin, an archived one gets the Archive folder, and anything else gets All.
            Filter = hit.IsDeleted ? VaultFilter.Bin
                : VaultArchive.IsArchived(hit) ? new VaultFilter(VaultFilterKind.Folder, VaultArchive.Folder, "")
                : VaultFilter.All;
            Refilter();
        }
        // Organize and Settings cannot show an entry, so either one is left for the list.
        if (View is AppView.Organize or AppView.Settings) View = AppView.List;
        SelectedId = id;
        // The count goes up even when the same id is opened again, so the page can tell a repeat
        // request from a redraw.
        OpenRequests++;
        Raise();
    }

    public void ApplyFilter(VaultFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        Filter = filter;
        Refilter();
        Raise();
    }

    public Task SetFavoriteAsync(string id, bool favorite)
    {
        // Only live items can be favorited, and asking for the state an item already has does
        // nothing.
        var hit = Items.FirstOrDefault(e => e.Id == id);
        if (hit is null || hit.IsFavorite == favorite) return Task.CompletedTask;
        var tags = favorite ? ItemTags.With(hit.Tags, ItemTags.FavoriteTag) : ItemTags.Without(hit.Tags, ItemTags.FavoriteTag);
        // The edit carries both the changed item and the original, and the failure text depends on
        // the direction of the change.
        return EditTagsAsync([VaultChange.Edit(hit with { Tags = tags }, hit)],
            favorite ? "Could not add it to favorites: " : "Could not take it out of favorites: ", null);
    }

    /// <summary>Fetches the account's email address once, when it is not known yet.</summary>
    public void EnsureAccountEmail()
    {
        // The flag is set before the fetch starts, so calls made while it runs do not start
        // another.
        if (SyncAccountEmail is not null || !SyncConnected || _emailAsked) return;
        _emailAsked = true;
        _ = RefreshAccountEmailAsync();
    }

    private async Task RefreshAccountEmailAsync()
    {
        try { await VaultSyncService.RefreshAccountEmailAsync().ConfigureAwait(false); }
        catch (Exception) { _emailAsked = false; }
        Raise();
    }

    // --- health and breaches -----------------------------------------------------

    /// <summary>Switches the breach check; throws when the setting cannot be saved.</summary>
    public void SetBreachCheck(bool on)
    {
        // Save runs first, so if it throws nothing below runs and health stays as it was.
        _breach.Save(on);
        Health = AssessHealth(Entries, Items);
        Refilter();
        Raise();
        // The check of unseen passwords runs last, after the health and list already reflect the
        // new setting.
        CheckBreaches();
    }

    private VaultHealth.Report AssessHealth(IReadOnlyList<LoginEntry> live, IReadOnlyList<LoginEntry> items)
    {
        // With the check off, no breached set is passed to the health assessment.
        var breached = _breach.On ? _breach.Breached(live).Keys.ToHashSet(StringComparer.Ordinal) : null;
        return VaultHealth.Assess(live, items, breached, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), TimeZoneInfo.Local);
    }

    /// <summary>Asks the breach check about passwords it has not seen, then reassesses.</summary>
    private void CheckBreaches()
    {
        // Nothing is checked while the check is off or the vault is locked.
        if (!_breach.On || !_vault.IsUnlocked) return;
        // The logins are taken before the background task starts, so the check works on the list
        // as it was at this call.
        var logins = Entries;
        _ = Task.Run(async () =>
        {
            // Health is reassessed only when the check reports true, and the change is applied
            // through ApplyIfUnlocked.
            if (await _breach.CheckAsync(logins).ConfigureAwait(false))
                ApplyIfUnlocked(() =>
                {
                    Health = AssessHealth(Entries, Items);
                    Refilter();
                });
        });
    }

    // --- unlock and lock helpers ------------------------------------------------------

    // Logins an older version pinned ("pinned": true in their extras) become favorites. Best
    // effort: what fails is tried at the next unlock.
    private async Task MigratePinsAsync(VaultLists lists)
    {
        // Each pinned item gets the favorite tag and loses its pinned key in one edit.
        var edits = lists.Items.Where(e => Pinned(e.ExtrasJson)).Select(e => VaultChange.Edit(e with
        {
            Tags = ItemTags.With(e.Tags, ItemTags.FavoriteTag),
            ExtrasJson = WithoutPin(e.ExtrasJson!),
        }, e)).ToList();
        // With nothing pinned the vault is not touched at all.
        if (edits.Count == 0) return;
        try
        {
            await VaultWorkAsync(() => _vault.SaveBatchAsync(edits)).ConfigureAwait(false);
            // The lists are read again after saving so that the controller shows what was actually
            // stored.
            var fresh = await ReadListsAsync().ConfigureAwait(false);
            ApplyIfUnlocked(() => SetEntries(fresh));
        }
        catch (Exception) { }

        // The substring test avoids parsing extras that cannot hold the key; only a boolean true
        // counts, so {"pinned": false} is left alone.
        static bool Pinned(string? extras) =>
            extras is not null && extras.Contains("\"pinned\"", StringComparison.Ordinal)
            && TryParse(extras)?["pinned"] is JsonValue pin && pin.TryGetValue<bool>(out var on) && on;

        static string? WithoutPin(string extras)
        {
            // The null-forgiving operator relies on WithoutPin being reached only for extras that
            // Pinned already parsed as an object.
            var root = TryParse(extras)!;
            root.Remove("pinned");
            // An extras object left empty becomes null: {"pinned":true} gives null, while
            // {"pinned":true,"x":1} gives {"x":1}.
            return root.Count == 0 ? null : root.ToJsonString();
        }

        static JsonObject? TryParse(string extras)
        {
            // JSON that is not an object, such as an array, gives null through the cast, and
            // malformed text gives null through the catch.
            try { return JsonNode.Parse(extras) as JsonObject; }
            catch (JsonException) { return null; }
        }
    }

    // Deletes the files opened into other apps this session.
    private void SweepOpenedFiles()
    {
        // File errors during the sweep are ignored, and any other exception propagates.
        try { Opened.Sweep(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // --- recovery ----------------------------------------------------------------------

    private Task<RecoveredVault> RecoverLocalVaultAsync(byte[] secret) => _vault.OpenWithRecoveryCodeAsync(secret);

    private Task<(RecoveredVault Recovered, AdoptCounts Counts)> RecoverAccountVaultAsync(byte[] secret)
        => VaultSyncService.OpenAccountRecoveryAsync(_vault, secret);

    // The account a passphrase or recovery change is published to.
    private static PassphraseChange.Account VaultForAccount() => VaultSyncService.Account();

    // What a finished recovery adds about the account, after the notice.
    private static string RecoveryTail(PassphraseChange.Published published)
        => published == PassphraseChange.Published.Published ? "" : " " + PassphraseChange.NoticeFor(published);

    // --- files -------------------------------------------------------------------------

    private static readonly HashSet<string> ProgramExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".scr", ".pif", ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf",
        ".wsh", ".msi", ".msp", ".msix", ".appx", ".appinstaller", ".hta", ".cpl", ".jar", ".lnk", ".url",
        ".reg", ".dll", ".application", ".gadget", ".inf", ".scf", ".settingcontent-ms",
    };

    private static readonly Dictionary<string, string> MediaTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = "application/pdf", [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif", [".webp"] = "image/webp", [".txt"] = "text/plain", [".csv"] = "text/csv",
        [".json"] = "application/json", [".zip"] = "application/zip", [".doc"] = "application/msword",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
    };

    /// <summary>Whether opening a file of this name could run a program.</summary>
    private static bool RunsAProgram(string name) => ProgramExtensions.Contains(Path.GetExtension(name.Trim().TrimEnd('.', ' ')));

    /// <summary>
    /// Extensions are compared without regard to case, so "report.PDF" gives application/pdf; an
    /// unknown extension gives application/octet-stream.
    /// </summary>
    private static string MediaType(string name) => MediaTypes.GetValueOrDefault(Path.GetExtension(name), "application/octet-stream");

    // Why a file row cannot be opened, or null when it can.
    private static string? WontOpenText(LoginFileRow row) => row.State switch
    {
        LoginFileState.Gone => "“" + row.Name + "” is no longer in your MelveLia account or on this PC.",
        LoginFileState.Unreadable => "“" + row.Name + "” on this PC cannot be read, so it was not opened.",
        _ => null,
    };

    /// <summary>
    /// The arms are tried from top to bottom, so the named exceptions are matched before the
    /// file-error arm and the catch-all.
    /// </summary>
    private static string OpenFailedText(Exception e) => e switch
    {
        LoginFileGoneException => "That file is no longer in your MelveLia account.",
        Dkf1RefusedException => "That file did not pass its check, so MelveLia did not open it.",
        HttpRequestException => "MelveLia could not reach your account to fetch the file. Try again.",
        IOException or UnauthorizedAccessException => "The file could not be written to this PC. " + e.Message,
        _ => "The file could not be opened. " + e.Message,
    };

    // Says, once a session, which files the account refused to keep.
    private void SayRefusedFiles()
    {
        IReadOnlyList<FileLedgerRefused> refused;
        // A missing file sync gives no refusals. A file error while reading the ledger skips this
        // call without noting any ids, so the same refusals are tried again next time.
        try { refused = FileSync()?.Ledger().Refused ?? []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        // Add returns false for ids already reported, and ToList runs it once per refusal, so each
        // refusal is named only once a session.
        var fresh = refused.Where(r => _refusedSaid.Add(r.Id)).ToList();
        if (fresh.Count == 0) return;
        var words = fresh.Select(r =>
        {
            // The entry's list label names the file's login, with "a login" used when the entry is
            // not among the live items.
            var title = Items.FirstOrDefault(e => e.Id == r.EntryId)?.ListLabel() ?? "a login";
            return r.Reason switch
            {
                FileRefusal.TooLarge => $"a file on \"{title}\" is larger than your account takes",
                FileRefusal.StorageFull => $"a file on \"{title}\" did not fit: your account's storage is full",
                FileRefusal.LoginInBin => $"a file on \"{title}\" belongs to a login in the recycle bin",
                _ => $"a file on \"{title}\" was refused",
            };
        });
        // The new text is joined to any existing warning through JoinNotices.
        Warning = JoinNotices(Warning, "Your MelveLia account did not take every file: " + string.Join("; ", words)
            + ". They stay on this PC.");
    }

    /// <summary>
    /// Runs the syncs asked for one at a time. An ask made while another waits to start replaces
    /// it, so a burst of edits syncs once after the one running.
    /// </summary>
    private sealed class SyncQueue(Func<SyncAsk, Task> run)
    {
        private readonly object _gate = new();
        /// <summary>
        /// The last run queued; each new run waits on it, so runs never overlap.
        /// </summary>
        private Task _tail = Task.CompletedTask;
        /// <summary>
        /// The newest ask not yet taken by a run.
        /// </summary>
        private SyncAsk? _waiting;
        /// <summary>
        /// A run that is queued but has not yet taken its ask; while it is set, new asks ride on
        /// it.
        /// </summary>
        private Task? _waitingRun;
        /// <summary>
        /// Runs queued or running; Running reads it without the lock.
        /// </summary>
        private int _pending;

        public bool Running => Volatile.Read(ref _pending) > 0;

        public Task Request(SyncAsk ask)
        {
            lock (_gate)
            {
                // The newest ask always replaces a waiting one. With A running, B starts a run
                // behind it, and a C asked before that run starts replaces B, so only A and C run.
                _waiting = ask;
                // The caller gets the task of the run that will carry its ask.
                if (_waitingRun is not null) return _waitingRun;
                Interlocked.Increment(ref _pending);
                return _waitingRun = _tail = RunAfterAsync(_tail);
            }
        }

        private async Task RunAfterAsync(Task before)
        {
            await before.ConfigureAwait(false);
            // Off the caller's thread, and never before Request has noted this run.
            await Task.Yield();
            SyncAsk ask;
            lock (_gate)
            {
                // The ask is taken and the waiting run cleared together under the lock, so an ask
                // arriving after this point queues a fresh run behind this one.
                ask = _waiting!;
                _waiting = null;
                _waitingRun = null;
            }
            // Exceptions are swallowed so that this task never faults; otherwise the next run's
            // await on it would throw and that run would be skipped. The count drops in finally
            // whichever way the run ends.
            try { await run(ask).ConfigureAwait(false); }
            catch (Exception) { }
            finally { Interlocked.Decrement(ref _pending); }
        }
    }
}
