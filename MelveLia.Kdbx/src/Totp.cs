using System.Globalization;
using System.Net;

namespace MelveLia.Kdbx;

/// <summary>
/// Normalises a stored one-time-code secret into the form the TOTP engine
/// in the API expects.
///
/// These formats are accepted:
/// - an <c>otpauth://totp/...?secret=...</c> URI, which is what 1Password
///   exports;
/// - a bare Base32 seed, which is what KeePass stored in its own fields;
/// - a KeeOtp settings string, <c>key=...&amp;...</c>.
///
/// Normalising here rather than in the DLL keeps the DLL's contract narrow
/// (one secret in, one code out) and keeps every import path in sync - a
/// CSV row and an .opvault item must produce the same code.
/// </summary>
internal static class Totp
{
    /// <summary>
    /// Builds the stored form from KeePass's legacy TOTP settings - the seed
    /// in one field and <c>period;digits</c> in another. Without them every
    /// imported code set to anything other than 30/6 would come out wrong.
    /// Returns <c>null</c> when the settings are not something it
    /// understands, so the seed is left alone rather than reinterpreted.
    /// </summary>
    public static string? WithLegacySettings(string seed, string settings)
    {
        if (string.IsNullOrWhiteSpace(settings))
        {
            return seed;
        }

        string[] parts = settings.Split(';');
        // NumberStyles.None refuses signs, so "-30" fails. Only the first two parts are read:
        // "30;8;x" is period 30 with 8 digits.
        if (!int.TryParse(parts[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int period)
            || period < 1)
        {
            return null;
        }
        int digits = 6;
        // With no second part, digits stay at 6, so "60" is 60 seconds and 6 digits. An empty
        // second part, as in "30;", fails to parse and returns null.
        if (parts.Length > 1
            && !int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out digits))
        {
            return null;
        }
        if (digits is < 1 or > 8)
        {
            return null;
        }

        return AsUri(seed, period, digits, "SHA1");
    }

    /// <summary>
    /// Builds an <c>otpauth</c> URI from the time-OTP fields a password
    /// manager stores beside the seed, so a period, length or algorithm
    /// other than the default carries through. Returns <c>null</c> when a
    /// setting is not understood, so the field is withheld rather than
    /// given a code that may be wrong.
    /// </summary>
    public static string? WithTimeOtpSettings(string seed, string? period, string? length,
        string? algorithm)
    {
        if (string.IsNullOrWhiteSpace(period) && string.IsNullOrWhiteSpace(length)
            && string.IsNullOrWhiteSpace(algorithm))
        {
            // All three blank returns the bare seed. If any one is set, the result is a URI with
            // 30, 6 and SHA1 filling the blanks.
            return seed;
        }

        int periodValue = 30;
        if (!string.IsNullOrWhiteSpace(period)
            && (!int.TryParse(period.Trim(), NumberStyles.None, CultureInfo.InvariantCulture,
                    out periodValue)
                || periodValue < 1))
        {
            return null;
        }

        int lengthValue = 6;
        if (!string.IsNullOrWhiteSpace(length)
            && (!int.TryParse(length.Trim(), NumberStyles.None, CultureInfo.InvariantCulture,
                    out lengthValue)
                || lengthValue is < 1 or > 8))
        {
            return null;
        }

        if (!IsKnownAlgorithm(algorithm))
        {
            return null;
        }

        // "HMAC" after dashes and underscores have gone: that is what makes
        // "HMAC-SHA-512" come out as SHA512, the spelling the otpauth URI uses
        // and the spelling another app reads back unambiguously.
        string compact = string.IsNullOrWhiteSpace(algorithm) ? ""
            : algorithm.Trim().ToUpperInvariant()
                .Replace("_", "", StringComparison.Ordinal)
                .Replace("-", "", StringComparison.Ordinal)
                .Replace("HMAC", "", StringComparison.Ordinal);

        // "HMAC" alone compacts to "", which IsKnownAlgorithm accepts, so it is written as SHA1.
        return AsUri(seed, periodValue, lengthValue, compact.Length == 0 ? "SHA1" : compact);
    }

    private static string? AsUri(string seed, int period, int digits, string algorithm)
    {
        byte[] decoded = Rfc4648Base32.Decode(seed);
        if (decoded.Length == 0)
        {
            // A seed that does not decode is returned as stored, without the settings. IsUsable
            // later judges it on its own.
            return seed;
        }

        // Re-encoding strips separators, case and padding: an 8-character seed decodes to 5 bytes
        // and comes back as 8 upper-case characters.
        return "otpauth://totp/?secret=" + Rfc4648Base32.Encode(decoded)
             + "&period=" + period.ToString(CultureInfo.InvariantCulture)
             + "&digits=" + digits.ToString(CultureInfo.InvariantCulture)
             + "&algorithm=" + algorithm;
    }

    /// <summary>
    /// True when a stored one-time-code secret will produce a code the API can
    /// compute.
    ///
    /// Not "the field is non-empty": the content must hold a seed that
    /// decodes, in a form the API accepts.
    /// </summary>
    public static bool IsUsable(string stored)
    {
        // stored must not be null, since the Trim is outside the try.
        string raw = stored.Trim();
        if (raw.Length == 0)
        {
            return false;
        }

        // Accepts the same forms ForOtpField converts: lowercase and
        // whitespace-grouped seeds count here as well.
        try
        {
            if (raw.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase))
            {
                return IsUsableOtpAuth(raw);
            }
            // The URI test runs first, because a URI carrying "&key=" would otherwise be taken for
            // KeeOtp settings.
            return IsKeeOtpSettings(raw)
                ? IsUsableKeeOtp(raw)
                : Rfc4648Base32.Decode(raw).Length != 0;
        }
        catch
        {
            // Any exception while parsing counts as unusable rather than reaching the caller.
            return false;
        }
    }

    /// <summary>
    /// Whether an <c>otpauth://</c> URI will produce a code the API can
    /// compute - rejecting it here rather than passing it to the API to be
    /// refused.
    /// </summary>
    private static bool IsUsableOtpAuth(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri? parsed))
        {
            return false;
        }
        if (!string.Equals(parsed.Scheme, "otpauth", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (!string.Equals(parsed.Host, "totp", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string query = parsed.Query;
        if (string.IsNullOrEmpty(query))
        {
            return false;
        }
        if (query.StartsWith('?'))
        {
            query = query[1..];
        }
        Dictionary<string, string> parameters = Query(query);

        if (!parameters.TryGetValue("secret", out string? secret)
            || Rfc4648Base32.Decode(secret).Length == 0)
        {
            return false;
        }
        if (IsSteam(parameters))
        {
            return false;
        }

        // A missing or empty algorithm reads as SHA-1, and any name off the
        // known list is refused.
        parameters.TryGetValue("algorithm", out string? algorithm);
        return IsKnownAlgorithm(algorithm);
    }

    private static bool IsUsableKeeOtp(string raw)
    {
        Dictionary<string, string> parameters = Query(raw);
        bool hasSeed = parameters.TryGetValue("key", out string? seed);
        bool seedDecodes = hasSeed && Rfc4648Base32.Decode(seed!).Length != 0;
        return seedDecodes && !IsSteam(parameters);
    }

    private static bool IsSteam(Dictionary<string, string> parameters)
    {
        // Any non-blank encoder value is refused, whatever it names.
        return parameters.TryGetValue("encoder", out string? encoder)
            && !string.IsNullOrWhiteSpace(encoder);
    }

    private static Dictionary<string, string> Query(string query)
    {
        Dictionary<string, string> parameters = new(StringComparer.OrdinalIgnoreCase);
        foreach (string pair in query.Split('&'))
        {
            int equals = pair.IndexOf('=');
            if (equals <= 0)
            {
                continue;
            }
            // Keys are trimmed and matched ignoring case; values are not trimmed. A repeated key
            // keeps its last value. Pairs with no key, such as "=x" or "flag", are skipped.
            parameters[DecodeQuery(pair[..equals]).Trim()] = DecodeQuery(pair[(equals + 1)..]);
        }
        return parameters;
    }

    // Must match the otpauth engine in the client, which only knows these.
    private static bool IsKnownAlgorithm(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return true;
        }
        string normalised = CompactAlgorithm(raw);
        // "" covers names made only of HMAC and separators, which are read as SHA-1.
        return normalised is "" or "SHA1" or "SHA256" or "SHA512";
    }

    private static string CompactAlgorithm(string raw) => raw.Trim().ToUpperInvariant()
        .Replace("_", "", StringComparison.Ordinal)
        .Replace("-", "", StringComparison.Ordinal)
        .Replace("HMAC", "", StringComparison.Ordinal);

    private static string DecodeQuery(string value)
    {
        try
        {
            // UrlDecode also turns '+' into a space, which Base32 decoding then ignores inside a
            // secret.
            return WebUtility.UrlDecode(value) ?? value;
        }
        catch
        {
            return value;
        }
    }

    private static bool IsKeeOtpSettings(string raw) =>
        raw.Split('&').Any(part => part.TrimStart().StartsWith("key=", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Converts a field's usable content to the form the API expects.
    /// <para>
    /// An <c>otpauth://</c> URI or a KeeOtp settings string passes through
    /// as it is. A bare Base32 seed becomes an otpauth URI with KeePassXC's
    /// default 30s / 6-digit / SHA-1 settings.</para>
    /// </summary>
    public static string ForOtpField(string usable)
    {
        string raw = usable.Trim();
        if (raw.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase) || IsKeeOtpSettings(raw))
        {
            return raw;
        }

        // Normalise through our own Base32 implementation so seeds with
        // separators, mixed case and padding are accepted. The API receives
        // only a strict, repacked seed.
        byte[] seed = Rfc4648Base32.Decode(raw);
        // This expects content that IsUsable accepted. A bare value that does not decode would
        // give an empty secret.
        string encoded = Rfc4648Base32.Encode(seed);

        return "otpauth://totp/?secret=" + encoded
             + "&period=30&digits=6&algorithm=SHA1";
    }
}
