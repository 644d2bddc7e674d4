using System.Globalization;
using System.Net.Http;
using MelveLia.App.Sync;
using MelveLia.Crypto;

namespace MelveLia.App.Reminders;

/// <summary>
/// The native reminder service. Each armed reminder is a Windows toast on this user's schedule
/// (<c>ScheduledToastNotification</c> via <see cref="ScheduledToastArmer"/>), so it rings when it should
/// whether or not this binary is running.
///
/// What the process does is keep that schedule true: fetch the assignment feed on a timer, listen on the
/// assignment stream while the session runs, and reconcile the result against what is armed, through the
/// pure <c>ToastPlanner</c> — plus a remembered record (<c>ArmedToastStore</c>) of what was put on the
/// schedule, read back at the next start.
///
/// What stays out of the OS is the gap-filler: reminders taken back from the schedule, or due with
/// nothing armed for them, are rung from this process (<c>GapFiller</c>, measured against the set as it
/// stands).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.17763.0")]
public sealed class NativeReminderService : IDisposable
{
    /// <summary>How often the assignment feed is fetched while the stream is not delivering.</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(30);

    /// <summary>The poll's cadence once the stream is delivering: a backstop rather than the delivery path.</summary>
    public static readonly TimeSpan BackstopInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The same toast coming back within this window is one tap, not two — a button Windows has delivered
    /// twice, or the tap arriving by both the protocol handoff and the activator.
    /// </summary>
    private static readonly TimeSpan OpenDedupe = TimeSpan.FromSeconds(5);

    /// <summary>How long the stream has to be quiet after a frame before the feed is read again behind it.</summary>
    public static readonly TimeSpan ReadAfterStreamDelay = TimeSpan.FromSeconds(2);

    private readonly AppTray? _tray;

    private readonly ReminderPump _pump = new();
    private readonly ReminderToast _toast = new();
    private readonly ScheduledToastArmer _armer = new();
    private readonly ArmedToastStore _store = ArmedToastStore.Default;
    private readonly OwedSnoozeStore _owedStore = OwedSnoozeStore.Default;
    private readonly ReminderAccountStore _account = ReminderAccountStore.Default;
    private readonly RungOccurrences _rung = RungOccurrences.ForThisPc(DateTimeOffset.UtcNow);
    /// <summary>
    /// Keys are occurrence@unix-seconds, so an already-rung occurrence is logged once per fire
    /// time. ClearEverything empties it.
    /// </summary>
    private readonly HashSet<string> _skipLogged = new(StringComparer.Ordinal);

    /// <summary>Guards everything this service keeps about what is armed: the schedule, the two catalogues, the taken-back set and the gap-filler.</summary>
    private readonly object _gate = new();

    /// <summary>
    /// The snoozes not yet sent to the server, in the order they were made. Written to
    /// <c>OwedSnoozeStore</c>, so a restart loses none of them.
    /// </summary>
    private IReadOnlyList<OwedSnooze> _owed = [];

    /// <summary>Serialises delivery of what is owed, so two sends for the same row are never in flight at once.</summary>
    private readonly SemaphoreSlim _sendingOwed = new(1, 1);

    /// <summary>The snoozed occurrences the last reconcile saw, so toasts snoozed elsewhere are cleared only when that set changes.</summary>
    private HashSet<string> _snoozedRows = new(StringComparer.Ordinal);

    /// <summary>
    /// Assignments by occurrence, for what is armed: from the newest read, or from an earlier one when
    /// the newest does not carry it.
    /// </summary>
    private Dictionary<string, NativeAssignment> _known = new(StringComparer.Ordinal);

    /// <summary>
    /// Reminders taken back from the schedule because they were nearly due, to be rung by this process
    /// instead; put back on the schedule when the service stops.
    /// </summary>
    private readonly Dictionary<string, NativeAssignment> _taken = new(StringComparer.Ordinal);

    /// <summary>
    /// What this service holds to be on the Windows schedule. Changes to it are written through
    /// Save, and Start rebuilds it from that record.
    /// </summary>
    private IReadOnlyList<ScheduledToast> _armed = [];

    private NativeAssignmentSet _set = NativeAssignmentSet.Empty;

    /// <summary>The reminder the gap-filler timer is armed for, if any.</summary>
    private NativeAssignment? _gapArmed;

    /// <summary>
    /// The origin this service is armed for — the origin every notification activation and every write
    /// is sent to, because an activation names no origin of its own. Empty until a set is applied.
    /// </summary>
    private string _origin = "";

    /// <summary>The signed-in account's user id, as resolved for the last applied set. Zero when nothing has said what it is.</summary>
    private long _userId;
    private bool _canComplete;

    /// <summary>The time zone this machine is reading the set in.</summary>
    private readonly AssignmentZone _zone = AssignmentZone.ForThisPc();

    /// <summary>Guards <see cref="RefreshAsync"/>: the timer and the protocol handoff can fire close together.</summary>
    private int _busy;

    /// <summary>The last skip reason, so a reason that does not change is written once rather than every thirty seconds.</summary>
    private string? _lastSkip;

    /// <summary>
    /// Set once, by Dispose. Entry points check it first, so work arriving after the stop returns
    /// early.
    /// </summary>
    private bool _disposed;

    /// <summary>The last tap opened, and when, for <see cref="IsRepeat"/>.</summary>
    private string? _lastOpened;
    private DateTimeOffset _lastOpenedAt;

    /// <summary>Stops the stream loop.</summary>
    private CancellationTokenSource? _streamStop;

    /// <summary>The state of the assignment stream, for the log.</summary>
    private volatile AssignmentStreamStatus _stream = AssignmentStreamStatus.Start(DateTimeOffset.UtcNow);

    /// <summary>The event behind what is applied, so the stream cannot apply the same change twice.</summary>
    private string? _appliedEventId;

    /// <summary>The most recent distinct stream note, so a note that does not change is written once.</summary>
    private string? _lastStreamNote;

    /// <summary>
    /// Set when a zone change is noticed while a read is already running, so the read that was in flight
    /// — which answered queries for the zone it left — is followed by a read in the new zone.
    /// </summary>
    private int _rereadForZone;

    /// <summary>The zone the last shifted read was applied under, so one that keeps steady across consecutive refreshes is written once rather than on every one.</summary>
    private string? _lastZoneNote;

    /// <summary><c>1</c> while the poll runs at the backstop cadence because the stream is delivering.</summary>
    private int _pollSlow;

    /// <summary>
    /// The instant of the last stream frame received, as UTC ticks. Written from the stream and read by
    /// the queued read behind it; see <see cref="ReadAfterStreamDelay"/>.
    /// </summary>
    private long _lastFrameTicks;

    /// <summary><c>1</c> while a read behind the stream's frames is queued, so a burst of frames accounts for one read.</summary>
    private int _readAfterStreamPending;

    /// <param name="tray">Kept for balloon notifications, which remain as a fallback under the toast.</param>
    public NativeReminderService(AppTray? tray)
    {
        _tray = tray;
        // Balloon clicks go through OnOpen as well, so they share the duplicate-tap window with
        // toast presses.
        if (_tray is not null) _tray.ReminderOpened += (_, url) => OnOpen(url);

        _toast.Pressed += OnPressed;
        // The returned task is discarded; RefreshAsync keeps overlapping calls out through _busy.
        _pump.RefreshDue += (_, _) => { RefreshAsync(); };
        _pump.FireDue += (_, _) => OnFire();
        _pump.TakeBackDue += (_, _) => OnTakeBack();
        _pump.ZoneMayHaveMoved += (_, why) => CheckZone(why);
    }

    /// <summary>
    /// Looks at the zone now, and when it has moved, reads the set again in the new zone.
    /// </summary>
    private void CheckZone(string why)
    {
        if (_disposed) return;
        var before = _zone.Zone;
        // Recheck is true only when the zone differs from the one held; an unchanged zone returns
        // here with nothing logged.
        if (!_zone.Recheck()) return;

        ReminderLog.Write($"zone: the PC moved from {Named(before)} to {Named(_zone.Zone)} ({why}); connecting the stream again and reading the set in the new zone");

        // A read that was already in flight answered its queries for the old zone, and is followed by
        // one in the new zone.
        Interlocked.Exchange(ref _rereadForZone, 1);
        // If a refresh is already running, this call returns at its _busy guard. The flag set
        // above then makes that refresh read again as it finishes.
        RefreshNow();
    }

    private static string Named(string? zone) => zone ?? "a zone with no IANA name";

    /// <summary>
    /// Applies a set read in <paramref name="asked"/>, unless the PC has left that zone since, in which
    /// case the set is dropped and read again in the zone the PC is in now.
    /// </summary>
    private void ApplyIn(string? asked, string origin, long userId, NativeAssignmentSet set)
    {
        if (_disposed) return;

        if (!_zone.IsCurrent(asked))
        {
            ReminderLog.Write($"zone: dropped a set read in {Named(asked)}; the PC is in {Named(_zone.Zone)} now, and the set is being read again in it");
            // Set before RefreshNow for the same reason as in CheckZone: a refresh in flight then
            // reads again when it finishes.
            Interlocked.Exchange(ref _rereadForZone, 1);
            RefreshNow();
            return;
        }

        // The account guard runs only for a set read in the current zone, so a dropped set can
        // neither clear nor record an account.
        if (!ForThisAccount(origin, userId)) return;

        ZoneNote(asked, set.Zone);
        Apply(origin, userId, set);
    }

    /// <summary>
    /// The arm-time account guard, shared by the fetch and the stream. A set resolved for a different
    /// account than the one the armed reminders were made for clears those reminders first; while the
    /// account this PC is signed in to is not known, nothing is armed. A resolved user id is recorded.
    /// </summary>
    /// <returns>Whether the set may be applied.</returns>
    private bool ForThisAccount(string origin, long userId)
    {
        lock (_gate)
        {
            var check = ReminderAccounts.Check(_account.Load(), origin, userId);
            switch (check)
            {
                case ReminderAccountCheck.Same:
                    return true;

                case ReminderAccountCheck.NeverLoaded:
                    Skip("skip: which account this PC is signed in to isn't known yet, so nothing is armed for it");
                    return false;

                case ReminderAccountCheck.SwitchedAccount:
                    ReminderLog.Write("account: another account signed in; clearing the reminders armed for the one before");
                    // ClearEverything takes _gate again; Monitor is re-entrant on the owning
                    // thread, so this cannot deadlock. It also clears the stored account, which
                    // the save below replaces.
                    ClearEverything();
                    break;
            }

            // Reached on a first sight or after a switch. A user id of zero or less is not
            // written, so no account is recorded for it.
            if (userId > 0) SaveAccount(new ReminderAccount(origin, userId));
            return true;
        }
    }

    /// <summary>Writes the account record; a write that fails is logged.</summary>
    private void SaveAccount(ReminderAccount account)
    {
        try { _account.Save(account); }
        catch (Exception ex) { ReminderLog.Write($"account write failed: {ex.GetType().Name} {ex.Message}"); }
    }

    /// <summary>
    /// Notes the zone an applied read was shifted in, when it differs from the zone it was asked for. The
    /// server falls back to the account's zone when it cannot load the name it was asked for
    /// (<c>NativeAssignmentSet.Zone</c>), and without this line nothing in the log would say so. Written
    /// when the note changes rather than on every poll.
    /// </summary>
    private void ZoneNote(string? asked, string? answered)
    {
        string? note = null;
        // There is no note when the server named no zone or answered in the zone asked for. A null
        // note still replaces the last one, so a later mismatch is written again.
        if (answered is not null && !string.Equals(asked, answered, StringComparison.Ordinal))
            note = asked is null
                ? $"zone: this PC's zone has no IANA name, so the set is in {answered}, the account's zone"
                : $"zone: asked for {asked} and the set is in {answered}; the server could not load {asked}, so it used the account's zone";

        if (string.Equals(note, _lastZoneNote, StringComparison.Ordinal)) return;
        _lastZoneNote = note;

        if (note is not null) ReminderLog.Write(note);
    }

    /// <summary>
    /// Starts the service: the toast sender identity and the activator are set up, the schedule is read
    /// back, the first fetch and a steady cadence are armed, and the stream loop is started.
    /// </summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Each start step has its own guard. If setting up the toast identity or sender fails, the
        // schedule is still read and the fetch still armed.
        try { ToastAumid.Ensure(); }
        catch (Exception ex) { ReminderLog.Write($"aumid: {ex.GetType().Name} {ex.Message}"); }

        try { _toast.Start(); }
        catch (Exception ex) { ReminderLog.Write($"toast start failed: {ex.GetType().Name} {ex.Message}"); }

        // What is on the schedule right now, before the first fetch: the schedule is asked rather than
        // assumed empty, and the remembered record is what turns that answer into the plan.
        lock (_gate)
        {
            var onSchedule = _armer.ScheduledIds();
            // A null answer means the schedule could not be read, and the remembered record stands
            // as it is. Otherwise the record is reconciled against the ids actually scheduled.
            _armed = onSchedule is null
                ? Load()
                : ToastPlanner.Reconcile(Load(), onSchedule, null);

            ReminderLog.Write(onSchedule is null
                ? $"start: the Windows schedule could not be read; keeping the record of {_armed.Count}"
                : $"start: {_armed.Count} already on the Windows schedule");

            // Reloaded rather than emptied: a snooze still owed when this session last stopped is still
            // owed now.
            _owed = LoadOwed();

            _canComplete = VaultSyncService.CanCompleteReminders;
        }

        // The pump runs before the activator is registered, because a press is handled by posting
        // onto it.
        _pump.Start();
        ToastActivator.Activated += OnActivated;
        ToastActivator.Register();

        _pump.ArmRefresh(RefreshInterval);
        RefreshAsync(); // first fetch now, recurring on the timer

        _streamStop = new CancellationTokenSource();
        // The loop runs on the thread pool until Dispose cancels _streamStop; what it applies is
        // posted onto the pump.
        Task.Run(() => StreamLoopAsync(_streamStop.Token));
    }

    /// <summary>
    /// Forces an immediate fetch + reconcile. Used when something upstream changed mid-session.
    /// </summary>
    public void RefreshNow()
    {
        if (_disposed) return;
        RefreshAsync();
    }

    /// <summary>The same as <see cref="RefreshNow"/>.</summary>
    public void RequestRefresh() => RefreshNow();

    /// <summary>
    /// Stops the service: the stream loop is cancelled, the timers are disposed, and reminders taken
    /// back from the schedule are put back on it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        // Set before anything is torn down, so callbacks racing with the stop see it and return.
        _disposed = true;

        // ToastActivator's event is static; unsubscribing drops its reference to this instance.
        ToastActivator.Activated -= OnActivated;

        // Cancel runs registered callbacks and rethrows their exceptions; none of them may stop
        // the rest of the teardown.
        try { _streamStop?.Cancel(); } catch (Exception) { }

        _pump.Dispose();

        ReturnTaken();

        _toast.Dispose();
        ReminderLog.Write("stop");
    }

    /// <summary>
    /// Puts every taken-back reminder back on the schedule, when it is still far enough off to be armed;
    /// the rest are logged as still to ring.
    /// </summary>
    private void ReturnTaken()
    {
        lock (_gate)
        {
            if (_taken.Count == 0) return;

            var now = DateTimeOffset.UtcNow;

            var entries = new List<ToastPlanEntry>(_taken.Count);
            foreach (var item in _taken.Values)
            {
                var entry = new ToastPlanEntry(ToastPlanAction.Add, ToastPlanner.ToastId(item.OccurrenceId), item.OccurrenceId, item);
                // Only a reminder at least TakeBackMargin away is re-armed. ArmOne is not tried
                // for a nearer one, and a near one or a failed arm is logged instead.
                if (item.FireAt - now >= ToastPlanner.TakeBackMargin && ArmOne(entry)) entries.Add(entry);
                else ReminderLog.Write($"closing with {item.OccurrenceId} still to ring");
            }
            // Cleared whether or not each one went back, so nothing is left held by this process
            // once it stops.
            _taken.Clear();

            _armed = ToastPlanner.Apply(_armed, entries);
            Save(_armed);
        }
    }

    private async Task RefreshAsync()
    {
        if (_disposed) return;
        // A previous value of 1 means a refresh is already running. This call is then dropped, not
        // queued; only the zone reread in finally follows it.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            // System zone changes arrive with no event. This is the check that notices.
            CheckZone("poll");
            // Cleared after CheckZone, because a zone move found there is covered by this refresh,
            // which reads in the zone as it stands now.
            Interlocked.Exchange(ref _rereadForZone, 0);

            if (!VaultSyncService.CanSyncOrigin())
            {
                Skip($"skip: origin cannot sync ({VaultSyncService.Origin()})");
                // Clearing is posted to the pump rather than done on this thread. It is posted on
                // every such refresh, though Skip logs the reason once.
                _pump.Post(ClearEverything);
                return;
            }
            if (!VaultSyncService.IsConnected)
            {
                Skip("skip: not connected — Settings → Site origin → Connect (site login is not enough)");
                _pump.Post(ClearEverything); // user signed out: clear reminders rather than leaving stale ones armed
                return;
            }

            var token = await VaultSyncService.TryAccessTokenAsync().ConfigureAwait(false);
            // No token leaves what is armed in place; only a failed origin check or a sign-out
            // clears it.
            if (string.IsNullOrEmpty(token)) { Skip("skip: no access token"); return; }

            // Snoozes still owed are sent first, with this same token.
            await SendOwedAsync().ConfigureAwait(false);

            var origin = VaultSyncService.Origin();
            var userId = await VaultSyncService.EnsureAccountUserIdAsync().ConfigureAwait(false);
            // The zone is captured before the fetch; ApplyIn drops the result if the PC has left
            // that zone by then.
            var tz = _zone.Zone;

            NativeAssignmentFetch outcome;
            try
            {
                using var handler = PinnedHttp.Handler();
                // A fresh handler and client for each fetch, with a 30 second limit; the bearer is
                // set on this client only.
                using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
                http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
                var api = new NativeAssignmentApi(http, origin);
                api.SetBearer(token);
                outcome = await api.FetchAsync(tz).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ReminderLog.Write($"get failed: {ex.GetType().Name} {ex.Message}");
                // A fetch that throws changes nothing, and what is armed keeps ringing from the
                // schedule.
                return;
            }

            if (outcome.Outcome != NativeReminderOutcome.Ok || outcome.Set is null)
            {
                var reason = outcome.Outcome switch
                {
                    NativeReminderOutcome.Unauthorized => "skip: 401 — the access token was rejected; a refresh may fix it. Reminders already on the Windows schedule still ring.",
                    NativeReminderOutcome.Forbidden => "skip: 403 — this grant does not carry reminders:read. Since 2026-09-12 the app DOES ask for it, so this is an older grant rather than a refusal: scope is fixed when a token is minted and no refresh can widen it, which means only signing in again adopts it. See NativeAssignmentApi's remarks.",
                    _ => "skip: the assignment feed returned a non-success status or an unreadable body",
                };

                Skip(reason);
                return;
            }

            var set = outcome.Set;
            if (set.Truncated) ReminderLog.Write("feed truncated: the server capped this response");
            // A non-empty set clears _lastSkip, so an earlier skip reason that comes back is
            // written again.
            if (set.Assignments.Count == 0)
                Skip("ok: 200 with no assignments — nothing due in the horizon, or this grant reaches no lists");
            else
                _lastSkip = null;

            // Applied on the pump, not on this thread, with the zone the feed was asked in.
            _pump.Post(() => ApplyIn(tz, origin, userId, set));
        }
        finally
        {
            // _busy is cleared before the reread check below, so that RefreshNow is not turned
            // away by the guard just released.
            Interlocked.Exchange(ref _busy, 0);

            // A fetch that was already running when the zone moved answered its queries for the zone it
            // left. Read again now that _busy is clear.
            if (Volatile.Read(ref _rereadForZone) == 1 && !_disposed) RefreshNow();
        }
    }

    /// <summary>
    /// Keeps the assignment stream connected for as long as the session runs: idles while the origin
    /// cannot sync or no token is at hand, reconnects when the PC's zone moves, stops on a refusal that
    /// reconnecting cannot fix, and otherwise backs off and connects again.
    /// </summary>
    private async Task StreamLoopAsync(CancellationToken ct)
    {
        var failures = 0;

        while (!ct.IsCancellationRequested && !_disposed)
        {
            // While this PC cannot sync, the loop only waits a refresh interval and looks again;
            // failures is not advanced.
            if (!VaultSyncService.CanSyncOrigin() || !VaultSyncService.IsConnected)
            {
                _stream = _stream.Idled(DateTimeOffset.UtcNow);
                if (!await WaitAsync(RefreshInterval, ct).ConfigureAwait(false)) return;
                continue;
            }

            string? token;
            long userId;
            try
            {
                token = await VaultSyncService.TryAccessTokenAsync().ConfigureAwait(false);
                userId = await VaultSyncService.EnsureAccountUserIdAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A failure getting the token or user id is treated as having no token, and the
                // loop idles.
                token = null;
                userId = 0;
            }

            if (string.IsNullOrEmpty(token))
            {
                _stream = _stream.Idled(DateTimeOffset.UtcNow);
                if (!await WaitAsync(RefreshInterval, ct).ConfigureAwait(false)) return;
                continue;
            }

            var origin = VaultSyncService.Origin();
            var opened = DateTimeOffset.UtcNow;

            using (var conn = _zone.Connect(ct))
            {
                var tz = conn.Zone;
                NativeStreamEnd end;
                string? detail;

                try
                {
                    using var handler = PinnedHttp.Handler();
                    // The client has no timeout because the stream is long-lived and HttpClient's
                    // default 100-second limit would cut it off. It ends through conn.Token
                    // instead.
                    using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
                    var stream = new NativeAssignmentStream(http, origin, tz);
                    stream.SetBearer(token);
                    // Both callbacks run on the stream's side; OnStreamed posts what it applies
                    // onto the pump.
                    end = await stream.RunAsync(
                        (set, id) => OnStreamed(origin, userId, id, set, tz),
                        () => StreamAlive(origin),
                        conn.Token).ConfigureAwait(false);
                    detail = stream.EndDetail;
                }
                catch (Exception ex)
                {
                    ReminderLog.Write($"stream failed: {ex.GetType().Name} {ex.Message}");
                    end = NativeStreamEnd.Faulted;
                    detail = $"{ex.GetType().Name}: {ex.Message}";
                }

                var lasted = DateTimeOffset.UtcNow - opened;
                // A stop breaks out before any backoff or note is written.
                if (ct.IsCancellationRequested || _disposed) break;

                // A zone move reconnects at once in the new zone, with no backoff and failures
                // left unchanged. The poll goes back to its normal cadence until the new stream
                // delivers.
                if (conn.Moved)
                {
                    SlowPoll(false);
                    StreamNote($"stream: the PC's zone moved from {Named(tz)} after {(long)lasted.TotalSeconds}s; connecting again in {Named(_zone.Zone)} now");
                    continue;
                }

                // Unsupported ends the loop, and the poll carries on alone.
                if (end == NativeStreamEnd.Unsupported) break;

                SlowPoll(false);

                // Forbidden ends the loop for this session, since reconnecting with the same grant
                // would be refused again.
                if (end == NativeStreamEnd.Forbidden)
                {
                    _stream = _stream.Halted(DateTimeOffset.UtcNow, "403, this grant does not carry reminders:read");
                    ReminderLog.Write("stream: 403 on the stream, so this grant does not carry reminders:read. Not reconnecting; the poll continues and explains what adopts the scope.");
                    break;
                }

                // The count depends on how long this connection lasted as well as on earlier
                // failures, and it sets the wait before the next try.
                failures = AssignmentStreamBackoff.Next(failures, lasted);
                var delay = AssignmentStreamBackoff.Delay(failures, null);
                _stream = _stream.Ended(DateTimeOffset.UtcNow, failures, delay, detail);

                var why = detail is null ? "" : $" ({detail})";
                StreamNote($"stream: {end.ToString().ToLowerInvariant()} after {(long)lasted.TotalSeconds}s{why}, reconnecting in {delay.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)}s");

                // A zero delay reconnects at once; a cancel during the wait ends the loop.
                if (delay > TimeSpan.Zero && !await WaitAsync(delay, ct).ConfigureAwait(false)) break;
            }
        }
    }

    /// <summary>
    /// A set delivered by the stream: the stream is alive, the poll drops to the backstop cadence, and the
    /// set is applied unless it is the event already applied. A read follows once the stream is quiet.
    /// </summary>
    private void OnStreamed(string origin, long userId, string eventId, NativeAssignmentSet set, string? tz)
    {
        if (_disposed) return;

        // Liveness and the slower cadence are recorded even for a frame skipped below as already
        // applied.
        StreamAlive(origin);
        SlowPoll(true);

        // An empty event id never counts as a repeat; only a non-empty id equal to the last
        // applied one does.
        if (eventId.Length > 0 && string.Equals(_appliedEventId, eventId, StringComparison.Ordinal)) return;
        // Recorded here, on the stream's side, before the posted apply has run.
        _appliedEventId = eventId;

        _pump.Post(() => ApplyIn(tz, origin, userId, set));
        ReadAfterStream();
    }

    /// <summary>Queues one read for when the stream has been quiet for <see cref="ReadAfterStreamDelay"/>.</summary>
    private void ReadAfterStream()
    {
        // The frame time is written before the pending check, so a read already waiting sees this
        // frame and waits longer.
        Interlocked.Exchange(ref _lastFrameTicks, DateTime.UtcNow.Ticks);
        // Only one waiter runs at a time, and a burst of frames shares it.
        if (Interlocked.Exchange(ref _readAfterStreamPending, 1) == 1) return;

        Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    // Measured from the latest frame on each pass. For example, frames at 0 s and
                    // 1.5 s with a 2 s delay give a read at about 3.5 s.
                    var quiet = DateTime.UtcNow - new DateTime(Interlocked.Read(ref _lastFrameTicks), DateTimeKind.Utc);
                    if (quiet >= ReadAfterStreamDelay) break;
                    await Task.Delay(ReadAfterStreamDelay - quiet).ConfigureAwait(false);
                }
            }
            finally
            {
                // Cleared before RefreshNow, so a frame that lands during that read queues another
                // one.
                Interlocked.Exchange(ref _readAfterStreamPending, 0);
            }

            RefreshNow();
        });
    }

    /// <summary>Moves the poll between its normal and backstop cadence, re-arming the timer only when that changes.</summary>
    private void SlowPoll(bool slow)
    {
        var flag = slow ? 1 : 0;
        // Exchange returns the previous cadence; when it is unchanged, the timer is left alone.
        if (Interlocked.Exchange(ref _pollSlow, flag) == flag) return;

        var period = slow ? BackstopInterval : RefreshInterval;
        // Re-armed on the pump, because this is called from the stream loop.
        _pump.Post(() => _pump.ArmRefresh(period));
    }

    /// <summary>The stream delivered something: owed snoozes are retried, and a stream coming up is logged once.</summary>
    private void StreamAlive(string origin)
    {
        // Every frame retries any owed snoozes, not only the first frame.
        RetryOwed();

        var was = _stream;
        // Already live, so there is nothing to log.
        if (was.Phase == AssignmentStreamPhase.Live) return;

        var now = DateTimeOffset.UtcNow;
        _stream = was.Rising(now);
        // Cleared so the next end of the stream is logged, even in the same words as the last one.
        _lastStreamNote = null;
        ReminderLog.Write($"stream: connected to {origin}" + (was.Phase == AssignmentStreamPhase.Lost ? $" after {AssignmentStreamStatus.Brief(now - was.Since)} down" : ""));
    }

    /// <summary>Logs a stream note, but only when it differs from the last one.</summary>
    private void StreamNote(string note)
    {
        if (_lastStreamNote == note) return;
        _lastStreamNote = note;
        ReminderLog.Write(note);
    }

    /// <summary>Waits <paramref name="delay"/>; false when cancelled first.</summary>
    private static async Task<bool> WaitAsync(TimeSpan delay, CancellationToken ct)
    {
        try
        {
            // A cancelled Task.Delay throws TaskCanceledException, which derives from
            // OperationCanceledException.
            await Task.Delay(delay, ct).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Folds a set in — a freshly fetched one, or one that arrived on the assignment stream — and rings,
    /// outside the gate, whatever the reconcile found already due.
    /// </summary>
    private void Apply(string origin, long userId, NativeAssignmentSet set)
    {
        if (_disposed) return;

        // Collected while the gate is held, rung once it is released.
        var due = new List<(NativeAssignment Item, string Url)>();

        lock (_gate)
        {
            ApplyLocked(origin, userId, set, due);
        }

        RingAll(due);
    }

    /// <summary>
    /// The reconcile, under <see cref="_gate"/>: the set is baked, stranded reminders are rung, the
    /// schedule is read and reconciled against the remembered record, and the plan is carried out.
    /// </summary>
    private void ApplyLocked(string origin, long userId, NativeAssignmentSet set, List<(NativeAssignment Item, string Url)> due)
    {
        // Stored before Bake, which builds links through OpenUrlFor, and OpenUrlFor reads _origin
        // and _userId.
        _origin = origin;
        _userId = userId;
        _canComplete = VaultSyncService.CanCompleteReminders;

        // Captured before the new set replaces it: the zone the held reminders were taken in.
        var heldZone = _set.Zone;

        var baked = ToastPlanner.Bake(set, OpenUrlFor, _canComplete);
        _set = baked;

        var now = DateTimeOffset.UtcNow;

        // A held reminder whose time passed in the zone it was taken under rings here, once.
        RingStrandedHeld(heldZone, baked, now, due);

        var onSchedule = _armer.ScheduledIds();
        // With the schedule unreadable there is no plan and the record is not written. The
        // catalogue, the snooze cleanup and both timers are still brought up to date.
        if (onSchedule is null)
        {
            ReminderLog.Write($"get {origin} n={baked.Assignments.Count} plan skipped: the Windows schedule could not be read");
            Remember(baked);
            ClearSnoozedElsewhere(baked);
            ArmGapFiller(now);
            ArmTakeBack(now);
            return;
        }

        // The record is reloaded rather than trusted from the field, so a restart after a crash between
        // the schedule moving and the record being written cannot leave them disagreeing.
        var remembered = Load();

        // What this PC has rung from the schedule, remembered before the plan below is laid down against it.
        foreach (var ringId in _rung.AddDelivered(remembered, now))
            ReminderLog.Write($"rang from the Windows schedule {ringId}");

        _rung.Prune(now);

        // Occurrences already rung on this PC are left out of the plan, so they are not armed to
        // ring again.
        var planned = ToastPlanner.WithoutRung(baked, _rung.Ids, out var retrying);
        // Logged once per occurrence and fire time, and only for ones still in the future.
        foreach (var skipped in retrying)
            if (skipped.FireAt > now && _skipLogged.Add($"{skipped.OccurrenceId}@{skipped.FireAt.ToUnixTimeSeconds()}"))
                ReminderLog.Write($"already rang here {skipped.OccurrenceId}, not armed");

        var armed = ToastPlanner.Reconcile(remembered, onSchedule, planned);

        const int armCap = 2048;
        // Stranded toasts are rung and dropped from armed before Plan, so the plan is made against
        // what is still on the schedule.
        armed = RingStranded(armed, baked, now, due);
        var planEntries = ToastPlanner.Plan(planned, armed, now, armCap);
        // Only entries that landed count, so the record never claims a toast whose arm failed.
        var entries = CarryOut(planEntries);

        _armed = ToastPlanner.StampZone(
            ToastPlanner.Apply(armed, entries, baked.Zone),
            baked);
        // Remember below reads the new _armed, so it has to run after the assignment above.
        Save(_armed);
        Remember(baked);
        ClearSnoozedElsewhere(baked);

        ReminderLog.Write(
            $"get {origin} n={baked.Assignments.Count} " +
            $"birthdays={baked.Assignments.Count(a => a.IsBirthday)} " +
            $"reach_out={baked.Assignments.Count(a => a.IsReachOut)} " +
            $"fired={baked.FiredRecently?.Count.ToString(CultureInfo.InvariantCulture) ?? "absent"} " +
            $"scheduled={_armed.Count} " +
            $"{Summarise(planEntries, entries.Count)} " +
            $"{_stream.Describe(now)}");

        ArmGapFiller(now); // recompute after the backlog changes
        ArmTakeBack(now);
    }

    /// <summary>
    /// Rings, now, every armed toast whose time passed in the zone it was armed in: one whose assignment
    /// is known is taken off the schedule and rung here, any other has Windows' own copy shown. Those
    /// rung are remembered as rung and dropped from what is armed.
    /// </summary>
    private IReadOnlyList<ScheduledToast> RingStranded(IReadOnlyList<ScheduledToast> armed, NativeAssignmentSet set, DateTimeOffset now, List<(NativeAssignment Item, string Url)> late)
    {
        var stranded = ToastPlanner.Stranded(armed, set, _rung.Ids, now);
        if (stranded.Count == 0) return armed;

        var rang = new HashSet<string>(StringComparer.Ordinal);
        foreach (var toast in stranded)
        {
            var id = toast.Entry.OccurrenceId;
            var toastId = ToastPlanner.ToastId(id);
            bool ok;
            string how;

            // A known assignment is rung here at its wall-clock time; an unknown one can only be
            // shown from Windows' own copy.
            if (_known.TryGetValue(id, out var item))
            {
                ok = _armer.Remove(toastId);
                // Rung here only if the scheduled toast came off. Otherwise nothing is queued and
                // the id is not marked rung.
                if (ok) late.Add((item with { FireAt = toast.WallClockHere }, OpenUrlFor(item)));
                how = "ringing it here";
            }
            else
            {
                ok = _armer.RingNow(toastId, now + ToastPlanner.ExpiryAfterFiring);
                how = "showed Windows' copy";
            }

            if (ok)
            {
                rang.Add(id);
                ReminderLog.Write($"late ring {id}: its time passed in {set.Zone} (armed in {toast.Entry.Zone}); {how}");
            }
        }

        if (rang.Count == 0) return armed;

        // Every occurrence rung in this pass is remembered with the same instant.
        _rung.Add(rang.Select(id => (id, now)));
        return armed.Where(a => !rang.Contains(a.OccurrenceId)).ToList();
    }

    /// <summary>
    /// Rings, now, every held reminder — taken back, or armed on the gap-filler — whose time passed in
    /// the zone it was held in. Each one is withdrawn, queued to ring, and remembered as rung.
    /// </summary>
    private void RingStrandedHeld(string? heldZone, NativeAssignmentSet set, DateTimeOffset now, List<(NativeAssignment Item, string Url)> late)
    {
        var hold = _gapArmed;
        // The reminder on the gap-filler counts as held, alongside the taken-back ones.
        var stranded = ToastPlanner.StrandedHeld(hold is null ? _taken.Values : _taken.Values.Append(hold), heldZone, set, _rung.Ids, now);
        if (stranded.Count == 0) return;

        foreach (var item in stranded)
        {
            var id = item.Item.OccurrenceId;
            _taken.Remove(id);
            // The fire timer is not cancelled here; ApplyLocked calls ArmGapFiller before it
            // returns, which re-arms or cancels it.
            if (_gapArmed?.OccurrenceId == id) _gapArmed = null;
            late.Add((item.Item with { FireAt = item.WallClockHere }, OpenUrlFor(item.Item)));
            ReminderLog.Write($"late ring {id}: its time passed in {set.Zone} (held here in {heldZone}); ringing it here");
        }

        _rung.Add(stranded.Select(s => (s.Item.OccurrenceId, now)));
    }

    /// <summary>Rings each reminder from a list already worked out, then reports the pass once.</summary>
    private void RingAll(List<(NativeAssignment Item, string Url)> due)
    {
        if (due.Count == 0) return;

        // Resolved once and handed to every ring below.
        var audio = AlertSound.Ring("ch-reminder");
        foreach (var (item, url) in due)
        {
            ReminderLog.Write($"fire {item.OccurrenceId}");
            Ring(item, url, audio);
        }

        // Called once per pass, after every reminder in it has been shown.
        DeviceLinks.AfterRing();
    }

    /// <summary>
    /// Clears toasts for occurrences snoozed elsewhere (another PC or the site) from the notification
    /// history, so a stale press cannot re-snooze a reminder moved since. Only done when the set of
    /// snoozed rows has gained one since the last reconcile.
    /// </summary>
    private void ClearSnoozedElsewhere(NativeAssignmentSet set)
    {
        // Only rows that SnoozedOccurrence marks as snoozed are kept.
        var rows = set.Assignments.Select(a => a.OccurrenceId).Where(SnoozedOccurrence.IsSnoozed).ToHashSet(StringComparer.Ordinal);
        // Only a gain counts. For example, {a} becoming {a, b} clears toasts, but {a, b} becoming
        // {a} does not.
        var changed = rows.Any(row => !_snoozedRows.Contains(row));

        // Replaced even when nothing was gained, so a row that leaves and later returns counts as
        // new again.
        _snoozedRows = rows;
        if (!changed) return;

        try
        {
            var cleared = _toast.RemoveSnoozedElsewhere(rows);
            if (cleared > 0) ReminderLog.Write($"snooze: cleared {cleared} toast(s) snoozed elsewhere");
        }
        catch (Exception ex) { ReminderLog.Write($"snooze: clearing failed: {ex.GetType().Name} {ex.Message}"); }
    }

    /// <summary>
    /// Remembers the assignments of what is armed by occurrence, and withdraws any taken-back reminder
    /// that moved on the server, was withdrawn there, or is armed again.
    /// </summary>
    private void Remember(NativeAssignmentSet set)
    {
        var fresh = new Dictionary<string, NativeAssignment>(StringComparer.Ordinal);
        // TryAdd keeps the first assignment when the set carries an occurrence twice.
        foreach (var a in set.Assignments) fresh.TryAdd(a.OccurrenceId, a);

        // What is armed is matched against this read first, and against what was already known when
        // this read does not carry it.
        var merged = new Dictionary<string, NativeAssignment>(StringComparer.Ordinal);
        // Only armed occurrences are kept, so one no longer armed drops out of _known here.
        foreach (var a in _armed)
            if (fresh.TryGetValue(a.OccurrenceId, out var item) || _known.TryGetValue(a.OccurrenceId, out item))
                merged[a.OccurrenceId] = item;
        _known = merged;

        // A reminder taken back whose time has since changed server-side is withdrawn rather than
        // re-ringing the old time; one the server says it withdrew is just as withdrawn.
        foreach (var occurrenceId in _taken.Keys.ToList())
        {
            var movedOnServer = fresh.TryGetValue(occurrenceId, out var item) && item.FireAt != _taken[occurrenceId].FireAt;
            var removedOnServer = !fresh.ContainsKey(occurrenceId) && set.Withdrawn(occurrenceId);

            // One that is armed again is dropped too, or it would ring both from the schedule and
            // from here.
            if (movedOnServer || removedOnServer || _armed.Any(a => a.OccurrenceId == occurrenceId)) _taken.Remove(occurrenceId);
        }
    }

    /// <summary>
    /// Pulls back from the schedule any reminder that is about to ring (see
    /// <see cref="ToastPlanner.TakeBack"/>), so this process rings it instead. Evaluated whenever
    /// <see cref="ArmTakeBack"/> schedules it.
    /// </summary>
    private void OnTakeBack()
    {
        if (_disposed) return;
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            var entries = new List<ToastPlanEntry>();
            foreach (var item in ToastPlanner.TakeBack(_armed, _known, now))
            {
                var toastId = ToastPlanner.ToastId(item.OccurrenceId);
                // A toast that cannot be removed stays armed and is left to Windows to ring.
                if (!_armer.Remove(toastId)) continue;

                _taken[item.OccurrenceId] = item;
                entries.Add(new ToastPlanEntry(ToastPlanAction.TakeBack, toastId, item.OccurrenceId, null));
            }

            if (entries.Count > 0)
            {
                _armed = ToastPlanner.Apply(_armed, entries);
                Save(_armed);
                ReminderLog.Write($"took back {entries.Count}");
                ArmGapFiller(now); // a held backlog becomes the loop's to ring
            }

            // Re-armed on every pass, whether or not anything was taken.
            ArmTakeBack(now);
        }
    }

    /// <summary>
    /// Arms the next point at which something needs to leave the OS schedule before it is due, or
    /// cancels it when there is nothing within reach.
    /// </summary>
    private void ArmTakeBack(DateTimeOffset now)
    {
        var next = ToastPlanner.NextTakeBack(_armed, now);
        // Cancelled when nothing armed needs taking back.
        if (next is { } wait) _pump.ArmTakeBack(wait);
        else _pump.CancelTakeBack();
    }

    /// <summary>
    /// The set the gap-filler reasons over: the reminders this session fetched, plus anything that was
    /// taken back from their toasts and is not in that set.
    /// </summary>
    private NativeAssignmentSet RingSet()
    {
        // With nothing taken back, the fetched set is used as it is.
        if (_taken.Count == 0) return _set;
        var inSet = new HashSet<string>(_set.Assignments.Select(a => a.OccurrenceId), StringComparer.Ordinal);
        // When an occurrence appears in both, the fetched copy wins over the taken-back one.
        return _set with { Assignments = _set.Assignments.Concat(_taken.Values.Where(a => !inSet.Contains(a.OccurrenceId))).ToList() };
    }

    /// <summary>
    /// Carries out the entries <see cref="ToastPlanner.Plan"/> composed. Returns those that landed, so the
    /// record is never written for an arm that failed.
    /// </summary>
    private List<ToastPlanEntry> CarryOut(IReadOnlyList<ToastPlanEntry> plan)
    {
        var carried = new List<ToastPlanEntry>(plan.Count);
        foreach (var entry in plan)
        {
            // GapFiller and Refresh change nothing on the schedule, so they always count as
            // carried. A retime is a removal then an arm, and the arm is not tried if the removal
            // fails. An unlisted action is never carried.
            var ok = entry.Action switch
            {
                ToastPlanAction.GapFiller or ToastPlanAction.Refresh => true,
                ToastPlanAction.TakeBack => _armer.Remove(entry.ToastId),
                ToastPlanAction.Retime => _armer.Remove(entry.ToastId) && ArmOne(entry),
                ToastPlanAction.Add => ArmOne(entry),
                _ => false,
            };

            if (ok) carried.Add(entry);
        }
        return carried;
    }

    /// <summary>Schedules one armed entry; false if there is no assignment to arm or the arm failed.</summary>
    private bool ArmOne(ToastPlanEntry entry)
        => entry.Assignment is { } a && _armer.Arm(a, entry.ToastId, ButtonsFor(a));

    /// <summary>The address a reminder's links point at, against the origin the toast is delivered for.</summary>
    private string OpenUrlFor(NativeAssignment assignment) => NativeReminderUrls.OpenFor(_origin, assignment, _userId);

    /// <summary>The buttons a reminder's toast carries.</summary>
    private ToastButtons ButtonsFor(NativeAssignment assignment) => ToastButtons.For(_origin, assignment, _userId, _canComplete);

    /// <summary>
    /// Arms the gap-filler for the earliest taken-back reminder already due, or else for what
    /// <see cref="ToastPlanner.GapFiller"/> picks — or cancels it when there is nothing.
    /// </summary>
    private void ArmGapFiller(DateTimeOffset now)
    {
        _rung.Prune(now);

        // A taken-back reminder already due comes first, the earliest of them; GapFiller chooses
        // only when there is none.
        _gapArmed = _taken.Values.Where(a => a.FireAt <= now).MinBy(a => a.FireAt)
            ?? ToastPlanner.GapFiller(RingSet(), _armed, now, _rung.Ids);
        if (_gapArmed is null)
        {
            _pump.CancelFire();
            return;
        }

        var wait = _gapArmed.FireAt - now;
        // A due or overdue reminder still gets a positive timer. For example, a FireAt 3 s ago
        // gives -3 s, which is clamped to 1 ms.
        if (wait < TimeSpan.FromMilliseconds(1)) wait = TimeSpan.FromMilliseconds(1);

        _pump.ArmFire(wait);
        ReminderLog.Write($"gap-filler armed {_gapArmed.OccurrenceId} in {(long)wait.TotalSeconds}s");
    }

    /// <summary>
    /// Fires the gap-filler reminder — and every backlog one due with it — then arms the next one.
    /// </summary>
    private void OnFire()
    {
        var due = new List<(NativeAssignment Item, string Url)>();

        lock (_gate)
        {
            // Cleared up front: whichever pass fires this timer, it has fired now.
            var justFired = _gapArmed;
            // Cleared before the null check; a pass that finds it null has nothing to fire and
            // returns without re-arming.
            _gapArmed = null;
            if (justFired is null) return;

            var now = DateTimeOffset.UtcNow;

            // DueWith gathers the fired reminder and whatever is due with it, and each one leaves
            // _taken as it is queued.
            foreach (var item in ToastPlanner.DueWith(RingSet(), _armed, justFired, now, _rung.Ids))
            {
                _taken.Remove(item.OccurrenceId);
                due.Add((item, OpenUrlFor(item)));
            }

            // Marked rung under the gate, before ringing, so a reconcile running in between does
            // not arm them again.
            _rung.Add(due.Select(d => (d.Item.OccurrenceId, now)));
        }

        RingAll(due);

        // The gate is taken again to re-arm, with a fresh now, because ringing happened outside
        // it.
        lock (_gate) ArmGapFiller(DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Shows the reminder's actionable toast; if that fails, falls back to a balloon tip so the reminder
    /// still surfaces.
    /// </summary>
    /// <param name="audio">The resolved ring sound, shared across every reminder in a pass.</param>
    private void Ring(NativeAssignment item, string url, ToastAudio audio)
    {
        try
        {
            // On success the balloon is skipped; it is reached only when the toast throws.
            _toast.Show(item.Title, ToastPlanner.BodyFor(item), ButtonsFor(item), ToastPlanner.ToastId(item.OccurrenceId), item.FireAt, audio);
            return;
        }
        catch (Exception ex)
        {
            ReminderLog.Write($"toast fail: {ex.GetType().Name} {ex.Message}");
        }

        try { _tray?.ShowReminder(item.Title, ToastPlanner.BodyFor(item), url, audio == ToastAudio.WindowsSound); }
        catch (Exception ex) { ReminderLog.Write($"balloon fail: {ex.GetType().Name} {ex.Message}"); }
    }

    /// <summary>
    /// Clears all client state: the armed record, the timers, the scheduled toasts, the owed snoozes and
    /// the account record — the sign-out cleanup path, also reached from the account guard.
    /// </summary>
    private void ClearEverything()
    {
        lock (_gate)
        {
            _pump.CancelFire();
            _pump.CancelTakeBack();
            _gapArmed = null;
            _set = NativeAssignmentSet.Empty;
            _rung.Clear();
            _skipLogged.Clear();
            _known.Clear();
            _taken.Clear();

            // Clear reports how many toasts it took off the schedule; the line is written only
            // when there was anything.
            int cancelled = _armer.Clear();
            if (_armed.Count > 0 || cancelled > 0)
                ReminderLog.Write($"clearing {_armed.Count} scheduled toasts: {cancelled} were on the schedule");

            _armed = [];
            // The empty record is written too, so the next start does not reload what was cleared.
            Save(_armed);

            if (_owed.Count > 0)
            {
                _owed = [];
                // The owed file is written only when there was something to drop.
                SaveOwed();
            }

            // A sign-out puts the account back to unknown, so the next account to sign in is not the one
            // the old account's reminders are written under.
            _account.Clear();

            try { _toast.Cancel(); }
            catch (Exception) { }
        }
    }

    /// <summary><see cref="ArmedToastStore.Load"/> behind a guard: a store that cannot be read is treated as nothing armed.</summary>
    private IReadOnlyList<ScheduledToast> Load()
    {
        try { return _store.Load(); }
        catch (Exception ex)
        {
            ReminderLog.Write($"store read failed: {ex.GetType().Name} {ex.Message}");
            return [];
        }
    }

    /// <summary>The write behind a guard: one that fails just keeps the previous file.</summary>
    private void Save(IReadOnlyList<ScheduledToast> armed)
    {
        try { _store.Save(armed); }
        catch (Exception ex) { ReminderLog.Write($"store write failed: {ex.GetType().Name} {ex.Message}"); }
    }

    /// <summary><see cref="OwedSnoozeStore.Load"/> behind a guard: one that cannot be read is treated as nothing owed.</summary>
    private IReadOnlyList<OwedSnooze> LoadOwed()
    {
        try { return _owedStore.Load(); }
        catch (Exception ex)
        {
            ReminderLog.Write($"owed read failed: {ex.GetType().Name} {ex.Message}");
            return [];
        }
    }

    /// <summary>The write behind a guard: one that fails just keeps the previous file.</summary>
    private void SaveOwed()
    {
        try { _owedStore.Save(_owed); }
        catch (Exception ex) { ReminderLog.Write($"owed write failed: {ex.GetType().Name} {ex.Message}"); }
    }

    /// <summary>One line describing what a refresh did to the schedule, by action, and how much of the plan was applied.</summary>
    private static string Summarise(IReadOnlyList<ToastPlanEntry> plan, int applied)
    {
        if (plan.Count == 0) return "plan: nothing to change";

        // Grouped by action in enum order. For example, three adds of which two landed read "plan:
        // add=3 applied=2/3".
        var byAction = plan.GroupBy(p => p.Action).OrderBy(g => g.Key)
            .Select(g => $"{g.Key.ToString().ToLowerInvariant()}={g.Count()}");
        return $"plan: {string.Join(" ", byAction)} applied={applied}/{plan.Count}";
    }

    /// <summary>
    /// Logs a reason to skip, but only the change in reason — a reconcile every thirty seconds must not
    /// write the same line every thirty seconds.
    /// </summary>
    private void Skip(string reason)
    {
        if (_lastSkip == reason) return;
        _lastSkip = reason;
        ReminderLog.Write(reason);
    }

    /// <summary>Opens the reminder's deep link in the browser, once per tap.</summary>
    private void OnOpen(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        if (IsRepeat(url)) return;
        ReminderLog.Write("open");
        BrowserLauncher.TryLaunchSite(url);
    }

    /// <summary>True when <paramref name="pressed"/> is the same toast coming back again soon enough to be the same tap; otherwise remembers it as the one pressed now.</summary>
    private bool IsRepeat(string pressed)
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            // The window runs from the first tap, because a repeat does not move _lastOpenedAt.
            // For example, the same arguments at 0 s and 3 s open once, and at 6 s they open
            // again.
            if (string.Equals(_lastOpened, pressed, StringComparison.Ordinal) && now - _lastOpenedAt < OpenDedupe)
            {
                ReminderLog.Write("open: ignored a duplicate of the same tap");
                return true;
            }
            _lastOpened = pressed;
            _lastOpenedAt = now;
            return false;
        }
    }

    /// <summary>
    /// What a press came back for: a completion first, then a snooze, then a plain open.
    /// </summary>
    private void OnPressed(string pressed)
    {
        // Complete is tried first, so its payload is never taken for a snooze or a link.
        if (CompletePress.TryParse(pressed, out var complete))
        {
            // Duplicates are matched on the full argument string; the completion runs unawaited.
            if (!IsRepeat(pressed)) _ = CompleteAsync(complete);
            return;
        }

        if (!SnoozePress.TryParse(pressed, out var press))
        {
            // Anything that is neither a completion nor a snooze is treated as a link to open.
            OnOpen(pressed);
            return;
        }

        if (IsRepeat(pressed)) return;
        // Taken now, not when the pump runs the post, so the snooze counts from the press.
        var pressedAt = DateTimeOffset.UtcNow;
        _pump.Post(() => Snooze(press, pressedAt));
    }

    /// <summary>
    /// Re-arms a snoozed reminder at its new time, replacing the armed toast, and queues the snooze to be
    /// sent to the server.
    /// </summary>
    private void Snooze(SnoozePress press, DateTimeOffset pressedAt)
    {
        if (_disposed) return;
        var revised = press.Ring(pressedAt);
        var occurrenceId = revised.OccurrenceId;

        lock (_gate)
        {
            // An activation carries no origin: without one armed, the write goes to the current origin.
            _origin = string.IsNullOrEmpty(_origin) ? VaultSyncService.Origin() : _origin;
            _userId = _userId > 0 ? _userId : press.UserId;

            revised = revised with { Revision = ToastPlanner.BakedRevision("press", OpenUrlFor(revised), press.Minutes, CompletePress.Shows(revised, _canComplete)) };

            var now = DateTimeOffset.UtcNow;

            // The armed toast is replaced first, or the reminder would ring twice; a taken-back entry for
            // the same occurrence is dropped the same way.
            var entries = ToastPlanner.ReplacedBySnooze(_armed, occurrenceId, now)
                .Append(new ToastPlanEntry(ToastPlanAction.Add, ToastPlanner.ToastId(occurrenceId), occurrenceId, revised))
                .ToList();

            // Taken-back entries are matched on the base occurrence, so an earlier snooze of the
            // same reminder is dropped as well.
            foreach (var taken in _taken.Keys.Where(k => SnoozedOccurrence.Base(k) == SnoozedOccurrence.Base(occurrenceId)).ToList())
                _taken.Remove(taken);

            // Only entries that landed are applied, and then the new toast is marked held at
            // revised.FireAt.
            _armed = ToastPlanner.Hold(ToastPlanner.Apply(_armed, CarryOut(entries)), occurrenceId, revised.FireAt);
            _known[occurrenceId] = revised;
            Save(_armed);

            // Owed entries are keyed by base occurrence; stale ones are dropped by Current before
            // this one is added.
            _owed = OwedSnooze.Add(_owed.Current(now), new OwedSnooze(SnoozedOccurrence.Base(occurrenceId), revised.FireAt));
            SaveOwed();

            ReminderLog.Write($"snooze: {occurrenceId} for {press.Minutes} min");
            ArmTakeBack(now);
        }
        // Not awaited, because SendOwedAsync serialises itself through _sendingOwed.
        SendOwedAsync(); // delivered outside the lock
    }

    /// <summary>
    /// Completes a reminder from its toast's button. A failure shows a notice naming why; a completion
    /// triggers a fetch.
    /// </summary>
    private async Task CompleteAsync(CompletePress press)
    {
        if (_disposed) return;

        ReminderLog.Write($"complete: {press.OccurrenceId} pressed");
        var outcome = await SendCompleteAsync(press.OccurrenceId).ConfigureAwait(false);
        ReminderLog.Write($"complete: {press.OccurrenceId} {outcome.ToString().ToLowerInvariant()}");

        if (NativeCompleteApi.NoticeBody(outcome) is { } body)
        {
            // With no armed origin, the notice links to the current one.
            var origin = _origin.Length > 0 ? _origin : VaultSyncService.Origin();
            var url = NativeReminderUrls.OpenTask(origin, press.ItemId, press.UserId);
            _pump.Post(() =>
            {
                try { _toast.ShowNotice(CompleteWords.NotCompleted(press.Title), body, url, ToastPlanner.ToastId(press.OccurrenceId)); }
                catch (Exception ex) { ReminderLog.Write($"complete: notice failed: {ex.GetType().Name} {ex.Message}"); }
            });
        }

        // Only a completion reads the feed again.
        if (outcome == CompleteOutcome.Completed) RefreshNow();
    }

    private static async Task<CompleteOutcome> SendCompleteAsync(string occurrenceId)
    {
        try
        {
            if (!VaultSyncService.CanSyncOrigin() || !VaultSyncService.IsConnected)
                return CompleteOutcome.Unreachable;

            var token = await VaultSyncService.TryAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(token)) return CompleteOutcome.Unreachable;

            using var handler = PinnedHttp.Handler();
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
            var api = new NativeCompleteApi(http, VaultSyncService.Origin());
            api.SetBearer(token);
            return await api.SendAsync(occurrenceId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ReminderLog.Write($"complete: failed: {ex.GetType().Name} {ex.Message}");
            // A throw is reported as Unreachable, so the notice asks for it to be completed on the
            // site.
            return CompleteOutcome.Unreachable;
        }
    }

    /// <summary>
    /// Sends every snooze still owed, in the order they were made. Serialised behind
    /// <see cref="_sendingOwed"/>, so two sends for the same row are never in flight at once.
    /// </summary>
    private async Task SendOwedAsync()
    {
        if (_disposed) return;

        // Held across the network sends, while _gate is only taken in short sections and never
        // across an await.
        await _sendingOwed.WaitAsync().ConfigureAwait(false);
        try
        {
            IReadOnlyList<OwedSnooze> owed;

            lock (_gate)
            {
                // Snoozes whose time has long passed are dropped rather than retried forever.
                var now = DateTimeOffset.UtcNow;
                var current = _owed.Current(now);
                // The file is rewritten only when something was dropped.
                if (current.Count != _owed.Count)
                {
                    _owed = current;
                    SaveOwed();
                }

                owed = current;
            }

            // Nothing is sent unless the account check allows it.
            if (owed.Count == 0 || !await OwedToThisAccountAsync().ConfigureAwait(false)) return;

            foreach (var snooze in owed)
            {
                // Sent one at a time, in order, each waiting for the one before.
                var outcome = await SendAsync(snooze).ConfigureAwait(false);

                // Not sent (signed out, no token, no connection): the rest of the queue stays owed.
                if (outcome == SnoozeWriteOutcome.Retry) return;

                lock (_gate)
                {
                    // Each sent entry leaves the queue and the file at once, so a Retry further on
                    // does not send it again.
                    _owed = _owed.Where(o => o != snooze).ToList();
                    SaveOwed();
                }

                ReminderLog.Write($"snooze: {snooze.OccurrenceId} {outcome.ToString().ToLowerInvariant()}");
                // Settled on the pump once it is no longer owed.
                _pump.Post(() => Settle(snooze, outcome));
            }
        }
        finally
        {
            _sendingOwed.Release();
        }
    }

    /// <summary>
    /// Whether the current account is one the owed snoozes may be sent for: the account guard's check,
    /// read without applying anything. Another account having signed in clears everything instead.
    /// </summary>
    private async Task<bool> OwedToThisAccountAsync()
    {
        var origin = VaultSyncService.Origin();
        var userId = await VaultSyncService.EnsureAccountUserIdAsync().ConfigureAwait(false);
        ReminderAccountCheck check;

        lock (_gate) check = ReminderAccounts.Check(_account.Load(), origin, userId);

        switch (check)
        {
            case ReminderAccountCheck.Same or ReminderAccountCheck.FirstSeen:
                return true;

            case ReminderAccountCheck.SwitchedAccount:
                ReminderLog.Write("snooze: not sent; another account signed in, so the reminders armed for the one before are cleared");
                _pump.Post(ClearEverything);
                return false;

            // NeverLoaded and any other check send nothing.
            default:
                return false;
        }
    }

    /// <summary>Sends the owed snoozes again, when there are any.</summary>
    private void RetryOwed()
    {
        lock (_gate)
        {
            // Only the count is read under the gate; the send runs outside it.
            if (_owed.Count == 0) return;
        }

        SendOwedAsync();
    }

    /// <summary>Sends one snooze to the current origin.</summary>
    private static async Task<SnoozeWriteOutcome> SendAsync(OwedSnooze snooze)
    {
        try
        {
            if (!VaultSyncService.CanSyncOrigin() || !VaultSyncService.IsConnected)
                return SnoozeWriteOutcome.Retry;

            var token = await VaultSyncService.TryAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(token)) return SnoozeWriteOutcome.Retry;

            using var handler = PinnedHttp.Handler();
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
            var api = new NativeSnoozeApi(http, VaultSyncService.Origin());
            api.SetBearer(token);
            return await api.SendAsync(snooze).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ReminderLog.Write("snooze: write failed: " + ex.GetType().Name + " " + ex.Message);
            return SnoozeWriteOutcome.Retry;
        }
    }

    /// <summary>
    /// Records what delivering a snooze said: a sent one is held a little longer, a refused one is taken
    /// back from the schedule for this process to ring. Anything else stays owed.
    /// </summary>
    private void Settle(OwedSnooze snooze, SnoozeWriteOutcome outcome)
    {
        if (_disposed) return;
        // The owed entry is keyed by base occurrence. The snoozed occurrence id is rebuilt from it
        // and its ring time to find the armed toast.
        var occurrenceId = SnoozedOccurrence.For(snooze.OccurrenceId, snooze.RingAt);

        lock (_gate)
        {
            var refireAt = _armed.FirstOrDefault(a => a.OccurrenceId == occurrenceId)?.HoldUntil;
            if (refireAt is null) return; // re-snoozed since, or no longer armed

            var now = DateTimeOffset.UtcNow;

            if (outcome == SnoozeWriteOutcome.Ringing)
            {
                // A snooze the server accepted is held for a further SnoozeSettle, and a refresh
                // follows below.
                _armed = ToastPlanner.Hold(_armed, occurrenceId, now + ToastPlanner.SnoozeSettle);
            }
            else if (outcome == SnoozeWriteOutcome.Refused)
            {
                // A refused snooze's toast is taken off the schedule, and _armed changes only if
                // that removal landed.
                var entry = new ToastPlanEntry(ToastPlanAction.TakeBack, ToastPlanner.ToastId(occurrenceId), occurrenceId, null);
                _armed = ToastPlanner.Apply(_armed, CarryOut([entry]));
                ArmTakeBack(now);
            }
            else return;

            // Saved only for the two outcomes that changed _armed.
            Save(_armed);
        }

        if (outcome == SnoozeWriteOutcome.Ringing) RefreshNow();
    }

    /// <summary>
    /// Routes a notification activation by its arguments.
    /// </summary>
    private void OnActivated(string invokedArgs)
    {
        if (_disposed) return;

        switch (ToastActivation.Classify(invokedArgs))
        {
            case ToastActivationKind.SetUp:
                ReminderLog.Write("link: set up pressed on the ask");
                DeviceLinks.SetUpAsync();
                break;

            case ToastActivationKind.Press:
                OnPressed(invokedArgs);
                break;

            case ToastActivationKind.Open:
                OnOpen(invokedArgs);
                break;

            default:
                ReminderLog.Write("activator: ignored a launch that is not a task URL");
                break;
        }
    }
}
