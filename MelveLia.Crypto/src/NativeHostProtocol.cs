using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelveLia.Crypto;

/// <summary>
/// The messages between the browser extension and MelveLia: JSON objects named by "type"
/// (README, "Browser connector"). <see cref="Handle"/> answers one request from the state it is
/// handed; consent and pairing are asked before it, by the app.
/// </summary>
public static class NativeHostProtocol
{
    public static string ErrorJson(string error) => Json("error", new JsonObject { ["error"] = error });

    public static bool RequestIsUnlock(string json) => TryParse(json) is NativeHostRequest.Unlock;

    /// <summary>The request, or null for a message of no known type or missing what its type needs.
    /// Throws <see cref="JsonException"/> when it is not JSON.</summary>
    public static NativeHostRequest? ParseRequest(string json)
    {
        if (JsonNode.Parse(json) is not JsonObject m) return null;
        // The origin is normalised once. One that fails to parse becomes null, so every type that
        // needs it falls to null below.
        string? origin = TryParsePageOrigin(Text(m, "origin"), out var o) ? o : null;
        // Text gives null for a value that is not a string, so a numeric id counts as missing.
        string? id = Text(m, "id");

        return Text(m, "type") switch
        {
            "status" => new NativeHostRequest.Status(),
            "unlock" => new NativeHostRequest.Unlock(),
            "logins" when origin is not null => new NativeHostRequest.Logins(origin),
            "fill" when origin is not null && id is not null => new NativeHostRequest.Fill(id, origin),
            "save" when origin is not null && Text(m, "password") is { Length: > 0 } password =>
                new NativeHostRequest.Save(origin,
                    TryParsePageOrigin(Text(m, "url"), out var at) && at == origin ? Text(m, "url")! : origin,
                    Text(m, "title") ?? "", Text(m, "username") ?? "", password),
            "update" when origin is not null && id is not null && Text(m, "password") is { Length: > 0 } password =>
                new NativeHostRequest.Update(id, origin, Text(m, "username") ?? "", password),
            "addWebsite" when origin is not null && id is not null => new NativeHostRequest.AddWebsite(id, origin),
            "saveDraft" when origin is not null && Text(m, "password") is { Length: > 0 } password =>
                new NativeHostRequest.SaveDraft(origin, password, Text(m, "title") ?? "", Text(m, "change"), Text(m, "changes")),
            "draft" when origin is not null && id is not null => new NativeHostRequest.Draft(id, origin),
            "finishDraft" when origin is not null && id is not null =>
                new NativeHostRequest.FinishDraft(id, origin, Text(m, "username") ?? "", Text(m, "note")),
            "changeFromDraft" when origin is not null && id is not null && Text(m, "login") is { } login =>
                new NativeHostRequest.ChangeFromDraft(id, origin, login),
            "discardDraft" when origin is not null && id is not null => new NativeHostRequest.DiscardDraft(id, origin),
            "pair" when Text(m, "key") is { } key => new NativeHostRequest.Pair(key, Text(m, "browser")),
            "autotype" => new NativeHostRequest.AutoType(origin),
            _ => null,
        };
    }

    /// <summary>The reply to one request. With no app (<see cref="NativeHostState.Disconnected"/>)
    /// status and unlock say so, and everything else is "app not running".</summary>
    public static string Handle(string json, NativeHostState state)
    {
        NativeHostRequest? request = TryParse(json);
        if (request is null) return ErrorJson("bad request");

        // Status and unlock are answered even with no app, before the checks below.
        if (request is NativeHostRequest.Status) return Status(state, state.Unlocked);
        // With no unlock hook, the current state is reported.
        if (request is NativeHostRequest.Unlock) return Status(state, state.RequestUnlock?.Invoke() ?? state.Unlocked);
        // App running is checked before locked, so a stopped app is never reported as locked.
        if (!state.AppRunning) return ErrorJson("app not running");
        // Pairing and Auto-Type are served on the app's connection, never from here.
        if (request is NativeHostRequest.Pair or NativeHostRequest.AutoType) return ErrorJson("refused");
        if (!state.Unlocked) return ErrorJson("locked");

        switch (request)
        {
            case NativeHostRequest.Logins logins:
                var offered = new JsonArray();
                // Only logins with a password that fill on this page or on its site are listed.
                foreach (var e in state.Entries.Where(e => Releases(e, logins.Origin)))
                    offered.Add(new JsonObject { ["id"] = e.Id, ["title"] = e.ListLabel(), ["username"] = e.Username });
                return Json("logins", new JsonObject { ["logins"] = offered });

            case NativeHostRequest.Fill fill:
                if (!FillWouldRelease(fill, state)) return ErrorJson("no login");
                // FillWouldRelease found this login, so it cannot be null here.
                var filled = Login(state, fill.Id)!;
                state.Released?.Invoke(filled.Id);
                return Json("fill", new JsonObject
                {
                    ["id"] = filled.Id, ["username"] = filled.Username, ["password"] = filled.Password,
                });

            case NativeHostRequest.Save save:
                // A missing save hook gives null, which Done reports as ok false.
                return Done("save", state.SaveEntry?.Invoke(new LoginEntry
                {
                    Id = Guid.NewGuid().ToString(), Title = save.Title, Username = save.Username,
                    Password = save.Password, Url = save.Url,
                }));

            case NativeHostRequest.Update update:
                return Login(state, update.Id) is { } updated
                    ? Done("update", state.UpdatePassword?.Invoke(updated, update.Password))
                    : ErrorJson("no login");

            case NativeHostRequest.AddWebsite add:
                return Login(state, add.Id) is { } adding
                    ? Done("addWebsite", state.AddWebsite?.Invoke(adding, add.Origin))
                    : ErrorJson("no login");

            case NativeHostRequest.SaveDraft draft:
                return SaveDraft(draft, state);

            case NativeHostRequest.Draft asked:
                return state.Drafts?.Find(asked.Id, asked.Origin) is { } parked
                    ? Json("draft", new JsonObject
                    {
                        ["id"] = parked.Id, ["origin"] = parked.Origin, ["password"] = parked.Password,
                        ["changes"] = parked.Changes,
                    })
                    : ErrorJson("no draft");

            case NativeHostRequest.FinishDraft finish:
                return WithDraft(state, finish.Id, finish.Origin, "finishDraft",
                    d => state.FinishDraft?.Invoke(d, finish.Username, finish.Note) ?? false);

            case NativeHostRequest.ChangeFromDraft change:
                return Login(state, change.Login) is { } login
                    ? WithDraft(state, change.Id, change.Origin, "changeFromDraft",
                        d => state.ChangeFromDraft?.Invoke(d, login) ?? false)
                    : ErrorJson("no login");

            case NativeHostRequest.DiscardDraft discard:
                // The removal is the work: the parked draft goes whatever the vault says.
                return WithDraft(state, discard.Id, discard.Origin, "discardDraft",
                    d => state.DiscardDraft?.Invoke(d) ?? false, forgetAnyway: true);
        }

        return ErrorJson("bad request");
    }

    /// <summary>Whether a fill would hand out a password: the vault is unlocked and the login fills
    /// on the page's site.</summary>
    public static bool FillWouldRelease(NativeHostRequest.Fill fill, NativeHostState state)
        => state.Unlocked && Login(state, fill.Id) is { } e && Releases(e, fill.Origin);

    /// <summary>Whether one of the entry's websites fills on <paramref name="origin"/> by its own
    /// rule: the address alone, or the whole site (its host and the hosts under it).</summary>
    public static bool FillsOnOrigin(string origin, LoginEntry entry)
    {
        if (!TryParsePageOrigin(origin, out var page)) return false;
        var pageUri = new Uri(page);
        foreach (var site in LoginWebsites.Of(entry))
        {
            if (site.Match == WebsiteMatch.Never || WebsiteUri(site.Url) is not { } uri) continue;
            // ThisAddress compares the whole origin, port included. The whole-site rule compares
            // scheme and host only.
            if (site.Match == WebsiteMatch.ThisAddress
                    ? OriginOf(uri) == page
                    : SchemeFits(uri, pageUri) && UnderHost(pageUri.Host, uri.Host))
                return true;
        }
        return false;
    }

    /// <summary>The entry's website on the same site as <paramref name="origin"/> (the same
    /// registrable domain), for a fill that is not its own address; null when none is.</summary>
    public static string? SameSiteWebsite(string origin, LoginEntry entry)
    {
        if (!TryParsePageOrigin(origin, out var page)) return null;
        var pageUri = new Uri(page);
        return LoginWebsites.Of(entry).FirstOrDefault(site => site.Match != WebsiteMatch.Never
            && WebsiteUri(site.Url) is { } uri && SchemeFits(uri, pageUri)
            && SiteOf(uri.Host) == SiteOf(pageUri.Host))?.Url;
    }

    /// <summary>How a website reads in a sentence: its host, with the scheme and port only when
    /// they are not plain https.</summary>
    public static string SavedFor(string url)
    {
        if (WebsiteUri(url) is not { } uri) return url.Trim();
        string host = uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host;
        return uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort ? host : OriginOf(uri);
    }

    /// <summary>The origin (scheme, host, port) of an http(s) page address, lower-cased.</summary>
    public static bool TryParsePageOrigin(string? text, [NotNullWhen(true)] out string? origin)
    {
        origin = null;
        if (string.IsNullOrWhiteSpace(text) || !Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri)) return false;
        // && binds tighter than ||: a scheme other than http(s) fails, and so does an empty host.
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp || uri.Host.Length == 0) return false;
        origin = OriginOf(uri);
        return true;
    }

    private static NativeHostRequest? TryParse(string json)
    {
        try
        {
            return ParseRequest(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string Status(NativeHostState state, bool unlocked) => Json("status", new JsonObject
    {
        ["app"] = state.AppRunning,
        ["unlocked"] = unlocked,
        ["pairing"] = state.Pairing,
        ["paired"] = state.Paired,
        ["autoType"] = state.AutoType,
    });

    private static string SaveDraft(NativeHostRequest.SaveDraft draft, NativeHostState state)
    {
        LoginEntry? changes = null;
        // A change id that names no login refuses the draft. Without one, changes stays null.
        if (draft.Change is not null && (changes = Login(state, draft.Change)) is null) return ErrorJson("no login");

        // Kept in the vault as a login holding the password, with the extension's note that finishing the sign-up drops;
        // the draft waits here too until then.
        var reserved = new LoginEntry
        {
            Id = Guid.NewGuid().ToString(), Title = draft.Title, Url = draft.Origin, Password = draft.Password,
            Notes = draft.Changes ?? "",
        };
        // The draft is parked only after the vault kept the login, and nothing is saved when there
        // is nowhere to park it.
        if (state.Drafts is null || state.SaveDraft?.Invoke(reserved, changes) != true) return Done("saveDraft", false);
        state.Drafts.Add(reserved.Id, draft.Origin, draft.Password, draft.Changes);
        return Json("saveDraft", new JsonObject { ["ok"] = true, ["id"] = reserved.Id });
    }

    private static string WithDraft(NativeHostState state, string id, string origin, string type,
        Func<NativeHostDrafts.Draft, bool> act, bool forgetAnyway = false)
    {
        if (state.Drafts?.Find(id, origin) is not { } draft) return ErrorJson("no draft");
        bool ok = act(draft);
        // A failed action keeps the draft for another try, unless the caller asked to forget it
        // anyway.
        if (ok || forgetAnyway) state.Drafts.Forget(draft.Id);
        return Done(type, ok);
    }

    private static bool Releases(LoginEntry e, string origin)
        => e.Password.Length > 0 && (FillsOnOrigin(origin, e) || SameSiteWebsite(origin, e) is not null);

    private static LoginEntry? Login(NativeHostState state, string id)
        => state.Entries.FirstOrDefault(e => e.Id == id && e.IsLogin && !e.IsDeleted);

    /// <summary>
    /// A null result counts as not done.
    /// </summary>
    private static string Done(string type, bool? ok) => Json(type, new JsonObject { ["ok"] = ok == true });

    private static string Json(string type, JsonObject body)
    {
        // "type" is put first, so it leads every reply.
        body.Insert(0, "type", type);
        return body.ToJsonString();
    }

    private static string? Text(JsonObject m, string key)
        => m[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    // A saved website may be a bare host.
    private static Uri? WebsiteUri(string url)
    {
        string text = url.Trim();
        if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Host.Length > 0
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) ? uri : null;
    }

    private static string OriginOf(Uri uri)
        => uri.Scheme + "://" + uri.Host.ToLowerInvariant() + (uri.IsDefaultPort ? "" : ":" + uri.Port);

    // A login kept for http also fills its https page; never the other way round.
    private static bool SchemeFits(Uri site, Uri page) => site.Scheme == page.Scheme || page.Scheme == Uri.UriSchemeHttps;

    private static bool UnderHost(string pageHost, string siteHost)
    {
        if (siteHost.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) siteHost = siteHost[4..];
        return pageHost.Equals(siteHost, StringComparison.OrdinalIgnoreCase)
            || pageHost.EndsWith("." + siteHost, StringComparison.OrdinalIgnoreCase);
    }

    // The registrable domain, without a public-suffix list: the last two labels, or three under a
    // country's common second level (example.co.uk).
    private static string SiteOf(string host)
    {
        // An IP address is its own site.
        if (Uri.CheckHostName(host) is UriHostNameType.IPv4 or UriHostNameType.IPv6) return host;
        string[] labels = host.ToLowerInvariant().Split('.');
        // For example, "a.shop.example.co.uk" gives "example.co.uk", "login.example.de" gives
        // "example.de", and a one-label host stays whole.
        int keep = labels.Length >= 3 && labels[^1].Length == 2
            && labels[^2] is "co" or "com" or "net" or "org" or "gov" or "edu" or "ac" or "ne" or "or" or "go" ? 3 : 2;
        return string.Join('.', labels.TakeLast(keep));
    }
}
