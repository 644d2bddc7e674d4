using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>
/// Captions and gating for the passphrase meters, over
/// <see cref="PasswordGenerator.ScorePassphrase"/> — kept here so the empty
/// meter reads "too short" instead of the gate's wording.
/// </summary>
public static class PassphraseScoring
{
    public static PassphraseStrength Score(string? passphrase)
        => PasswordGenerator.ScorePassphrase(passphrase);

    /// <summary>
    /// Any strength other than the three long-enough ones gets the too-short caption.
    /// </summary>
    public static string Caption(PassphraseStrength strength) => strength switch
    {
        PassphraseStrength.Weak   => "Weak · long enough",
        PassphraseStrength.Fair   => "Fair · long enough",
        PassphraseStrength.Strong => "Strong · long enough",
        _ => $"Too short · needs at least {PasswordGenerator.MinPassphraseLength}",
    };

    /// <summary>
    /// Until the user has acted, a passphrase that is too short shows the gate's NeedsAtLeast
    /// wording.
    /// </summary>
    public static string Caption(PassphraseStrength strength, bool acted)
        => acted || LongEnough(strength)
            ? Caption(strength)
            : PasswordGenerator.NeedsAtLeast;

    /// <summary>
    /// Any value not listed, including ones added later, counts as too short.
    /// </summary>
    public static bool LongEnough(PassphraseStrength strength) => strength switch
    {
        PassphraseStrength.Weak or PassphraseStrength.Fair or PassphraseStrength.Strong => true,
        _ => false,
    };
}
