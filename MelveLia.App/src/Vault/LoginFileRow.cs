using System.Text.Json.Nodes;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>One file kept with an entry, as its list shows it.</summary>
/// <param name="File">What opens it; null when its record cannot be read.</param>
/// <param name="Here">Its sealed copy is on this PC.</param>
public sealed record LoginFileRow(Dkf1File? File, string Name, long Size, LoginFileState State, bool Here)
{
    /// <summary>
    /// The files an entry's extras list, in their order: queued to go up, gone from both the account
    /// and this PC, unreadable, or ready.
    /// </summary>
    public static IReadOnlyList<LoginFileRow> For(string? extras, IReadOnlySet<string> pending,
        IReadOnlySet<string> missing, Func<string, bool> here)
    {
        var rows = new List<LoginFileRow>();
        foreach (var record in LoginFiles.FileRecords(extras))
        {
            // Every record that FileRecords gives is taken to carry an id.
            var id = LoginFiles.IdOf(record)!;
            var file = Dkf1File.FromRecord(record);
            string name = record["name"] is JsonValue value && value.TryGetValue(out string? text) ? text : "";
            bool local = here(id);
            // Unreadable comes before waiting, and waiting before gone. A file missing from the
            // account but still on this PC stays Ready.
            var state = file is null ? LoginFileState.Unreadable
                : pending.Contains(id) ? LoginFileState.WaitingToUpload
                : missing.Contains(id) && !local ? LoginFileState.Gone
                : LoginFileState.Ready;
            // An unreadable record shows a size of 0.
            rows.Add(new LoginFileRow(file, name, file?.Size ?? 0, state, local));
        }
        return rows;
    }
}
