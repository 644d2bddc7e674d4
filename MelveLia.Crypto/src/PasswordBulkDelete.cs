using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MelveLia.Crypto;

/// <summary>Deletes several entries in chunks of 500, so an interrupted run still removed everything up to the
/// last chunk it finished.</summary>
public static class PasswordBulkDelete
{
    /// <summary>Deletes <paramref name="ids"/> and returns the ones refused for moving underneath the caller.</summary>
    /// <remarks>
    /// One batch call settles a whole chunk at once. When the batch call gives no reply, this falls back to single
    /// delete for the rest of the run.
    /// </remarks>
    public static async Task<IReadOnlyList<string>> RunAsync(
        PasswordApiClient client,
        IReadOnlyList<string> ids,
        bool skipForbidden,
        Func<CancellationToken, Task> reauthenticate,
        System.Action<int> advanced,
        IReadOnlyDictionary<string, int> expectedRevs = null,
        CancellationToken ct = default)
    {
        System.ArgumentNullException.ThrowIfNull(client);
        System.ArgumentNullException.ThrowIfNull(ids);

        List<string> refused = new List<string>();
        // Once cleared, this stays false, so every later chunk goes through single delete.
        bool batched = true;
        foreach (string[] chunk in ids.Chunk(500))
        {
            if (batched)
            {
                IReadOnlyList<BatchDeleteResult> reply;
                try
                {
                    reply = await PasswordApiRetry.SendAsync(
                        c => client.DeleteEntriesAsync(chunk, expectedRevs, c), reauthenticate, ct).ConfigureAwait(false);
                }
                catch (PasswordApiException ex) when (ex.StatusCode == 403 && skipForbidden)
                {
                    // A forbidden chunk, when forbidden is to be skipped, becomes an empty reply:
                    // nothing is refused and the whole chunk still counts as progress.
                    reply = System.Array.Empty<BatchDeleteResult>();
                }

                // A null reply is the batch call giving no answer; an empty reply is a settled
                // chunk.
                if (reply != null)
                {
                    // A stale rev comes back as a result rather than an exception.
                    refused.AddRange(reply.Where(r => r.Result == "rev_conflict").Select(r => r.Id));
                    advanced?.Invoke(chunk.Length);
                    continue;
                }

                // An older deployment: fall back to single delete for the rest of the run rather than 404ing everything.
                batched = false;
            }

            // Single delete also covers the chunk whose batch call gave no reply, so no id is
            // skipped.
            foreach (string id in chunk)
            {
                try
                { long? expectedRev = expectedRevs != null && expectedRevs.TryGetValue(id, out int r) ? r : null;
                    await PasswordApiRetry.SendAsync(
                        c => client.DeleteEntryAsync(id, expectedRev, c), reauthenticate, ct).ConfigureAwait(false);
                }
                catch (PasswordApiException ex) when (ex.StatusCode == 409 && ex.Error == "rev_conflict")
                {
                    refused.Add(id);
                }
                catch (PasswordApiException ex) when (ex.StatusCode == 403 && skipForbidden)
                {
                }
                catch (PasswordApiException ex) when (ex.StatusCode == 404)
                {
                }
                // Every id counts toward progress, whether deleted, refused as a rev conflict,
                // forbidden or not found.
                advanced?.Invoke(1);
            }
        }

        return refused;
    }
}
