using System.Buffers.Binary;
using System.Text;

namespace MelveLia.Kdbx.Host;

// The host loop: one frame in, one frame out, until stdin closes. A frame is a 4-byte little-endian
// length and that many bytes of UTF-8 JSON. stdout carries frames only; stderr carries short lines
// MelveLia shows beside a failure, so nothing secret goes there.
internal static class Program
{
    private const int MaxFrame = 4 * 1024 * 1024;

    // MelveLia gives up on the host after KdbxBridge.Timeout (3 minutes); a host idle that long, or
    // a request running that long, has no one waiting for it.
    private static readonly TimeSpan Limit = TimeSpan.FromMinutes(3);

    private static readonly UTF8Encoding Utf8 = new(false, true);

    private static int Main()
    {
        using var input = Console.OpenStandardInput();
        using var output = Console.OpenStandardOutput();
        using var session = new Session();
        using var watchdog = new IdleWatchdog(Limit, Limit, () =>
        {
            Console.Error.WriteLine("melvelia-kdbx: timed out waiting for a request; closing");
            session.Dispose();
            Environment.Exit(1);
        });

        Span<byte> prefix = stackalloc byte[4];
        while (true)
        {
            var got = input.ReadAtLeast(prefix, 4, throwOnEndOfStream: false);
            if (got == 0) return 0;
            if (got < 4) return Fail("the request stream ended inside a frame");
            var length = BinaryPrimitives.ReadUInt32LittleEndian(prefix);
            if (length > MaxFrame)
            {
                Write(output, HostProtocol.Error("bad_request", "a frame holds at most 4 MiB"));
                return Fail("a request frame was too large");
            }
            var body = new byte[length];
            if (input.ReadAtLeast(body, body.Length, throwOnEndOfStream: false) < body.Length)
                return Fail("the request stream ended inside a frame");

            watchdog.RequestStarted();
            try { Write(output, Answer(session, body)); }
            finally { watchdog.RequestFinished(); }
        }
    }

    private static string Answer(Session session, byte[] body)
    {
        try
        {
            return session.Handle(HostProtocol.Parse(Utf8.GetString(body)));
        }
        catch (ProtocolException e) { return HostProtocol.Error(e.Code, e.Message); }
        catch (VaultException e) { return HostProtocol.Error(e.Code, e.Message); }
        catch (DecoderFallbackException) { return HostProtocol.Error("bad_request", "a frame must be UTF-8"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return HostProtocol.Error("bad_request", e.Message);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("melvelia-kdbx: " + e.GetType().Name);
            return HostProtocol.Error("internal", "the importer failed");
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(body); }
    }

    private static void Write(Stream output, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, bytes.Length);
        output.Write(length);
        output.Write(bytes);
        output.Flush();
    }

    private static int Fail(string line)
    {
        Console.Error.WriteLine("melvelia-kdbx: " + line);
        return 1;
    }
}
