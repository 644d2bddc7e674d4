using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace MelveLia.Crypto;

/// <summary>
/// The browser's native-messaging frame, also spoken on the app's pipe: a 4-byte little-endian
/// length, then that many bytes of UTF-8 JSON. A frame that breaks this is an
/// <see cref="InvalidDataException"/>.
/// </summary>
public static class NativeMessaging
{
    /// <summary>The browser drops a host whose message to it is larger; requests are held to the same.</summary>
    public const int MaxMessageBytes = 1024 * 1024;

    /// <summary>
    /// Invalid bytes throw instead of becoming U+FFFD, and GetBytes emits no byte-order mark. An
    /// unpaired surrogate in a string also throws when encoding.
    /// </summary>
    private static readonly UTF8Encoding Strict = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static string DecodeUtf8(byte[] frame)
    {
        try
        {
            return Strict.GetString(frame);
        }
        catch (DecoderFallbackException e)
        {
            throw new InvalidDataException("The message is not UTF-8.", e);
        }
    }

    public static byte[] EncodeUtf8(string json) => Strict.GetBytes(json);

    /// <summary>Reads one message into <paramref name="frame"/> (reused when it has the length).
    /// False at the end of the stream between messages; a stream that ends inside one, or a
    /// length past <see cref="MaxMessageBytes"/>, is an <see cref="InvalidDataException"/>.</summary>
    public static bool TryReadMessage(Stream stream, [NotNullWhen(true)] ref byte[]? frame)
    {
        Span<byte> header = stackalloc byte[4];
        // With throwOnEndOfStream false, fewer bytes than asked come back only at the end of the
        // stream. Zero means it ended cleanly between messages.
        int got = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        if (got == 0) return false;
        if (got < header.Length) throw new InvalidDataException("The stream ended inside a message's length.");

        uint length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        // The length is unsigned, so a header with its top bit set reads as a large number and is
        // refused here rather than becoming a negative size.
        if (length > MaxMessageBytes) throw new InvalidDataException("A message of " + length + " bytes is over the limit.");

        // A zero length is allowed and gives an empty frame.
        if (frame is null || frame.Length != length) frame = new byte[length];
        if (stream.ReadAtLeast(frame, frame.Length, throwOnEndOfStream: false) < frame.Length) throw new InvalidDataException("The stream ended inside a message.");
        return true;
    }

    public static void WriteMessage(Stream stream, byte[] message)
    {
        if (message.Length > MaxMessageBytes)
            throw new InvalidDataException("A message of " + message.Length + " bytes is over the limit.");

        // One write, so a pipe never carries a length without its body.
        var frame = new byte[4 + message.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)message.Length);
        message.CopyTo(frame, 4);
        // Flushing sends the frame now instead of leaving it in a buffer the peer is waiting on.
        stream.Write(frame);
        stream.Flush();
    }
}
