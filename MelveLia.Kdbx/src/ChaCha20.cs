using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace MelveLia.Kdbx;

/// <summary>
/// The ChaCha20 stream cipher as RFC 8439 defines it: 20 rounds, a 96-bit nonce and a 32-bit
/// block counter. KDBX 4 uses it for the inner stream (<see cref="ProtectedValueStream"/>) and
/// for the outer payload (<see cref="ChaCha20Stream"/>), both starting at block 0.
/// Like <see cref="Salsa20"/>, the position carries across calls to <see cref="Apply"/>.
/// </summary>
internal sealed class ChaCha20 : IDisposable
{
    private readonly uint[] _state = new uint[16];
    private readonly byte[] _block = new byte[64];

    // The position within the CURRENT keystream block; 64 means the next byte needs a fresh one.
    private int _used = 64;

    public ChaCha20(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce, uint counter)
    {
        if (key.Length != 32)
        {
            throw new ArgumentException("chacha20 key must be 32 bytes", nameof(key));
        }
        if (nonce.Length != 12)
        {
            throw new ArgumentException("chacha20 nonce must be 12 bytes", nameof(nonce));
        }

        _state[0] = 0x61707865;   // "expa"
        _state[1] = 0x3320646E;   // "nd 3"
        _state[2] = 0x79622D32;   // "2-by"
        _state[3] = 0x6B206574;   // "te k"
        for (int i = 0; i < 8; i++)
        {
            _state[4 + i] = BinaryPrimitives.ReadUInt32LittleEndian(key[(i * 4)..]);
        }
        // Word 12 is the block counter. Each 64-byte block bumps it by one, so a 32-bit counter
        // spans 256 GiB.
        _state[12] = counter;
        for (int i = 0; i < 3; i++)
        {
            _state[13 + i] = BinaryPrimitives.ReadUInt32LittleEndian(nonce[(i * 4)..]);
        }
    }

    /// <summary>XORs the keystream over <paramref name="buffer"/>, advancing the position.</summary>
    public void Apply(Span<byte> buffer)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            // Refilling only when a block is used up lets a block's leftover bytes carry into the
            // next call. Split calls then give the same keystream as one call.
            if (_used == _block.Length)
            {
                NextBlock();
            }

            int take = Math.Min(_block.Length - _used, buffer.Length - offset);
            for (int i = 0; i < take; i++)
            {
                buffer[offset + i] ^= _block[_used + i];
            }
            _used += take;
            offset += take;
        }
    }

    private void NextBlock()
    {
        Span<uint> x = stackalloc uint[16];
        _state.AsSpan().CopyTo(x);

        // Ten passes of column-then-diagonal double rounds make ChaCha20's 20 rounds.
        for (int i = 0; i < 10; i++)
        {
            // Column rounds.
            QuarterRound(x, 0, 4, 8, 12);
            QuarterRound(x, 1, 5, 9, 13);
            QuarterRound(x, 2, 6, 10, 14);
            QuarterRound(x, 3, 7, 11, 15);

            // Diagonal rounds.
            QuarterRound(x, 0, 5, 10, 15);
            QuarterRound(x, 1, 6, 11, 12);
            QuarterRound(x, 2, 7, 8, 13);
            QuarterRound(x, 3, 4, 9, 14);
        }

        for (int i = 0; i < 16; i++)
        {
            // Adding the input state back is what stops the rounds from being run backwards to
            // recover the key.
            BinaryPrimitives.WriteUInt32LittleEndian(_block.AsSpan(i * 4), x[i] + _state[i]);
        }
        // The working copy holds key-derived words, so it is wiped before the stack frame is
        // reused.
        CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(x));

        _used = 0;
        _state[12]++;
    }

    private static void QuarterRound(Span<uint> x, int a, int b, int c, int d)
    {
        x[a] += x[b]; x[d] = BitOperations.RotateLeft(x[d] ^ x[a], 16);
        x[c] += x[d]; x[b] = BitOperations.RotateLeft(x[b] ^ x[c], 12);
        x[a] += x[b]; x[d] = BitOperations.RotateLeft(x[d] ^ x[a], 8);
        x[c] += x[d]; x[b] = BitOperations.RotateLeft(x[b] ^ x[c], 7);
    }

    public void Dispose()
    {
        // This wipes the key and nonce words and any keystream not yet used.
        Array.Clear(_state);
        CryptographicOperations.ZeroMemory(_block);
        _used = _block.Length;
    }
}
