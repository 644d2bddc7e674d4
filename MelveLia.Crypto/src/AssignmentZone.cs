using System;
using System.Threading;

namespace MelveLia.Crypto
{
    /// <summary>
    /// A desk's zone as a KEEP reading, not a configuration setting.
    ///
    /// Two rules sit on this type.
    ///
    /// 1. The zone is read once, and only once, here. The datum GET, the stream
    ///    GET and every poll afterwards build their URL from that single
    ///    reading, so all of them resolve the desk to the same stored Day. The
    ///    client must never consult the zone again on its own: re-reading it per
    ///    request is the race, letting two calls cross a timezone change
    ///    disagree about which Day the desk is showing.
    ///
    /// 2. A reading moves the desk only from its caller.
    ///    Recheck() - which a caller runs when the zone may have changed
    ///    mid-stream, e.g. on a network-restore edge - reports a move and
    ///    cancels the connections issued under the old reading.
    ///    Actually reconnecting is the caller's decision, and it carries the
    ///    new IANA id. One reading, so every endpoint of the reconnect agrees
    ///    on the same Day.
    ///
    /// A failed or empty reading is null rather than a zone: the client then
    /// sends no zone at all. A throw out of the zone lookup is caught and
    /// treated the same way, so a desk with unreadable zone data still composes.
    /// </summary>
    public sealed class AssignmentZone
    {
        private readonly Func<string?> _read;
        private string? _zone;
        private readonly object _gate = new();

        // The same desk may sit in two banks, and each owns its own connection.
        // A move cancels exactly the connections issued under the reading it
        // supersedes, and a new source is minted for the reading it installs:
        // every connection sees exactly one move, whatever else shares the desk.
        private CancellationTokenSource _moved = new();

        public AssignmentZone(Func<string?> read)
        {
            _read = read ?? throw new ArgumentNullException(nameof(read));
            // A failed first read starts the desk with no zone, the same as an empty one.
            _zone = TryRead(out var zone) ? zone : null;
        }

        /// <summary>This PC's own zone, as the OS reports it.</summary>
        public static AssignmentZone ForThisPc()
            => new(static () => ReadThisPc());

        /// <summary>The zone every request from this assignment asks under, or null for none.</summary>
        public string? Zone
        {
            get { lock (_gate) { return _zone; } }
        }

        /// <summary>
        /// True when the given zone is the current reading.
        /// </summary>
        public bool IsCurrent(string? asked)
            => string.Equals(asked, Zone, StringComparison.Ordinal);

        /// <summary>
        /// Reads the zone again, for after a connectivity edge. If it changed,
        /// cancels the connections issued under the old reading and installs the
        /// new one. Returns true only on an actual move.
        ///
        /// It does not reconnect: a caller whose connection was cancelled gets
        /// fresh connections through its own path, which composes against the
        /// new zone naturally.
        /// </summary>
        public bool Recheck()
        {
            // A throwing read leaves the old reading in place and cancels nothing. An empty read
            // succeeds as null and can move the desk.
            if (!TryRead(out var now))
                return false;

            CancellationTokenSource spent;
            lock (_gate)
            {
                // An identical reading is not a move, and live connections are left running. A
                // reading that went from a zone to empty, or the reverse, does count as a move.
                if (string.Equals(now, _zone, StringComparison.Ordinal))
                    return false;
                _zone = now;
                spent = _moved;
                // Connections issued from now on get this fresh source, so each one sees at most
                // one move.
                _moved = new CancellationTokenSource();
            }
            // Cancel runs registered callbacks synchronously on this thread, so it is called after
            // the gate is released. Those callbacks then never run while the gate is held, and
            // another thread's Connect or Zone is not kept waiting on them.
            spent.Cancel();
            return true;
        }

        /// <summary>
        /// A connection carrying the caller's own stop token plus exactly one
        /// move. The zone is captured here, from the reading current right
        /// now, and URLs built later must use this one - reading the property
        /// again at build time could pair an old stream with a new zone.
        /// </summary>
        public ZonedConnection Connect(CancellationToken stop)
        {
            // The zone and the move token are taken under one lock, so a connection never pairs
            // the new zone with the old token. Such a pair would be cancelled by a move it had
            // already seen.
            lock (_gate)
                return new ZonedConnection(_zone, _moved.Token, stop);
        }

        /// <summary>
        /// Clears the BCL's cached zone data and reads this machine's zone again.
        /// The point is to see a change made while the process is running - left
        /// cached, the answer is whatever the offset was when it started.
        /// </summary>
        public static string? ReadThisPc()
        {
            TimeZoneInfo.ClearCachedData();
            return Iana(TimeZoneInfo.Local);
        }

        /// <summary>
        /// The zone as its IANA id. A Windows id is mapped on the way out.
        /// </summary>
        public static string? Iana(TimeZoneInfo zone)
        {
            ArgumentNullException.ThrowIfNull(zone);
            return Iana(zone.Id, zone.HasIanaId);
        }

        /// <summary>
        /// The mapping itself, taking the BCL's two facts about an id directly so
        /// it can be driven without a configured zone.
        /// </summary>
        public static string? Iana(string id, bool hasIanaId)
        {
            ArgumentNullException.ThrowIfNull(id);
            // An id already marked IANA skips the mapping. A Windows id with no IANA mapping
            // yields null.
            if (!hasIanaId && !TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out id!))
                return null;
            if (string.IsNullOrWhiteSpace(id) || string.Equals(id, "Local", StringComparison.OrdinalIgnoreCase))
                return null; // .NET calls this machine's zone "Local", and KEEP has no such name
            return id;
        }

        private bool TryRead(out string? zone)
        {
            try
            {
                zone = _read();
                // Trimming makes " Europe/Paris " equal "Europe/Paris" under the ordinal
                // comparisons above. Whitespace-only becomes null.
                zone = string.IsNullOrWhiteSpace(zone) ? null : zone.Trim();
                return true;
            }
            catch (Exception)
            {
                zone = null;
                return false;
            }
        }
    }

    /// <summary>
    /// One connection's cancellation: the caller's stop token plus a zone move.
    /// Linked cancellation tokens carry no cancellation reason, so
    /// which fired is read here, where the tokens are both known.
    /// </summary>
    public sealed class ZonedConnection : IDisposable
    {
        private readonly CancellationTokenSource _linked;
        private readonly CancellationToken _moved;
        private readonly CancellationToken _stop;

        internal ZonedConnection(string? zone, CancellationToken moved, CancellationToken stop)
        {
            Zone = zone;
            _moved = moved;
            _stop = stop;
            _linked = CancellationTokenSource.CreateLinkedTokenSource(stop, moved);
        }

        /// <summary>The IANA id the endpoint URLs carry, or null.</summary>
        public string? Zone { get; }

        /// <summary>
        /// This fires on either token. When both have fired, Moved reports false, because the
        /// caller's stop takes precedence.
        /// </summary>
        public CancellationToken Token => _linked.Token;

        /// <summary>True when the token fired because the zone reading moved.</summary>
        public bool Moved => _moved.IsCancellationRequested && !_stop.IsCancellationRequested;

        /// <summary>
        /// Only the linked source is owned here. The move source belongs to the AssignmentZone.
        /// </summary>
        public void Dispose() => _linked.Dispose();
    }
}
