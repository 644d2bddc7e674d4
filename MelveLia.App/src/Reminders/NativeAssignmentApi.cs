using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelveLia.Crypto;

namespace MelveLia.App.Reminders;

/// <summary>
/// The reminders the account asks this PC to ring, as read in one zone.
/// </summary>
/// <param name="Zone">The zone the server resolved the times in: the one asked for, or the account's own when it could not load that one.</param>
/// <param name="Truncated">The server capped the response.</param>
/// <param name="FiredRecently">Occurrences the server says rang lately; null when the answer does not say.</param>
/// <param name="WithdrawnIds">Occurrences the server withdrew since it last handed them out.</param>
public sealed record NativeAssignmentSet(
    IReadOnlyList<NativeAssignment> Assignments,
    string? Zone,
    bool Truncated,
    IReadOnlyList<string>? FiredRecently,
    IReadOnlyList<string> WithdrawnIds)
{
    public static readonly NativeAssignmentSet Empty = new([], null, false, null, []);

    /// <summary>Whether the server says it withdrew <paramref name="occurrenceId"/>.</summary>
    public bool Withdrawn(string occurrenceId) => WithdrawnIds.Contains(occurrenceId, StringComparer.Ordinal);
}

/// <summary>How a reminder read came back.</summary>
public enum NativeReminderOutcome { Ok, Unauthorized, Forbidden, Failed }

/// <summary>One read of the assignment feed: its outcome, and the set when it was read.</summary>
public sealed record NativeAssignmentFetch(NativeReminderOutcome Outcome, NativeAssignmentSet? Set);

/// <summary>
/// The assignment feed: GET /api/native/v1/reminder-assignments?tz=…, beside the snooze write.
/// </summary>
/// <remarks>
/// The feed needs the <c>reminders:read</c> scope. A grant's scope is fixed when its token is minted
/// and no refresh widens it, so a 403 from a grant made before the app asked for that scope stays a
/// 403 until the user signs in again.
/// </remarks>
public sealed class NativeAssignmentApi
{
    internal const string Path = "/api/native/v1/reminder-assignments";

    readonly HttpClient _http;
    readonly string _origin;

    public NativeAssignmentApi(HttpClient http, string origin)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _origin = OAuthFlow.RequireSyncOrigin(origin);
    }

    public void SetBearer(string accessToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        // This sets the client's default headers, so every later request through this HttpClient
        // carries the token.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    /// <summary>Reads the set in <paramref name="tz"/> (an IANA id), or in the account's zone when null.</summary>
    public async Task<NativeAssignmentFetch> FetchAsync(string? tz, CancellationToken ct = default)
    {
        // There is no catch here: network faults and cancellation reach the caller as exceptions,
        // not as Failed.
        using var res = await _http.GetAsync(Url(_origin, Path, tz), ct).ConfigureAwait(false);
        // 401 and 403 are kept apart because a 403 does not clear on a token refresh; only signing
        // in again changes the grant's scope.
        if (res.StatusCode == HttpStatusCode.Unauthorized) return new(NativeReminderOutcome.Unauthorized, null);
        if (res.StatusCode == HttpStatusCode.Forbidden) return new(NativeReminderOutcome.Forbidden, null);
        if (!res.IsSuccessStatusCode) return new(NativeReminderOutcome.Failed, null);

        var set = Read(await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        // A success status whose body cannot be read counts as Failed, with no set.
        return new(set is null ? NativeReminderOutcome.Failed : NativeReminderOutcome.Ok, set);
    }

    internal static string Url(string origin, string path, string? tz)
        => origin + path + (tz is null ? "" : "?tz=" + Uri.EscapeDataString(tz));

    /// <summary>A set from the feed's JSON, shared with the stream; null when it cannot be read.</summary>
    internal static NativeAssignmentSet? Read(string json)
    {
        SetDto? dto;
        try { dto = JsonSerializer.Deserialize<SetDto>(json); }
        catch (JsonException) { return null; }
        // A missing or null "assignments" makes the whole body unreadable, while an empty list is
        // a valid empty set.
        if (dto?.Assignments is null) return null;

        var assignments = dto.Assignments
            .OfType<AssignmentDto>()
            .Where(a => SnoozePress.IsOccurrenceId(a.OccurrenceId) && a.FireAt is not null)
            .Select(a => new NativeAssignment(
                a.OccurrenceId!, a.FireAt!.Value, a.ItemId, a.ListId,
                string.IsNullOrWhiteSpace(a.Title) ? "MelveLia reminder" : a.Title.Trim(),
                a.Body ?? "", a.ListName ?? "", a.Url ?? "", a.Priority, KindOf(a.Kind),
                a.SnoozeMinutes is > 0 and <= SnoozePress.MaxMinutes ? a.SnoozeMinutes : SnoozeWords.DefaultMinutes,
                a.ReadOnly) { Revision = a.Revision ?? "" })
            .ToList();

        // A blank zone reads as none. FiredRecently stays null when absent, so "does not say"
        // differs from an empty list, and an absent withdrawn list becomes empty.
        return new NativeAssignmentSet(assignments, string.IsNullOrWhiteSpace(dto.Zone) ? null : dto.Zone,
            dto.Truncated, dto.FiredRecently, dto.Withdrawn ?? []);
    }

    /// <summary>
    /// Any unknown or missing kind reads as a task.
    /// </summary>
    static NativeAssignmentKind KindOf(string? kind) => kind switch
    {
        "birthday" => NativeAssignmentKind.Birthday,
        "reach_out" => NativeAssignmentKind.ReachOut,
        _ => NativeAssignmentKind.Task,
    };

    sealed class SetDto
    {
        [JsonPropertyName("assignments")] public List<AssignmentDto?>? Assignments { get; set; }
        [JsonPropertyName("tz")] public string? Zone { get; set; }
        [JsonPropertyName("truncated")] public bool Truncated { get; set; }
        [JsonPropertyName("fired_recently")] public List<string>? FiredRecently { get; set; }
        [JsonPropertyName("withdrawn")] public List<string>? Withdrawn { get; set; }
    }

    sealed class AssignmentDto
    {
        [JsonPropertyName("occurrence_id")] public string? OccurrenceId { get; set; }
        [JsonPropertyName("fire_at")] public DateTimeOffset? FireAt { get; set; }
        [JsonPropertyName("item_id")] public long ItemId { get; set; }
        [JsonPropertyName("list_id")] public long ListId { get; set; }
        [JsonPropertyName("title")] public string? Title { get; set; }
        [JsonPropertyName("body")] public string? Body { get; set; }
        [JsonPropertyName("list_name")] public string? ListName { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("priority")] public int Priority { get; set; }
        [JsonPropertyName("kind")] public string? Kind { get; set; }
        [JsonPropertyName("snooze_minutes")] public int SnoozeMinutes { get; set; }
        [JsonPropertyName("read_only")] public bool ReadOnly { get; set; }
        [JsonPropertyName("revision")] public string? Revision { get; set; }
    }
}
