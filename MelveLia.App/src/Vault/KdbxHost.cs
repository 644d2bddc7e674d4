using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace MelveLia.App.Vault;

// What the person typed to open a database or export, for melvelia-kdbx's `open`.
public sealed record KdbxOpenRequest(string Path, string Password, string? KeyFilePath = null);

// The passphrase and database name of an export, for melvelia-kdbx's `create`.
public sealed record KdbxCreateRequest(string Password, string Name);

// An error the helper answered with: `{"error":{"code","message"}}`.
public sealed class KdbxHostException(string code, string message) : Exception(message)
{
    /// <summary>
    /// The helper's own error code, compared as an exact string; an error without a string code
    /// gives "".
    /// </summary>
    public string Code { get; } = code;

    // A wrong password or key file, which is asked again rather than reported.
    public bool IsBadCredentials => Code == "bad_credentials";
}

public sealed class ExportFailedException(string message) : Exception(message);

// The last lines the helper wrote to stderr, kept to explain a failure. The helper writes short lines
// without secrets there; a bounded few are kept however much it writes.
public sealed class HostStderr
{
    /// <summary>
    /// At most 5 lines of at most 300 characters each are kept, so Detail stays under about 1,510
    /// characters.
    /// </summary>
    private const int Kept = 5;
    private readonly Queue<string> _lines = new();

    public void Add(string line)
    {
        // Add and Detail take the same lock, so a line is never added while the queue is being
        // joined.
        lock (_lines)
        {
            // Blank lines are dropped so they cannot push out lines that say something.
            if (string.IsNullOrWhiteSpace(line)) return;
            _lines.Enqueue(line.Length > 300 ? line[..300] : line);
            while (_lines.Count > Kept) _lines.Dequeue();
        }
    }

    // " (melvelia-kdbx: …)" to append to a failure, or "" when it said nothing.
    public string Detail()
    {
        lock (_lines)
        {
            return _lines.Count == 0 ? "" : " (" + string.Join(" ", _lines) + ")";
        }
    }
}

// melvelia-kdbx's frames: a 4-byte little-endian length, then that many bytes of UTF-8 JSON, one
// request and one reply in turn. A stream that ends or breaks is the caller's failure, in its words;
// after the run's token is cancelled, it is the cancellation.
internal sealed class KdbxFrames(Stream input, Stream output, CancellationToken token, Func<string, Exception> broken)
{
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes, the largest reply length accepted before a buffer is
    /// allocated for it.
    /// </summary>
    private const int MaxFrame = 4 * 1024 * 1024;

    public CancellationToken Token => token;

    public JsonElement Ask(JsonObject request)
    {
        // A run that is already cancelled sends nothing.
        token.ThrowIfCancellationRequested();
        // The request may carry a passphrase, so its bytes are zeroed in the finally whether the
        // write succeeds or not.
        var body = Encoding.UTF8.GetBytes(request.ToJsonString());
        byte[] reply;
        try
        {
            var length = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(length, body.Length);
            input.Write(length);
            input.Write(body);
            input.Flush();
            // The same 4-byte buffer is reused to read the reply's length.
            output.ReadExactly(length);
            var size = BinaryPrimitives.ReadInt32LittleEndian(length);
            // A negative length, or one over MaxFrame, is refused before anything is allocated.
            if (size < 0 || size > MaxFrame) throw broken("answered with a frame larger than 4 MiB");
            reply = new byte[size];
            output.ReadExactly(reply);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            // A stream closed by cancelling the run reports the cancellation, not a broken helper.
            token.ThrowIfCancellationRequested();
            throw broken("stopped before it answered");
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(body); }

        JsonElement answer;
        try
        {
            using var document = JsonDocument.Parse(reply);
            // Clone lets the answer outlive the disposed document, so the reply bytes can be
            // zeroed.
            answer = document.RootElement.Clone();
        }
        catch (JsonException) { throw broken("answered with something that is not JSON"); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(reply); }

        if (answer.ValueKind != JsonValueKind.Object) throw broken("answered with something that is not a reply");
        // An "error" member wins over anything else in the reply.
        if (answer.TryGetProperty("error", out var error))
            throw new KdbxHostException(Text(error, "code"), Text(error, "message"));
        return answer;
    }

    // Says hello and checks the helper speaks this protocol.
    public void Hello()
    {
        // A missing or non-integer "protocol" reads as 0, so it is refused too.
        if (Number(Ask(new JsonObject { ["type"] = "hello" }), "protocol") != 1)
            throw broken("speaks another version of its protocol. Reinstall MelveLia");
    }

    public void Close() => Ask(new JsonObject { ["type"] = "close" });

    public static string Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// A missing member, a non-number, or a number that does not fit in a long all read as 0.
    /// </summary>
    public static long Number(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;

    public static IReadOnlyList<string> Texts(JsonElement e, string name)
    {
        var list = new List<string>();
        if (e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array)
            foreach (var item in v.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String) list.Add(item.GetString() ?? "");
        return list;
    }
}
