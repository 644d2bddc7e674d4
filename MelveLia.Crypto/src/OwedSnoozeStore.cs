using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelveLia.Crypto;

/// <summary>
/// The file that keeps snoozes answered locally, stored as a JSON array of rows:
///
/// <code>
/// [ { "ringAt": "2026-05-12T04:00:00+00:00", "occurrenceId": "abc-1" } ]
/// </code>
/// </summary>
public sealed class OwedSnoozeStore
{
    public const string FileName = "owed-snoozes.json";

    /// <summary>
    /// The folder sits under the per-user local application data, so each user has their own list.
    /// </summary>
    public static OwedSnoozeStore Default { get; }
        = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelveLia"));

    public OwedSnoozeStore(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        DirectoryPath = directory;
        FilePath = Path.Combine(directory, FileName);
    }

    public string DirectoryPath { get; }
    public string FilePath { get; }

    static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// What is still owed, in the order it was stored.
    ///
    /// A missing, unreadable or malformed file reads as nothing owed. Rows with a blank id are dropped and the
    /// rest are read on.
    /// </summary>
    public IReadOnlyList<OwedSnooze> Load()
    {
        string text;
        try
        {
            // A file removed between this check and the read throws FileNotFoundException, an
            // IOException, and so still reads as empty.
            if (!File.Exists(FilePath))
                return [];
            text = File.ReadAllText(FilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }

        List<RowDto>? rows;
        try
        {
            // A file holding just null deserializes to null, which is read as an empty list below.
            rows = JsonSerializer.Deserialize<List<RowDto>>(text, JsonOpts);
        }
        catch (JsonException)
        {
            return [];
        }

        // Ids are trimmed and ring times converted to a zero offset. Duplicates and the stored
        // order are kept.
        return (rows ?? [])
            .Where(r => !string.IsNullOrWhiteSpace(r.OccurrenceId))
            .Select(r => new OwedSnooze(r.OccurrenceId.Trim(), r.RingAt.ToUniversalTime()))
            .ToList();
    }

    /// <summary>
    /// Rewrite the whole file with the given list, typically computed through <see cref="OwedSnooze.Add"/> and
    /// <see cref="OwedSnooze.Current"/>. The write goes through <see cref="DurableFile"/>.
    /// </summary>
    public void Save(IEnumerable<OwedSnooze> owed)
    {
        ArgumentNullException.ThrowIfNull(owed);

        Directory.CreateDirectory(DirectoryPath);
        var rows = owed.Select(o => new RowDto { OccurrenceId = o.OccurrenceId, RingAt = o.RingAt }).ToList();
        // The whole file is replaced each time; an empty list writes an empty array.
        DurableFile.WriteAllText(FilePath, JsonSerializer.Serialize(rows, JsonOpts));
    }

    sealed class RowDto
    {
        /// <summary>
        /// A row without ringAt reads as the default DateTimeOffset.
        /// </summary>
        [JsonPropertyName("ringAt")]
        public DateTimeOffset RingAt { get; set; }

        [JsonPropertyName("occurrenceId")]
        public string OccurrenceId { get; set; } = "";
    }
}
