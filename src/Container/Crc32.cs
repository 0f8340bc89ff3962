using System;

namespace Melvitix.ShazamKit.Container;

/// <summary>
/// zlib-compatible CRC-32 in a lookup-table implementation.
/// </summary>
internal static class Crc32
{
    /// <summary>
    /// The reflected zlib polynomial.
    /// </summary>
    private const uint ReflectedPolynomial = 0xEDB88320;

    private static readonly uint[] Table = BuildTable();

    /// <summary>zlib-compatible CRC-32 over the whole buffer.</summary>
    internal static uint Compute(ReadOnlySpan<byte> data)
    {
        // The register starts at all ones and is inverted at the end, as zlib does; for example,
        // "123456789" gives 0xCBF43926.
        uint register = 0xFFFFFFFF;
        foreach (byte value in data)
        {
            register = Table[(register ^ value) & 0xFF] ^ (register >> 8);
        }

        return register ^ 0xFFFFFFFF;
    }

    /// <summary>
    /// Builds the 256-entry lookup table, eight shift-XOR steps per entry.
    /// </summary>
    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint register = i;
            for (int step = 0; step < 8; step++)
            {
                // This is reflected (LSB-first) processing, which matches the table index taken
                // from the low byte in Compute.
                register = (register & 1) != 0 ? ReflectedPolynomial ^ (register >> 1) : register >> 1;
            }

            table[i] = register;
        }

        return table;
    }
}
