using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace MelveLia.Kdbx;

/// <summary>
/// The Salsa20 stream cipher (DJB, 2005), 20 rounds, used as the inner
/// keystream that protects KDBX v3 passwords.
///
/// This is a continuation keystream, NOT a normal cipher: every byte
/// encrypted advances a counter, and the position is shared across the
/// whole database. See <see cref="ProtectedValueStream"/>.
/// </summary>
internal sealed class Salsa20 : IDisposable
{
    /// <summary>The fixed 8-byte nonce KDBX uses for its inner Salsa20 stream.</summary>
    public static ReadOnlySpan<byte> KdbxInnerNonce =>
        [0xE8, 0x30, 0x09, 0x4B, 0x97, 0x20, 0x5D, 0x2A];

    private readonly uint[] _state = new uint[16];
    private readonly byte[] _block = new byte[64];

    // The position within the CURRENT keystream block. 64 means "the block
    // is exhausted": the next byte needs a fresh one.
    private int _used = 64;

    public Salsa20(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce)
    {
        if (key.Length != 32)
        {
            throw new ArgumentException("salsa20 key must be 32 bytes", nameof(key));
        }
        if (nonce.Length != 8)
        {
            throw new ArgumentException("salsa20 nonce must be 8 bytes", nameof(nonce));
        }

        _state[0] = 0x61707865;   // "expa"
        for (int i = 0; i < 4; i++)
        {
            // The key's first 16 bytes fill words 1-4 and its last 16 fill words 11-14, between
            // the constants.
            _state[1 + i] = BinaryPrimitives.ReadUInt32LittleEndian(key[(i * 4)..]);
        }
        _state[5] = 0x3320646E;   // "nd 3"
        _state[6] = BinaryPrimitives.ReadUInt32LittleEndian(nonce);
        _state[7] = BinaryPrimitives.ReadUInt32LittleEndian(nonce[4..]);
        _state[8] = 0;            // block counter, low word - INCREMENTED, not set from the nonce
        _state[9] = 0;            // block counter, high word
        _state[10] = 0x79622D32;  // "2-by"
        for (int i = 0; i < 4; i++)
        {
            _state[11 + i] = BinaryPrimitives.ReadUInt32LittleEndian(key[(16 + i * 4)..]);
        }
        _state[15] = 0x6B206574;  // "te k"
    }

    /// <summary>XORs the keystream over <paramref name="buffer"/>, advancing the position.</summary>
    public void Apply(Span<byte> buffer)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            // A fresh block is made only when a byte is needed, so an empty buffer never advances
            // the counter.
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

    /// <summary>The Salsa20 core: 20 rounds over the state, then add the state in.</summary>
    private void NextBlock()
    {
        Span<uint> x = stackalloc uint[16];
        _state.AsSpan().CopyTo(x);

        // Each pass is a column round and a row round, so 10 passes make the 20 rounds.
        for (int i = 0; i < 10; i++)
        {
            // Column rounds.
            QuarterRound(x, 4, 0, 12, 8);
            QuarterRound(x, 9, 5, 1, 13);
            QuarterRound(x, 14, 10, 6, 2);
            QuarterRound(x, 3, 15, 11, 7);

            // Row rounds.
            QuarterRound(x, 1, 0, 3, 2);
            QuarterRound(x, 6, 5, 4, 7);
            QuarterRound(x, 11, 10, 9, 8);
            QuarterRound(x, 12, 15, 14, 13);
        }

        for (int i = 0; i < 16; i++)
        {
            // The feed-forward addition wraps mod 2^32. Without it the rounds could be run
            // backwards to recover the state, key included.
            BinaryPrimitives.WriteUInt32LittleEndian(_block.AsSpan(i * 4), x[i] + _state[i]);
        }

        // x holds the same bytes _block does, just as words - gone by the time
        // the bytes leave this method, so the words must not survive it either.
        CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(x));

        _used = 0;

        // Advance the 64-bit block counter (words 8 and 9).
        if (++_state[8] == 0)
        {
            // The low word carries into the high word after 2^32 blocks, which is 256 GiB of
            // keystream. The counter moves after the block is made, so the first block uses
            // counter 0.
            _state[9]++;
        }
    }

    /// <summary>
    /// The words are taken as (y1, y0, y3, y2) of the Salsa20 quarter-round. The column call (4, 0,
    /// 12, 8) updates words 4, 8, 12 and then 0, in that order.
    /// </summary>
    private static void QuarterRound(Span<uint> x, int a, int b, int c, int d)
    {
        x[a] ^= BitOperations.RotateLeft(x[b] + x[c], 7);
        x[d] ^= BitOperations.RotateLeft(x[a] + x[b], 9);
        x[c] ^= BitOperations.RotateLeft(x[d] + x[a], 13);
        x[b] ^= BitOperations.RotateLeft(x[c] + x[d], 18);
    }

    public void Dispose()
    {
        Array.Clear(_state);
        CryptographicOperations.ZeroMemory(_block);
        // This marks the wiped block as used up.
        _used = _block.Length;
    }
}
