using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>
/// The breach check, when it is switched on: asks Have I Been Pwned's range API for the first five
/// hex digits of each password's SHA-1 (k-anonymity: the password and its full hash never leave
/// this PC) and counts the breaches of the ones it lists. Answers are kept until the vault locks.
/// </summary>
public sealed class BreachCheck(string settingFile)
{
    /// <summary>
    /// One client for every instance and every check. A range that takes longer than 15 seconds
    /// ends the whole check as failed.
    /// </summary>
    private static readonly HttpClient Http = new() { BaseAddress = new Uri("https://api.pwnedpasswords.com/"), Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Keyed by the five-digit hash prefix. Each value maps an uppercase suffix to its breach count
    /// and holds only suffixes with a count above zero.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, int>> _ranges = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _one = new(1, 1);
    private BreachCheckState _state;
    private DateTimeOffset _checkedAt;

    public bool On
    {
        get
        {
            // Anything but "on" after trimming, a missing file or a read error counts as off.
            try { return File.Exists(settingFile) && File.ReadAllText(settingFile).Trim() == "on"; }
            catch (IOException) { return false; }
        }
    }

    /// <summary>Saves the switch; throws when the file cannot be written.</summary>
    public void Save(bool on)
    {
        SettingFile.Write(settingFile, on ? "on" : "off");
        // Turning the check off also drops the answers, so turning it on again asks afresh.
        if (!on) Forget();
    }

    public string? Status => _state switch
    {
        BreachCheckState.Done => "Checked " + _checkedAt.ToLocalTime().ToString("t", CultureInfo.CurrentCulture) + ".",
        BreachCheckState.Failed => "The breach check could not be reached. It tries again at the next change.",
        _ => null,
    };

    /// <summary>Drops every answer, so the next check asks again.</summary>
    public void Forget()
    {
        _ranges.Clear();
        _state = BreachCheckState.None;
    }

    /// <summary>The logins whose passwords the answers so far list, with their breach counts.</summary>
    public IReadOnlyDictionary<string, int> Breached(IEnumerable<LoginEntry> logins)
    {
        var found = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var entry in logins)
        {
            // An empty password is never hashed or looked up.
            if (entry.Password.Length == 0) continue;
            var (prefix, suffix) = Split(entry.Password);
            if (_ranges.TryGetValue(prefix, out var range) && range.TryGetValue(suffix, out int count))
                found[entry.Id] = count;
        }
        return found;
    }

    /// <summary>Asks for the ranges not asked yet. True when an answer came in.</summary>
    public async Task<bool> CheckAsync(IEnumerable<LoginEntry> logins)
    {
        // Only prefixes with no answer yet are asked for. With nothing new the method returns
        // false and leaves the state as it was.
        var prefixes = logins.Where(e => e.Password.Length > 0).Select(e => Split(e.Password).Prefix)
            .Where(p => !_ranges.ContainsKey(p)).Distinct().ToList();
        if (prefixes.Count == 0) return false;
        // One check runs at a time. The list is filtered again under the lock because a check that
        // held it may have fetched some of these prefixes meanwhile.
        await _one.WaitAsync().ConfigureAwait(false);
        try
        {
            foreach (var prefix in prefixes.Where(p => !_ranges.ContainsKey(p)))
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, "range/" + prefix);
                // Asks the API to pad its answer with extra lines. ParseRange drops them because
                // their count is 0.
                request.Headers.Add("Add-Padding", "true");
                using var response = await Http.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                _ranges[prefix] = ParseRange(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            _state = BreachCheckState.Done;
            _checkedAt = DateTimeOffset.Now;
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _state = BreachCheckState.Failed;
            // A failure also returns true so the caller shows the Failed status. Ranges stored
            // before the failure are kept.
            return true;
        }
        finally { _one.Release(); }
    }

    // "SUFFIX:COUNT" lines; padding lines count 0.
    private static Dictionary<string, int> ParseRange(string body)
    {
        var range = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var line in body.Split('\n'))
        {
            var parts = line.Trim().Split(':');
            // NumberStyles.None takes plain digits only. A line with no colon, a bad count or a
            // count of 0 is skipped.
            if (parts.Length == 2 && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int count) && count > 0)
                range[parts[0].ToUpperInvariant()] = count;
        }
        return range;
    }

    private static (string Prefix, string Suffix) Split(string password)
    {
        var hex = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(password)));
        // ToHexString gives 40 uppercase digits: the first 5 go to the API, and the other 35 are
        // matched ordinally against the uppercased suffixes.
        return (hex[..5], hex[5..]);
    }
}
