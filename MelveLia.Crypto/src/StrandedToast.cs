/*
 * Two immutable positional records, each pairing an entry with a DateTimeOffset; they compare by
 * value.
 */
using System;

namespace MelveLia.Crypto;

public sealed record StrandedToast(ScheduledToast Entry, DateTimeOffset WallClockHere);

public sealed record StrandedReminder(NativeAssignment Item, DateTimeOffset WallClockHere);
