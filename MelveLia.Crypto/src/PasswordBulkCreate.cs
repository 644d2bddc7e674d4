namespace MelveLia.Crypto;

/// <summary>Brings a whole account across in chunks of the server's batch create.</summary>
public static class PasswordBulkCreate
{
    /// <summary>Creates <paramref name="items"/> 500 at a time and returns the ids the account refused.</summary>
    public static async Task<IReadOnlyList<string>> RunAsync(PasswordApiClient client, IReadOnlyList<SyncCipherItem> items,
        Func<CancellationToken, Task> reauthenticate, Action<int>? advanced, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(items);
        List<string> refused = [];
        // Chunks of 500; the last may be shorter, and an empty list sends nothing and returns an
        // empty list.
        foreach (SyncCipherItem[] chunk in items.Chunk(500))
        {
            var reply = await PasswordApiRetry.SendAsync(c => client.CreateEntriesAsync(chunk, c), reauthenticate, ct)
                .ConfigureAwait(false);
            // Any result other than "created" counts as refused, under the id the reply carries.
            refused.AddRange(reply.Where(r => r.Result != "created").Select(r => r.Id));
            advanced?.Invoke(chunk.Length);
        }
        return refused;
    }
}
