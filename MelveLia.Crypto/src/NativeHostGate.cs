using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelveLia.Crypto;

/// <summary>The native host's decisions on who may talk to whom, and on what the person is asked
/// before a request is acted on.</summary>
public static class NativeHostGate
{
    /// <summary>How long a consent dialog waits for the person before it answers no.</summary>
    public static TimeSpan ConfirmTimeout { get; } = TimeSpan.FromSeconds(30);

    private const int PromptFieldLength = 80;

    /// <summary>
    /// Answers one request that pairing does not: flooding callers are refused, a paired and trusted
    /// browser (<paramref name="wired"/> true) fills and saves on its own, an update or a new website
    /// for a login comes only through the browser helper and always asks, drafts are for a trusted
    /// browser only, and everything else is handed to <paramref name="dispatch"/> as it is.
    /// <paramref name="wired"/> is null for a caller that is not the browser helper.
    /// </summary>
    public static NativeHostServed Serve(string json, NativeHostConnectionLimit limit, Func<string, string> dispatch,
        Func<NativeHostRequest, NativeHostConsent> ask, bool? wired, bool available)
    {
        // This is checked before the limit, so requests made while the app is down use none of the
        // caller's allowance.
        if (!available) return new(NativeHostProtocol.ErrorJson("app not running"), null);
        if (!limit.TryTake())
            return new(NativeHostProtocol.ErrorJson("busy"), $"refused: too many requests from {limit.Caller}");

        NativeHostRequest? request = null;
        // Malformed JSON leaves the request null, and it falls through to the unknown-request path
        // below.
        try { request = NativeHostProtocol.ParseRequest(json); } catch (JsonException) { }
        (NativeHostVerb Verb, string Origin, string? Login)? asked = request switch
        {
            NativeHostRequest.Fill f => (NativeHostVerb.Fill, f.Origin, f.Id),
            NativeHostRequest.Save s => (NativeHostVerb.Save, s.Origin, null),
            NativeHostRequest.Update u => (NativeHostVerb.Update, u.Origin, u.Id),
            NativeHostRequest.AddWebsite a => (NativeHostVerb.AddWebsite, a.Origin, a.Id),
            _ => null,
        };
        // Unknown requests get no log line. Draft requests are refused unless wired is true;
        // everything else goes to dispatch unasked.
        if (asked is not { } known)
            return new(request is NativeHostRequest.SaveDraft or NativeHostRequest.Draft or NativeHostRequest.FinishDraft
                    or NativeHostRequest.ChangeFromDraft or NativeHostRequest.DiscardDraft && wired != true
                ? NativeHostProtocol.ErrorJson("not paired")
                : dispatch(json), null);
        var (verb, origin, login) = known;

        // An update or a new website from a program other than the browser helper is refused
        // without asking anyone.
        if (wired is null && verb is NativeHostVerb.Update or NativeHostVerb.AddWebsite)
            return new(NativeHostProtocol.ErrorJson("refused"),
                NativeHostLog.Record(verb, origin, login, limit.Caller, NativeHostOutcome.Refused, false));

        // Anyone but a paired, trusted browser is asked. An update or a new website always is.
        bool asking = wired != true || verb is NativeHostVerb.Update or NativeHostVerb.AddWebsite;
        var consent = asking ? ask(request!) : NativeHostConsent.Yes;
        var (reply, outcome) = consent switch
        {
            NativeHostConsent.Yes => dispatch(json) is var done && IsError(done)
                ? (done, NativeHostOutcome.Failed) : (done, NativeHostOutcome.Fulfilled),
            // Nothing the request could be given, so nobody was asked.
            NativeHostConsent.Disabled => (NativeHostProtocol.ErrorJson("no login"), NativeHostOutcome.Refused),
            _ => (NativeHostProtocol.ErrorJson("refused"), NativeHostOutcome.Declined),
        };
        // The dialog counts as shown only when someone was asked and the answer was not Disabled.
        return new(reply, NativeHostLog.Record(verb, origin, login, limit.Caller, outcome,
            asking && consent != NativeHostConsent.Disabled));
    }

    /// <summary>The question for a save, or null while the vault is locked.</summary>
    public static NativeHostSavePrompt? PromptForSave(NativeHostRequest.Save save, bool unlocked)
        => unlocked
            ? new(save.Origin, PromptField(save.Url), PromptField(save.Title), PromptField(save.Username))
            : null;

    /// <summary>The question for an update, or null while the vault is locked.</summary>
    public static NativeHostUpdatePrompt? PromptForUpdate(NativeHostRequest.Update update, bool unlocked)
        => unlocked ? new(update.Origin, PromptField(update.Username)) : null;

    /// <summary>The question for adding a website to a login, or null when the vault is locked or
    /// the login is not there.</summary>
    public static NativeHostAddWebsitePrompt? PromptForAddWebsite(NativeHostRequest.AddWebsite add, bool unlocked,
        IReadOnlyList<LoginEntry> entries)
    {
        if (!unlocked || entries.FirstOrDefault(e => e.Id == add.Id && e.IsLogin && !e.IsDeleted) is not { } login)
            return null;
        return new(add.Origin, PromptField(login.ListLabel()), PromptField(login.Username),
            PromptField(NativeHostProtocol.SavedFor(login.Url)));
    }

    /// <summary>Text from a page or a login made fit for one line of a dialog: control and
    /// formatting characters (direction overrides among them) dropped, white space collapsed, and
    /// shortened past 80 characters, so it cannot pose as another line of the question.</summary>
    public static string PromptField(string? text)
    {
        var line = new StringBuilder();
        foreach (char c in text ?? "")
        {
            // A run of white space becomes one space, and leading white space is dropped. Trailing
            // space goes at TrimEnd.
            if (char.IsWhiteSpace(c)) { if (line.Length > 0 && line[^1] != ' ') line.Append(' '); }
            else if (char.GetUnicodeCategory(c) is not (UnicodeCategory.Control or UnicodeCategory.Format)) line.Append(c);
        }
        string one = line.ToString().TrimEnd();
        // A 100-character line keeps its first 79 characters plus "…", 80 in all.
        return one.Length <= PromptFieldLength ? one : one[..(PromptFieldLength - 1)] + "…";
    }

    /// <summary>Whether the pipe's client runs the browser helper at <paramref name="expectedPath"/>.</summary>
    public static bool IsProxyImage(string? image, string expectedPath) => IsAppImage(image, expectedPath);

    /// <summary>Whether the pipe's other end runs <paramref name="expectedPath"/>. An image that
    /// cannot be read is never a match.</summary>
    public static bool IsAppImage(string? image, string expectedPath)
    {
        if (string.IsNullOrWhiteSpace(image) || string.IsNullOrWhiteSpace(expectedPath)) return false;
        try
        {
            // Both paths are made full before comparing, and the case is ignored on Windows, so
            // differently written paths to one file match.
            return string.Equals(Path.GetFullPath(image), Path.GetFullPath(expectedPath),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    private static bool IsError(string reply)
        => JsonNode.Parse(reply) is JsonObject o && (string?)o["type"] == "error";
}

public enum NativeHostConsent
{
    Yes,
    No,
    /// <summary>Not asked: the request would be given nothing.</summary>
    Disabled,
}

/// <summary>One served request: the reply for the browser and the line for native-host.log, if any.</summary>
public sealed record NativeHostServed(string ReplyJson, string? LogLine);

public sealed record NativeHostSavePrompt(string Origin, string Url, string Title, string Username)
{
    public bool FromUnpairedBrowser { get; init; }
}

public sealed record NativeHostUpdatePrompt(string Origin, string Username);

public sealed record NativeHostAddWebsitePrompt(string Origin, string Title, string Username, string SavedFor)
{
    public string Question() => $"Also use this login on {NativeHostProtocol.SavedFor(Origin)}?";
}
