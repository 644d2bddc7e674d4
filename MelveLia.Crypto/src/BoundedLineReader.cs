using System.Text;

namespace MelveLia.Crypto;

/// <summary>
/// Reads lines from a <see cref="TextReader"/> like <c>ReadLineAsync</c>, but refuses — by throwing
/// instead of allocating — a single line longer than a caller-supplied limit, so an unsolicited peer
/// cannot grow an unbounded buffer with one unterminated line.
/// </summary>
public sealed class BoundedLineReader
{
    private readonly TextReader _reader;

    private readonly char[] _buffer = new char[4096];
    private readonly int    _maxChars;

    /// <summary>
    /// The index of the next unread character in the buffer.
    /// </summary>
    private int _pos;

    /// <summary>
    /// How many characters are actually present in the buffer.
    /// </summary>
    private int _len;

    /// <summary>
    /// Whether the next char to read is a 'LF' — true if the previous char was a 'CR'.
    /// </summary>
    private bool _skipLf;

    /// <summary>
    /// Initializes a new instance of the <see cref="BoundedLineReader"/> class.
    /// </summary>
    /// <param name="reader"> The reader to read from.</param>
    /// <param name="maxChars"> The maximum number of chars a single line read from <paramref name="reader"/> may have.</param>
    /// <exception cref="ArgumentNullException"> <paramref name="reader"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"> <paramref name="maxChars"/> is less than 1</exception>
    public BoundedLineReader(TextReader reader, int maxChars)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxChars);

        _reader   = reader;
        _maxChars = maxChars;
    }

    /// <summary>
    /// Reads a full line from the reader, then returns it.
    /// </summary>
    /// <param name="ct"> A <see cref="CancellationToken"/>.</param>
    /// <returns> A <see cref="string"/> or <see langword="null"/> if there is no string to read.</returns>
    /// <exception cref="InvalidDataException">The next line in <see cref="_reader"/> is longer than <see cref="_maxChars"/>.</exception>
    public async ValueTask<string?> ReadLineAsync(CancellationToken ct)
    {
        StringBuilder? line = null;
        while (true)
        {
            // End of buffer - End of file?
            if (_pos == _len)
            {
                int count = await _reader.ReadAsync(_buffer.AsMemory(), ct).ConfigureAwait(false);
                // Reached the end of the TextReader
                _len = count;
                _pos = 0;
                // A last line without a terminator is still returned; null only when nothing was
                // read.
                if (_len == 0)
                    return line?.ToString();
            }

            // The previous chunk ended on a CR, in the next chunk could come a '\n'
            if (_skipLf)
            {
                _skipLf = false;
                // The refill above guarantees _pos < _len here.
                if (_buffer[_pos] == '\n')
                {
                    _pos++;
                    continue;
                }
            }

            var start = _pos;
            while (_pos < _len && _buffer[_pos] is not '\n' and not '\r')
                _pos++;

            // Created even for a zero-length segment, so an empty line returns "" and null stays
            // reserved for end of input.
            line ??= new StringBuilder();
            // Checked before appending, so the builder never grows past _maxChars, and terminators
            // are not counted. With a limit of 10, 6 chars from one chunk plus 5 from the next
            // gives 11 and throws.
            if (line.Length + (_pos - start) > _maxChars)
                throw new InvalidDataException($"a line longer than {_maxChars} characters");
            line.Append(_buffer, start, _pos - start);

            // Stopping before _len means _pos is on a CR or LF.
            if (_pos < _len)
                break;
            // else: buffer exhausted mid-line, must read more
        }

        // A CR ends the line by itself. Remembering it lets the next read drop an LF that follows,
        // even one arriving in a later chunk, so CRLF yields one line rather than an extra empty
        // one.
        _skipLf = _buffer[_pos] == '\r';
        _pos++;
        return line.ToString();
    }
}
