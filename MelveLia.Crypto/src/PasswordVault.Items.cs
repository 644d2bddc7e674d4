using System.Text.Json;

namespace MelveLia.Crypto;

// Item calls the app makes that no other part holds.
public sealed partial class PasswordVault
{
    // An import's running count of binned rows it brought back, at the import's one clock reading.
    private struct ImportTally
    {
        public long now;
        public int restored;
    }

    /// <summary>Move an item of any kind to the bin.</summary>
    public Task DeleteItemAsync(string id) => DeleteAsync(id);

    /// <summary>
    /// The live passkeys held, for an export, and how many passkey rows could not be read here and are
    /// left out.
    /// </summary>
    public async Task<(IReadOnlyList<ImportedPasskeyRow> Listed, int Withheld)> ListPasskeysForExportAsync()
    {
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using KeyLease lease = BorrowVaultKey();
            List<ImportedPasskeyRow> listed = [];
            int withheld = 0;
            // Only passkey rows not dropped by sync are read, in ordinal id order, so two exports
            // of the same rows list them in the same order.
            foreach (DiskItem row in _opaque.Values.Where(r => r.Kind == PasskeyKind && !r.DroppedBySync)
                         .OrderBy(r => r.Id, StringComparer.Ordinal))
            {
                try
                {
                    // The plaintext is wiped in the finally below, on the continue path for a
                    // binned row too.
                    byte[] plain = VaultEnvelopes.OpenItem(lease.Bytes, row.Payload, row.Id);
                    try
                    {
                        // A binned passkey is left out without counting toward Withheld, which
                        // counts only rows that could not be read.
                        if (IsBinnedPasskey(plain))
                            continue;
                        listed.Add(DecodePasskey(plain));
                    }
                    finally { plain.Wipe(); }
                }
                catch (Exception ex) when (ex is CryptoException or JsonException or InvalidOperationException)
                {
                    // A row that will not open or parse is counted here instead of failing the
                    // whole export; any other exception still propagates.
                    withheld++;
                }
            }
            return (listed, withheld);
        }
        finally { _mutex.Release(); }
    }

    // The passkey row EncodePasskey wrote.
    private static ImportedPasskeyRow DecodePasskey(byte[] plain)
    {
        using JsonDocument doc = JsonDocument.Parse(plain);
        JsonElement root = doc.RootElement;
        // A missing or non-string field reads as an empty string, never null.
        string Text(string key) => root.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()! : "";
        // A missing or non-integer timestamp reads as 0.
        long Ms(string key) => root.TryGetProperty(key, out JsonElement v) && v.TryGetInt64(out long ms) ? ms : 0L;
        // This exception is one of those the export catches, so a row without a relying party or
        // credential id counts as withheld.
        if (Text("rp_id").Length == 0 || Text("credential_id").Length == 0)
            throw new InvalidOperationException("passkey row names no credential");
        return new ImportedPasskeyRow(new ImportedPasskey(Text("rp_id"), Text("credential_id"), Text("user_handle"),
                                                          Text("user_name"), Text("private_key"), Text("title")))
        {
            Notes = Text("notes"),
            Folder = Text("folder"),
            Favorite = root.TryGetProperty("favorite", out JsonElement f) && f.ValueKind == JsonValueKind.True,
            CreatedAtEpochMs = Ms("created_at_ms"),
            UpdatedAtEpochMs = Ms("updated_at_ms"),
            DeletedAtEpochMs = Ms("deleted_at_ms"),
        };
    }
}
