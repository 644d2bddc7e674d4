using System.Linq;

namespace MelveLia.Crypto;

/// <summary>
/// The desktop's half of the browser device link.
/// <para>This file holds only the pure pieces — recognizing a link
/// argument and pulling the code out of it — so any front end that
/// receives a <c>melvelia://</c> URI agrees exactly on its shape.</para></summary>
public static class DeviceLink
{
    /// <summary>The launch argument that asks to clear this device's
    /// link.</summary>
    public const string UnlinkSwitch = "--unlink";

    /// <summary>The launch argument that asks to revoke this
    /// device.</summary>
    public const string RevokeSwitch = "--revoke";

    /// <summary>The notice shown once this device is disconnected.</summary>
    public const string DisconnectNotice =
        "Your browser goes back to ringing reminders here.";

    private const string Prefix = "melvelia://link";

    private const string CodeQuery = "?code=";

    public const int MaxCodeLength = 128;

    /// <summary>
    /// Explicit ASCII ranges, because char.IsLetterOrDigit would also accept non-ASCII letters and
    /// digits.
    /// </summary>
    private static bool IsCodeCharacter(char c) =>
        (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
        (c >= '0' && c <= '9') || c == '-' || c == '_';

    /// <summary>Tells a <c>melvelia://link</c> argument from other
    /// launch arguments. The prefix is matched without regard to case
    /// and must end the argument or be followed by '?', '/' or '#'.</summary>
    public static bool IsLinkUri(string argument)
    {
        if (string.IsNullOrWhiteSpace(argument))
        {
            return false;
        }
        // Code trims the same way before cutting off the prefix, so both methods see the same
        // string.
        string trimmed = argument.Trim();
        if (!trimmed.StartsWith(Prefix, System.StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (trimmed.Length == Prefix.Length)
        {
            return true;
        }
        // The prefix alone is a link, but no code can follow it, so Code returns null for it.
        char end = trimmed[Prefix.Length];
        return end == '?' || end == '/' || end == '#';
    }

    /// <summary>
    /// The code inside a link argument, or null when the argument
    /// is not a link or carries no valid code. Tolerates a slash
    /// before the query.
    /// </summary>
    public static string Code(string argument)
    {
        if (!IsLinkUri(argument))
        {
            return null;
        }
        string trimmed = argument.Trim();
        string rest = trimmed.Substring(Prefix.Length);
        if (rest.StartsWith('/'))
        {
            rest = rest.Substring(1);
        }
        // Unlike the prefix, the query key is case-sensitive, and code must be the first
        // parameter.
        if (!rest.StartsWith(CodeQuery, System.StringComparison.Ordinal))
        {
            return null;
        }
        // Everything after "?code=" is the code, so a trailing "&x=1" or "#frag" fails IsCode and
        // the whole link yields null.
        string code = rest.Substring(CodeQuery.Length);
        return IsCode(code) ? code : null;
    }

    /// <summary>
    /// Whether a string is a valid link code — nonempty, no longer
    /// than <see cref="MaxCodeLength"/>, and made only of letters,
    /// digits, '-' and '_'.
    /// </summary>
    public static bool IsCode(string code) =>
        code is { Length: > 0 } &&
        code.Length <= MaxCodeLength &&
        code.All(IsCodeCharacter);

    /// <summary>Whether the argument is the <see cref="UnlinkSwitch"/>,
    /// compared without regard to case or surrounding whitespace.</summary>
    public static bool IsUnlinkSwitch(string argument) =>
        string.Equals(argument?.Trim(), UnlinkSwitch, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the argument is the <see cref="RevokeSwitch"/>,
    /// compared without regard to case or surrounding whitespace.</summary>
    public static bool IsRevokeSwitch(string argument) =>
        string.Equals(argument?.Trim(), RevokeSwitch, System.StringComparison.OrdinalIgnoreCase);
}
