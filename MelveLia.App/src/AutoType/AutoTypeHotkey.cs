namespace MelveLia.App;

/// <summary>
/// The Auto-Type hotkey: two or more of Ctrl, Alt, Shift and Win with a letter, digit, F-key or
/// Space. <see cref="Key"/> is a Windows virtual-key code; the modifiers carry RegisterHotKey's values.
/// </summary>
public sealed record AutoTypeHotkey(AutoTypeHotkey.Modifier Modifiers, int Key)
{
    [Flags]
    public enum Modifier { None = 0, Alt = 1, Ctrl = 2, Shift = 4, Win = 8 }

    private const int Space = 0x20, F1 = 0x70, F24 = 0x87;

    // In the order the text shows them.
    private static readonly Modifier[] Order = [Modifier.Ctrl, Modifier.Alt, Modifier.Shift, Modifier.Win];

    public static AutoTypeHotkey Default { get; } = new(Modifier.Ctrl | Modifier.Alt, 'A');

    /// <summary>The chord as the settings show and store it, e.g. "Ctrl+Alt+A".</summary>
    public string Display
        => string.Join("+", Order.Where(m => Modifiers.HasFlag(m)).Select(m => m.ToString()).Append(KeyName(Key)));

    /// <summary>The chord for these keys, or null with the reason it cannot be one.</summary>
    public static AutoTypeHotkey? From(Modifier modifiers, int key, out string? refusal)
    {
        // Only the four named flags count, so bits outside them never make a chord. Ctrl+Alt
        // counts 2; Ctrl alone is refused.
        refusal = Order.Count(m => modifiers.HasFlag(m)) < 2
            ? "Use two of Ctrl, Alt, Shift and Win."
            : KeyName(key).Length == 0 ? "Use a letter, digit, F-key or Space with them." : null;
        return refusal is null ? new AutoTypeHotkey(modifiers, key) : null;
    }

    /// <summary>Reads back the text <see cref="Display"/> wrote; null for anything else.</summary>
    public static AutoTypeHotkey? Parse(string? text)
    {
        // Split always gives at least one part. Null or empty text leaves no modifiers and key 0,
        // which From refuses.
        var parts = (text ?? "").Split('+', StringSplitOptions.TrimEntries);
        var modifiers = Modifier.None;
        foreach (var part in parts[..^1])
        {
            var m = Order.FirstOrDefault(o => string.Equals(o.ToString(), part, StringComparison.OrdinalIgnoreCase));
            // An unknown name falls to None, because FirstOrDefault gives the enum's zero. A
            // repeat such as "Ctrl+Ctrl+A" is refused too.
            if (m == Modifier.None || modifiers.HasFlag(m))
                return null;
            modifiers |= m;
        }

        // Upper-casing makes "ctrl+alt+a" read as 'A'. A letter's or digit's virtual-key code
        // equals its uppercase character.
        var last = parts[^1].ToUpperInvariant();
        var key = last switch
        {
            "SPACE" => Space,
            [var c] when c is >= 'A' and <= 'Z' or >= '0' and <= '9' => c,
            ['F', .. var n] when int.TryParse(n, out var f) && f is >= 1 and <= 24 => F1 + f - 1,
            _ => 0,
        };
        // Parsed text goes through From, so it meets the same rules as a chord built from keys.
        return From(modifiers, key, out _);
    }

    /// <summary>
    /// An empty name marks a key the chord cannot use.
    /// </summary>
    private static string KeyName(int key) => key switch
    {
        Space => "Space",
        >= 'A' and <= 'Z' or >= '0' and <= '9' => ((char)key).ToString(),
        >= F1 and <= F24 => "F" + (key - F1 + 1),
        _ => "",
    };
}
