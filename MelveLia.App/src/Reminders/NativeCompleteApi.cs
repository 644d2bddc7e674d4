using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelveLia.Crypto;

namespace MelveLia.App.Reminders;

/// <summary>
/// The device completion endpoint: POST /api/native/v1/reminder-complete with <c>occurrence_id</c>,
/// beside the snooze write. The reply's <c>result</c> says what became of the task.
/// </summary>
public sealed class NativeCompleteApi
{
    readonly HttpClient _http;
    readonly string _origin;

    public NativeCompleteApi(HttpClient http, string origin)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // Every request URL below is this value with a path appended, so it passes the sync flow's
        // origin rule once, here.
        _origin = OAuthFlow.RequireSyncOrigin(origin);
    }

    public void SetBearer(string accessToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        // The header is set on the client itself, so it goes with every later request sent through
        // this HttpClient, not only the next one.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    public async Task<CompleteOutcome> SendAsync(string occurrenceId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(occurrenceId);

        using var req = new HttpRequestMessage(HttpMethod.Post, _origin + "/api/native/v1/reminder-complete")
        {
            Content = new StringContent(JsonSerializer.Serialize(new Write { OccurrenceId = occurrenceId }), Encoding.UTF8, "application/json"),
        };
        req.Headers.Accept.ParseAdd("application/json");

        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // These statuses are matched before the success test so each keeps its own outcome; 401 is
        // reported as Unreachable, the same as having no token.
        switch (res.StatusCode)
        {
            case HttpStatusCode.Unauthorized: return CompleteOutcome.Unreachable;
            case HttpStatusCode.Forbidden: return CompleteOutcome.ReadOnly;
            case HttpStatusCode.NotFound or HttpStatusCode.Gone: return CompleteOutcome.Gone;
            case HttpStatusCode.Conflict: return CompleteOutcome.Changed;
        }
        // Any other non-success status is Failed, and the body is not read.
        if (!res.IsSuccessStatusCode) return CompleteOutcome.Failed;

        try
        {
            // An empty body throws JsonException and ends as Failed. A literal null gives a null
            // reply, and a missing or unlisted result falls to Failed too. Matching is
            // case-sensitive.
            var reply = JsonSerializer.Deserialize<Reply>(await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            return reply?.Result switch
            {
                "completed" => CompleteOutcome.Completed,
                "gone" => CompleteOutcome.Gone,
                "changed" => CompleteOutcome.Changed,
                "archived" => CompleteOutcome.Archived,
                "read_only" => CompleteOutcome.ReadOnly,
                _ => CompleteOutcome.Failed,
            };
        }
        catch (JsonException)
        {
            return CompleteOutcome.Failed;
        }
    }

    /// <summary>Why a completion did not happen, for the notice shown in its place; null when it did.</summary>
    public static string? NoticeBody(CompleteOutcome outcome) => outcome switch
    {
        CompleteOutcome.Completed => null,
        CompleteOutcome.Gone => "It was deleted, or completed somewhere else.",
        CompleteOutcome.Changed => "It changed since this reminder was sent. Open it to check.",
        CompleteOutcome.Archived => "Its list is archived.",
        CompleteOutcome.ReadOnly => "It is in a list you can only read.",
        CompleteOutcome.Unreachable => "MelveLia could not reach your account. Open it to complete it there.",
        _ => "MelveLia could not complete it. Open it to complete it there.",
    };

    sealed class Write
    {
        [JsonPropertyName("occurrence_id")] public string OccurrenceId { get; set; } = "";
    }

    sealed class Reply
    {
        [JsonPropertyName("result")] public string? Result { get; set; }
    }
}

/// <summary>The words of a completion that did not happen.</summary>
public static class CompleteWords
{
    public static string NotCompleted(string title) => $"Not completed: {title}";
}

/// <summary>
/// The payload of a reminder toast's Complete button, given back when it is pressed; encoded as
/// <see cref="SnoozePress"/> is, under its own prefix, naming the item and the signed-in user.
/// </summary>
public sealed record CompletePress(string OccurrenceId, long ItemId, long UserId, string Title)
{
    const string Prefix = "melvelia-complete:";

    /// <summary>Whether a reminder's toast carries a Complete button: a task this account may change, when completing is on.</summary>
    public static bool Shows(NativeAssignment assignment, bool canComplete)
        => canComplete && assignment.Kind == NativeAssignmentKind.Task && !assignment.ReadOnly;

    /// <summary>
    /// Both text fields are percent-escaped, so an '&amp;' or '=' inside them cannot split a pair.
    /// For example, title "Milk &amp; eggs", item 42 and user 7 encode as
    /// ...&amp;i=42&amp;u=7&amp;t=Milk%20%26%20eggs.
    /// </summary>
    public string Encode()
        => $"{Prefix}o={Uri.EscapeDataString(OccurrenceId)}&i={ItemId.ToString(CultureInfo.InvariantCulture)}" +
           $"&u={UserId.ToString(CultureInfo.InvariantCulture)}&t={Uri.EscapeDataString(Title)}";

    /// <summary>Reads a press back from toast arguments; false for anything else, or one naming no usable occurrence of its item.</summary>
    public static bool TryParse(string? arguments, [NotNullWhen(true)] out CompletePress? press)
    {
        press = null;
        if (string.IsNullOrEmpty(arguments) || !arguments.StartsWith(Prefix, StringComparison.Ordinal)) return false;

        string? occurrenceId = null, title = null;
        // userId starts at -1, so a payload with no u pair fails the check below. itemId stays 0
        // when i is missing or unreadable, and the check below decides whether that still names
        // the item.
        long itemId = 0, userId = -1;
        // Empty pieces from a doubled '&' are skipped and unknown keys are ignored. A repeated key
        // keeps its last value, and a piece with no '=' rejects the whole payload.
        foreach (var pair in arguments[Prefix.Length..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var at = pair.IndexOf('=');
            if (at < 0) return false;
            var value = pair[(at + 1)..];
            switch (pair[..at])
            {
                case "o": occurrenceId = Uri.UnescapeDataString(value); break;
                // NumberStyles.None accepts digits only, so a sign, spaces or a group separator
                // fail the parse.
                case "i": long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out itemId); break;
                // A failed parse leaves 0, which would pass the userId < 0 check, so it is put
                // back to -1.
                case "u": if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out userId)) userId = -1; break;
                case "t": title = Uri.UnescapeDataString(value); break;
            }
        }

        // A user id of 0 is accepted; only a missing or unreadable one is refused.
        if (!SnoozePress.IsOccurrenceId(occurrenceId) || !SnoozePress.NamesItem(occurrenceId!, itemId) || userId < 0) return false;

        // A blank title gets the fallback wording; any other title is clipped to
        // SnoozePress.MaxTitle.
        press = new CompletePress(occurrenceId!, itemId, userId,
            string.IsNullOrWhiteSpace(title) ? "MelveLia reminder" : SnoozePress.Clip(title, SnoozePress.MaxTitle));
        return true;
    }
}
