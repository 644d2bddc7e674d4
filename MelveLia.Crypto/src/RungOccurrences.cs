using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelveLia.Crypto;

/// <summary>Occurrences whose notification has already rung here. A schedule-store record's existence means "due", not "rung", so this keeps its own record.</summary>
public sealed class RungOccurrences
{
    /// <summary>
    /// The history lives in its own file under DirectoryPath, separate from the schedule store.
    /// </summary>
    public const string FileName = "rung-occurrences.json";

    /// <summary>How long a ring counts.</summary>
    public static readonly TimeSpan Memory = TimeSpan.FromHours(27);
    /// <summary>
    /// Upper bound on stored rings after Prune; Add can exceed it until the next Prune.
    /// </summary>
    public const int Cap = 500;

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    public static RungOccurrences ForThisPc(DateTimeOffset now) =>
        new(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MelveLia"),
            now);

    // Key: occurrence id; value: when it rang. Insertion order is irrelevant – pruning orders by value.
    private readonly Dictionary<string, DateTimeOffset> _rang = new(StringComparer.Ordinal);

    public RungOccurrences(string directory, DateTimeOffset now)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        DirectoryPath = directory;
        FilePath = Path.Combine(directory, FileName);
        // Keep trims ids, drops blank ones and keeps the latest time per id, so a hand-edited or
        // duplicated file still loads consistently.
        foreach (var (id, rangAt) in Read()) Keep(id, rangAt);
        // Pruning at load writes the file back only when something aged out or the cap was
        // exceeded.
        Prune(now);
    }

    public string DirectoryPath { get; }
    public string FilePath { get; }

    public IReadOnlyCollection<string> Ids => _rang.Keys;
    public bool Contains(string occurrenceId) => _rang.ContainsKey(occurrenceId);
    public DateTimeOffset? RangAt(string occurrenceId) => _rang.TryGetValue(occurrenceId, out var at) ? at : null;

    /// <summary>Record occurrences as rung. Existing ids keep their latest timestamp. Writes only when something changed.</summary>
    public void Add(IEnumerable<(string occurrenceId, DateTimeOffset rangAt)> rings)
    {
        ArgumentNullException.ThrowIfNull(rings);
        var changed = false;
        // `|=` rather than `||`, so every ring is kept even after the first one reports a change.
        foreach (var (id, rangAt) in rings) changed |= Keep(id, rangAt);
        if (changed) Save();
    }

    public void Add(string occurrenceId, DateTimeOffset rangAt) =>
        Add([(occurrenceId, rangAt)]);

    /// <summary>Record the recorded occurrences whose fire time has passed within <see cref="Memory"/> and that are not yet recorded; the returned ids are the occurrences this call newly recorded.</summary>
    public IReadOnlyList<string> AddDelivered(IEnumerable<ScheduledToast> recorded, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(recorded);
        // Toasts still in the future, or older than Memory, are left out. Already-rung ids are
        // skipped, so a repeat call returns only newly recorded ids.
        var due = recorded
            .Where(r => r is not null
                && !string.IsNullOrWhiteSpace(r.OccurrenceId)
                && r.FireAt <= now
                && now - r.FireAt <= Memory
                && !_rang.ContainsKey(r.OccurrenceId))
            .ToList();
        // The ring is recorded at its fire time, not at now, so its age counts from when it
        // actually fired.
        Add(due.Select(r => (r.OccurrenceId, r.FireAt)));
        return due.Select(r => r.OccurrenceId).ToList();
    }

    /// <summary>Drop rings that have aged out of <see cref="Memory"/>, and keep the file to <see cref="Cap"/> entries, oldest first. Writes only when something was removed.</summary>
    public void Prune(DateTimeOffset now)
    {
        // For example, 520 rings with 10 aged out leaves 510, so the 10 oldest survivors are also
        // dropped to reach Cap.
        var removed = _rang.Where(r => now - r.Value > Memory)
            .Select(r => r.Key).ToList();
        var kept = _rang.Count - removed.Count;
        if (kept > Cap)
            removed.AddRange(_rang
                .Where(r => now - r.Value <= Memory)
                .OrderBy(r => r.Value)
                .Take(kept - Cap)
                .Select(r => r.Key));
        if (removed.Count == 0) return;
        foreach (var id in removed) _rang.Remove(id);
        Save();
    }

    public void Clear()
    {
        if (_rang.Count == 0) return;
        _rang.Clear();
        Save();
    }

    /// <summary>
    /// Returns true only for a new id or a later time; an equal or earlier time changes nothing, so
    /// replays do not cause a write.
    /// </summary>
    private bool Keep(string occurrenceId, DateTimeOffset rangAt)
    {
        if (string.IsNullOrWhiteSpace(occurrenceId)) return false;
        var id = occurrenceId.Trim();
        // Stored in UTC so the file carries one offset; comparisons are by instant either way.
        var at = rangAt.ToUniversalTime();
        if (_rang.TryGetValue(id, out var existing) && existing >= at) return false;
        _rang[id] = at;
        return true;
    }

    /// <summary>
    /// A missing, unreadable or malformed file reads as empty: the ring history is lost, but
    /// construction does not fail.
    /// </summary>
    private IEnumerable<(string occurrenceId, DateTimeOffset rangAt)> Read()
    {
        string json;
        try
        {
            if (!File.Exists(FilePath)) return [];
            json = File.ReadAllText(FilePath);
        }
        catch (IOException) { return []; }
        catch (UnauthorizedAccessException) { return []; }

        try
        {
            var file = System.Text.Json.JsonSerializer.Deserialize<FileDto>(json, JsonOpts);
            // Null rows are skipped; a row with a null or blank id is later dropped by Keep.
            return file?.Rang is not { } rang
                ? []
                : rang.Where(r => r is not null).Select(r => (r.OccurrenceId, r.RangAt)).ToList();
        }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Rows are written oldest first.
    /// </summary>
    private void Save()
    {
        var file = new FileDto
        {
            Rang = _rang.OrderBy(r => r.Value)
                .Select(r => new RowDto { OccurrenceId = r.Key, RangAt = r.Value })
                .ToList()
        };
        try
        {
            // The directory may not exist yet on the first save.
            Directory.CreateDirectory(DirectoryPath);
            DurableFile.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(file, JsonOpts));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private sealed class FileDto
    {
        [JsonPropertyName("rang")] public List<RowDto> Rang { get; set; } = null!;
    }
    private sealed class RowDto
    {
        [JsonPropertyName("occurrenceId")] public string OccurrenceId { get; set; } = "";
        [JsonPropertyName("rangAt")] public DateTimeOffset RangAt { get; set; }
    }
}
