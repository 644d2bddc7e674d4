using System;
using System.Collections.Generic;
using System.Linq;

namespace MelveLia.App.Views.Panes;

/// <summary>
/// Settings was eleven panels on one scroll. Now it is a column of pages and a
/// question box, and this is what decides which page a setting lives on.
///
/// Pure, for the same reason every other piece here is: the decisions that hold
/// Settings together were buried in code-behind where a plain build cannot run
/// them. The shell stays dumb — it reads the navigation and asks here.
/// </summary>
public static class SettingsMenu
{
    // Pages. Ids, not Lucide names, because names should be able to change when
    // the icon set does without anything else noticing.
    public const string Account = "account";
    /// <summary>
    /// These strings are deep-link targets and are repeated as literals in the PageId of every
    /// entry in Rows. If one is renamed here but not there, that page's rows are checked against a
    /// page id Pages no longer has. Their label match then falls back to Account's.
    /// </summary>
    public const string Passwords = "passwords";
    public const string BreachCheck = "breachcheck";
    public const string Security = "security";
    public const string Appearance = "appearance";
    public const string Startup = "startup";
    public const string AutoType = "autotype";
    public const string Browser = "browser";
    public const string Transfer = "transfer";
    public const string About = "about";
    public const string Developer = "developer";
    public const string Disconnect = "disconnect";

    /// <summary>The heading over a group of pages, as Figma captured it.</summary>
    public static string ZoneTitle(SettingsZone zone) => zone switch
    {
        SettingsZone.Account => "Account",
        SettingsZone.ThisPc => "This PC",
        SettingsZone.Help => "Help",
        SettingsZone.Developer => "Developer",
        _ => "",
    };

    /// <summary>
    /// Never returns null. An unknown id gets Pages[0], which is Account only because Account is
    /// listed first. Reordering Pages changes the fallback.
    /// </summary>
    public static SettingsPage Page(string id)
        => Pages.FirstOrDefault(p => p.Id == id) ?? Pages[0];

    /// <summary>
    /// "Account" is both this connection and the vault,
    /// so a PC with no vault is never told to go there for a vault matter.
    /// </summary>
    public static string Label(SettingsPage page, bool passwordsOn)
        => page.Id == Account && !passwordsOn ? "Account" : page.Label;

    /// <summary>
    /// The one line under the stage title, by what these pages are FOR rather than by how a
    /// station describes itself. One copy that survives a page's function changing.
    /// </summary>
    public static string Subtitle(SettingsPage page, bool passwordsOn)
        => passwordsOn ? page.Subtitle : page.Id switch
        {
            Account => "Your MelveLia account. Reminders ring on this PC through it.",
            Appearance => "How MelveLia looks on this PC.",
            Browser => "Where MelveLia and the links in your notes open.",
            About => "Version and updates.",
            Disconnect => "Stop using your MelveLia account on this PC. Reminders stop ringing in this app.",
            _ => page.Subtitle,
        };

    /// <summary>
    /// Old deep-link names, so a link built before the rework still lands
    /// somewhere real rather than on a page that no longer exists.
    /// </summary>
    public static string PageFor(string? requested) => requested switch
    {
        null or "" => Account,
        "sync" => Account,
        "general" => Security,
        "origin" => Developer,
        "import" => Transfer,
        "updates" => About,
        _ => Pages.Any(p => p.Id == requested) ? requested! : Account,
    };

    /// <summary>
    /// Developer shows on the developer flag OR away from the production server.
    /// A shipped installer is pointed at production from its first run, so a
    /// customer is on production by default — and then never sees a page whose
    /// whole job is to say "not what this is set to". The flag stays so a
    /// developer can still get it on production for a test.
    /// </summary>
    public static bool ShowsDeveloper(bool flagSet, bool onProduction)
        => flagSet || !onProduction;

    /// <summary>
    /// Whether a page exists at all for this station. Disconnect is here rather
    /// than at the bottom of Settings: the thing that lets you remove the
    /// station had no address of its own, so it was untestable and there was no
    /// way to point at it.
    /// </summary>
    public static bool Shows(SettingsPage page, bool developer, bool connected, bool passwordsOn,
        bool passwordsAvailable = true) => page.Id switch
    {
        Developer => developer,
        Disconnect => connected,
        // A PC that can own no vault has nothing to host a passwords page ABOUT.
        Passwords => passwordsAvailable,
        // A reminders-only PC has no vault, so it gets none of the vault pages.
        Security or AutoType or Transfer or BreachCheck => passwordsOn,
        _ => true,
    };

    /// <summary>The one word telling you where a page stands.</summary>
    public static string Value(string pageId, SettingsSnapshot s) => pageId switch
    {
        Account => s.PasswordsOn ? AccountValue(s)
            : !s.Connected ? AccountRowWords.Status(s.SignedOut)
            : string.IsNullOrWhiteSpace(s.AccountName) ? "Connected"
            : s.AccountName,

        Passwords => !s.PasswordsOn ? "Off"
            : s.VaultExists ? "On · vault on this PC" : "On",

        BreachCheck => !s.BreachCheckOn ? "Off"
            : s.Breached switch
            {
                0 => "On",
                1 => "On · 1 breached",
                var n => "On · " + n + " breached",
            },

        Security => Join(IdleValue(s.IdleMinutes), s.HelloSupported
            ? (s.HelloOn ? "Hello on" : "Hello off") : ""),

        Appearance => s.Light ? "Light" : "Dark",

        Startup => Join(
            s.Startup switch
            {
                StartupState.On => "Starts with Windows",
                StartupState.BlockedByWindows => "Windows is blocking startup",
                _ => "Starts when you open it",
            },
            s.SeparateTrayIcons ? "2 tray icons" : "1 tray icon"),

        AutoType => s.AutoTypeOn ? Join("On", s.AutoTypeChord) : "Off",

        Browser => s.PairedExtensions switch
        {
            0 => "No extensions paired",
            1 => "1 extension paired",
            var n => n + " extensions paired",
        },

        Transfer => s.OnlyCopy
            ? "This PC holds the only copy"
            : "KeePass, 1Password, Bitwarden and more",

        About => s.UpdateReady ? "Update ready to install"
            : s.Version.Length > 0 ? "Version " + s.Version
            : s.Build.Length == 0 ? "" : "Build " + s.Build,

        Developer => s.OriginLabel,

        _ => "",
    };

    /// <summary>
    /// Whether a page has something on it that wants the same attention a red
    /// dot gives — a sync waiting on an answer, a start-up Windows has
    /// switched off, a vault this PC holds on its own.
    /// </summary>
    public static bool NeedsAttention(string pageId, SettingsSnapshot s) => pageId switch
    {
        Account => s.SyncNeedsAnswer,
        Startup => s.Startup == StartupState.BlockedByWindows,
        Transfer => s.OnlyCopy,
        BreachCheck => s.BreachCheckOn && s.Breached > 0,
        About => s.UpdateReady,
        _ => false,
    };

    /// <summary>
    /// Only reached when passwords are on. The order of the checks is the order of importance: a
    /// sync waiting on an answer outranks "sync not included", which outranks the last sync time.
    /// For example, no name and LastSynced "5 min ago" gives "Connected · synced 5 min ago".
    /// </summary>
    private static string AccountValue(SettingsSnapshot s)
    {
        // Value calls this without testing Connected first, so a disconnected vault PC must still
        // get the signed-out wording here.
        if (!s.Connected) return AccountRowWords.Status(s.SignedOut);
        // A blank or whitespace-only name shows as "Connected" rather than as an empty label.
        var who = string.IsNullOrWhiteSpace(s.AccountName) ? "Connected" : s.AccountName;
        if (s.SyncNeedsAnswer) return Join(who, "needs an answer");
        if (s.SyncNotIncluded) return Join(who, "sync not included");
        // IsNullOrEmpty lets a whitespace-only LastSynced through, so it would read "synced " with
        // nothing after it.
        if (!string.IsNullOrEmpty(s.LastSynced)) return Join(who, "synced " + s.LastSynced);
        return who;
    }

    /// <summary>One grammar for the idle lock, wherever it is written.</summary>
    public static string IdleValue(int minutes) => minutes switch
    {
        <= 0 => "Never locks when idle",
        1 => "Locks after 1 min",
        60 => "Locks after 1 hr",
        _ => minutes % 60 == 0 ? "Locks after " + (minutes / 60) + " hr"
            : "Locks after " + minutes + " min",
    };

    /// <summary>
    /// Null and empty parts are dropped, so an absent part leaves no stray separator. Join("On",
    /// "") gives "On", and with nothing left the result is "". Whitespace-only parts are kept.
    /// </summary>
    private static string Join(params string[] parts)
        => string.Join(" · ", parts.Where(p => !string.IsNullOrEmpty(p)));

    /// <summary>
    /// Every setting on a page that still exists here, as a live row in the question
    /// box. A page that is hidden on this PC contributes nothing, so you can never be
    /// offered a setting you cannot act on.
    /// </summary>
    public static IReadOnlyList<SettingsSearchRow> Search(string query, Func<string, bool> pageShows)
        => Search(query, pageShows, true);

    /// <summary>
    /// Searching reaches the same rule the menu follows, or the box holds an address no
    /// path can reach — a setting on a page the rail has already withheld. One
    /// test owns both surfaces, and it folds the registry out of reach because the rule is the
    /// PAGE's, never the row's.
    /// </summary>
    public static IReadOnlyList<SettingsSearchRow> Search(string query, Func<string, bool> pageShows,
        bool passwordsOn)
    {
        // Folding makes "Auto-Type", "auto type" and "autotype" the same needle, and ".kdbx"
        // becomes "kdbx". The query must be non-null, since Fold enumerates it.
        var needle = Fold(query);
        // Every string contains the empty string, so an empty or all-whitespace query would
        // otherwise list every row. It gets an empty list instead.
        if (needle.Length == 0) return Array.Empty<SettingsSearchRow>();

        // Two tiers: rows whose own name matches come before rows found only through keywords or
        // their page's name. Each row lands in at most one list, so none is returned twice.
        var byWhat = new List<SettingsSearchRow>();
        var byWhere = new List<SettingsSearchRow>();
        // Within each tier, results keep the order of Rows.
        foreach (var row in Rows)
        {
            // The page rule comes first. A hidden page drops every row on it, whatever the row is.
            if (!pageShows(row.PageId)) continue;
            // This catches rows whose page still shows without a vault. For example, Account stays
            // visible on a reminders-only PC, but Sync now must not be offered there.
            if (!passwordsOn && VaultOnlyRows.Contains(row.Key)) continue; // one test with the rail

            // Ordinal comparison is enough here because both sides have already been lowercased
            // with the invariant culture.
            if (Fold(row.Name).Contains(needle, StringComparison.Ordinal)) byWhat.Add(row);
            else if (Fold(row.Keywords).Contains(needle, StringComparison.Ordinal) ||
                     Fold(Page(row.PageId).Label).Contains(needle, StringComparison.Ordinal)) byWhere.Add(row);
        }
        // Name matches are listed ahead of keyword and page matches. The result is a new list each
        // call, so callers cannot alter Rows through it.
        return [.. byWhat, .. byWhere];
    }

    /// <summary>
    /// Spaces, hyphens and dots are removed; every other character is kept. So "ctrl+l" still needs
    /// its "+" to match.
    /// </summary>
    private static string Fold(string text) => new(text
        .Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '.')
        .Select(char.ToLowerInvariant)
        .ToArray());

    // The menu, in Figma's order: 1:854.
    public static IReadOnlyList<SettingsPage> Pages { get; } =
    [
        new(Account, SettingsZone.Account, "Account & sync",
            "The MelveLia account this vault syncs with.", "Account"),
        new(Security, SettingsZone.Account, "Security",
            "When the vault locks, and what it takes to open it.", "Shield"),
        new(Passwords, SettingsZone.ThisPc, "Passwords",
            "Whether this PC keeps a password vault.", "Key"),
        new(BreachCheck, SettingsZone.ThisPc, "Breach check",
            "Check your saved passwords against known data breaches.", "ShieldAlert"),
        new(Appearance, SettingsZone.ThisPc, "Appearance",
            "How Passwords looks on this PC.", "Palette"),
        new(Startup, SettingsZone.ThisPc, "Startup & tray",
            "When MelveLia starts, and what it puts in the tray.", "Power"),
        new(AutoType, SettingsZone.ThisPc, "Auto-Type",
            "Type a login into any app with one shortcut.", "Keyboard"),
        new(Browser, SettingsZone.ThisPc, "Browser",
            "The browser extension, and where MelveLia links open.", "Globe"),
        new(Transfer, SettingsZone.ThisPc, "Import & export",
            "Bring logins in from another password manager, or take a copy out.", "Download"),
        new(About, SettingsZone.Help, "Updates & about",
            "Version, updates, and where this PC keeps the vault.", "Info"),
        new(Developer, SettingsZone.Developer, "Developer",
            "Testing tools. Only on a PC with the developer flag, or one not on production.", "Lab"),
        new(Disconnect, SettingsZone.Danger, "Disconnect account",
            "Stop syncing this vault with your MelveLia account.", "Offline"),
    ];

    /// <summary>
    /// Rows that exist only while a vault does — everything sync, the packaged
    /// store, and what is paired with it. Their HOME page is already withheld with
    /// the vault; a keyword in the search INDEX is a second entrance to the same
    /// place, and the rail draws nothing there.
    /// </summary>
    public static readonly IReadOnlySet<string> VaultOnlyRows = new HashSet<string>(StringComparer.Ordinal)
    {
        "SyncNowRow", "AutoSyncRow", "ReplaceServerRow", "AdoptServerRow",
        "StoreRow", "TrayIconsRow", "PairedRow",
    };

    /// <summary>
    /// What the question box matches against. Keywords are the real find — nobody
    /// types "system tray icons", they type "taskbar".
    /// </summary>
    public static IReadOnlyList<SettingsSearchRow> Rows { get; } =
    [
        new("account", "AccountCard", "MelveLia account",
            "connect sign in login email reconnect"),
        new("account", "SyncNowRow", "Sync now",
            "sync refresh pull push upload"),
        new("account", "AutoSyncRow", "Automatic sync",
            "sync background schedule"),
        new("account", "ReplaceServerRow", "Replace the server with this PC",
            "conflict overwrite upload"),
        new("account", "AdoptServerRow", "Replace this PC with the server",
            "conflict adopt download restore"),
        new("account", "LinkRow", "Let MelveLia ring reminders on this PC",
            "browser edge chrome twice double quiet link set up notifications"),

        new("passwords", "PasswordsRow", "Passwords on this PC",
            "vault turn on off enable disable password manager"),
        new("breachcheck", "BreachCheckRow", "Check for breached passwords",
            "have i been pwned hibp breach breached leak leaked pwned compromised hacked"),
        new("security", "LockNowRow", "Lock now",
            "lock ctrl+l"),
        new("security", "IdleLockRow", "Lock when idle",
            "auto lock timeout inactivity"),
        new("security", "LockOnHideRow", "Lock when the window closes",
            "auto lock tray hide"),
        new("security", "HelloRow", "Windows Hello for the Secret Key",
            "face fingerprint pin biometric"),
        new("security", "PassphraseRow", "Vault passphrase",
            "password master change"),
        new("security", "RecoveryRow", "Recovery code",
            "forgot reset lost backup"),

        new("appearance", "ThemeRow", "Theme",
            "dark light mode colour color"),

        new("startup", "AutoStartRow", "Start with Windows",
            "login boot autostart launch sign in"),
        new("startup", "DesktopShortcutRow", "A shortcut on the desktop",
            "desktop icon shortcut link"),
        new("startup", "TrayIconsRow", "A tray icon for each",
            "notification area taskbar icon hidden"),
        new("startup", "PwaConsentRow", "Reminders open in the MelveLia app",
            "notifications toast reminder edge web app"),

        new("autotype", "AutoTypeRow", "Auto-Type",
            "fill type typing"),
        new("autotype", "ShortcutRow", "Shortcut",
            "hotkey keyboard key record press"),
        new("autotype", "PressEnterRow", "Press Enter after the password",
            "submit enter"),

        new("browser", "PairedRow", "Paired extensions",
            "extension pairing chrome edge firefox"),
        // Account-shaped state, not vault-shaped, so these stay out of VaultOnlyRows.
        new("browser", "SiteBrowserRow", "Open MelveLia in",
            "site browser edge chrome web app"),
        new("browser", "LinkBrowserRow", "Links in notes open in",
            "url hyperlink link browser profile"),

        new("transfer", "ImportRow", "Import a file",
            "csv kdbx keepass 1password bitwarden lastpass migrate"),
        new("transfer", "ExportRow", "Export a .kdbx file",
            "backup kdbx keepass keepassxc copy"),
        new("transfer", "CsvExportRow", "Export a CSV file",
            "csv bitwarden 1password proton spreadsheet move leave"),

        new("about", "BuildRow", "Version",
            "build version update"),
        new("about", "CheckUpdateRow", "Check for update",
            "update upgrade release"),
        new("about", "StoreRow", "Vault on this PC",
            "store path location file folder"),
        new("about", "LogsRow", "Logs",
            "log diagnostics debug folder"),

        new("developer", "OriginRow", "Site origin",
            "staging production tailscale server environment"),
        new("developer", "ExtensionIdRow", "Unpacked extension ID",
            "native messaging manifest developer"),

        new("disconnect", "DisconnectRow", "Disconnect account",
            "sign out log out disconnect"),
    ];
}

/// <summary>
/// Where the question box is sending the reader. <paramref name="RowKey"/> is
/// null when the match was the page itself rather than a row on it.
/// </summary>
public sealed record SettingsNavigation(string PageId, string RowKey);
