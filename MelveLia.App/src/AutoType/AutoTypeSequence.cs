using MelveLia.Crypto;

namespace MelveLia.App;

/// <summary>
/// KeePass-style Auto-Type sequences: <c>{USERNAME}{TAB}{PASSWORD}{ENTER}</c>. A placeholder is
/// replaced by the entry's field, a key name by that key; text outside braces is typed as it stands.
/// </summary>
public static class AutoTypeSequence
{
    /// <summary>One thing to send: <see cref="Text"/> typed as characters, or else <see cref="Key"/>, a virtual-key code.</summary>
    public readonly record struct Step(string? Text, ushort Key);

    /// <summary>
    /// Lookups ignore case, so {username} and {USERNAME} are the same.
    /// </summary>
    private static readonly Dictionary<string, Func<LoginEntry, string>> Placeholders = new(StringComparer.OrdinalIgnoreCase)
    {
        ["USERNAME"] = e => e.Username,
        ["PASSWORD"] = e => e.Password,
        ["TITLE"] = e => e.Title,
        ["URL"] = e => e.Url,
    };

    /// <summary>
    /// For example, "x{TAB}" expands to a Text step "x", then a Key step 0x09.
    /// </summary>
    private static readonly Dictionary<string, ushort> Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["TAB"] = 0x09,
        ["ENTER"] = 0x0D,
    };

    /// <summary>The sequence the settings type: the username, Tab, the password, then Enter if asked.</summary>
    public static string For(bool pressEnter) => pressEnter ? "{USERNAME}{TAB}{PASSWORD}{ENTER}" : "{USERNAME}{TAB}{PASSWORD}";

    public static IReadOnlyList<Step> Expand(LoginEntry entry, bool pressEnter) => Expand(entry, For(pressEnter));

    /// <summary>The steps of <paramref name="sequence"/> for <paramref name="entry"/>. A field's value is
    /// typed as text, braces and all; an unknown or unclosed name is a <see cref="FormatException"/>.</summary>
    public static IReadOnlyList<Step> Expand(LoginEntry entry, string sequence)
    {
        List<Step> steps = [];
        for (var i = 0; i < sequence.Length;)
        {
            if (sequence[i] != '{')
            {
                // Text runs to the next '{'. A stray '}' outside braces is typed as it stands.
                var next = sequence.IndexOf('{', i);
                var end = next < 0 ? sequence.Length : next;
                // Key 0 marks a text step.
                steps.Add(new Step(sequence[i..end], 0));
                i = end;
                continue;
            }

            // The close is the first '}' after the '{'. "{a{b}" names "a{b", which is unknown and
            // throws.
            var close = sequence.IndexOf('}', i);
            if (close < 0)
                throw new FormatException($"Unclosed '{{' in the Auto-Type sequence at {i}.");
            var name = sequence[(i + 1)..close];
            if (Placeholders.TryGetValue(name, out var field))
            {
                // An empty field adds no step, so with no username "{USERNAME}{TAB}" sends only
                // Tab.
                if (field(entry) is { Length: > 0 } value)
                    steps.Add(new Step(value, 0));
            }
            else if (Keys.TryGetValue(name, out var key))
                steps.Add(new Step(null, key));
            else
                throw new FormatException($"Unknown Auto-Type placeholder {{{name}}}.");
            // A field's value is never scanned again, so braces in a password are typed, not
            // expanded.
            i = close + 1;
        }

        return steps;
    }
}
