using System;
using System.Buffers.Binary;

namespace Melvitix.ShazamKit.Container;

/// <summary>
/// Serializes and deserializes the signature container, the binary envelope that wraps the
/// four <see cref="Dsp.PeakEncoder"/> band payloads and carries a CRC-32 integrity check.
/// </summary>
/// <remarks>
/// <para>
/// Every multi-byte field is little-endian. The header is 48 bytes, followed by an 8-byte outer
/// TLV header and four band chunks, each padded to 4-byte alignment.
/// </para>
/// <para>
/// The sample rate is stored as a 5-bit id in the high bits of the word at offset 28; the bits
/// below it must be zero.
/// </para>
/// </remarks>
public static class SignatureContainer
{
    /// <summary>The fixed band count; all four chunks are always present, even when empty.</summary>
    public const int BandCount = 4;

    private const uint Magic1 = 0xCAFE_2580;
    private const uint Magic2 = 0x9411_9C00;
    private const uint Tlv0Magic = 0x4000_0000;
    private const uint FixedValue = 0x007C_0000;
    private const uint BandChunkIdBase = 0x6003_0040;

    private const int HeaderLength = 48;
    private const int Tlv0HeaderLength = 8;
    private const int BandChunkHeaderLength = 8;
    private const int MinimumLength = HeaderLength + Tlv0HeaderLength;

    // Absolute offsets into the container.
    private const int OffsetMagic1 = 0;
    private const int OffsetCrc32 = 4;
    private const int OffsetSizeMinusHeader = 8;
    private const int OffsetMagic2 = 12;
    private const int OffsetVoid1 = 16;
    private const int OffsetShiftedSampleRateId = 28;
    private const int OffsetVoid2 = 32;
    private const int OffsetSampleCountField = 40;
    private const int OffsetFixedValue = 44;
    private const int OffsetTlv0Magic = 48;
    private const int OffsetTlv0Length = 52;
    private const int OffsetFirstBandChunk = 56;

    // Bit position of the 5-bit sample-rate id inside the shifted rate word.
    private const int SampleRateIdShift = 27;

    /// <summary>
    /// Converts a sample-rate id to hertz.
    /// </summary>
    /// <param name="sampleRate">A defined sample-rate id.</param>
    /// <returns>8000, 11025, 16000, 32000, 44100, or 48000.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="sampleRate"/> is not one the format defines.</exception>
    public static int ToHertz(SignatureSampleRate sampleRate) => sampleRate switch
    {
        SignatureSampleRate.Hz8000 => 8_000,
        SignatureSampleRate.Hz11025 => 11_025,
        SignatureSampleRate.Hz16000 => 16_000,
        SignatureSampleRate.Hz32000 => 32_000,
        SignatureSampleRate.Hz44100 => 44_100,
        SignatureSampleRate.Hz48000 => 48_000,
        _ => throw new ArgumentOutOfRangeException(nameof(sampleRate), sampleRate, "Not a sample rate the container format defines.")
    };

    /// <summary>
    /// The container's "sample count" header field, which decode never interprets.
    /// </summary>
    /// <param name="sampleRate">The rate the analysis ran at.</param>
    /// <param name="sampleCount">The sample count; <c>0</c> for an empty signature.</param>
    /// <returns><paramref name="sampleCount"/> plus <c>floor(hertz * 0.24)</c>.</returns>
    public static uint ComputeSampleCountField(SignatureSampleRate sampleRate, int sampleCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(sampleCount);
        // For example, 16000 Hz with 0 samples gives 16000 * 0.24 = 3840.
        return (uint)(sampleCount + (int)Math.Floor(ToHertz(sampleRate) * 0.24));
    }

    /// <summary>Encodes band payloads into the container layout.</summary>
    /// <remarks>
    /// The CRC-32 is computed over all bytes after its own field (offset 8 to the end).
    /// </remarks>
    public static byte[] Encode(SignatureContainerData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(data.BandPeakData);
        if (data.BandPeakData.Count != BandCount)
        {
            throw new ArgumentException(
                $"A signature container carries exactly {BandCount} bands, including empty ones; got {data.BandPeakData.Count}.",
                nameof(data));
        }

        int length = MinimumLength;
        for (int band = 0; band < BandCount; band++)
        {
            byte[] peaks = data.BandPeakData[band] ?? throw new ArgumentException($"Band {band} peak data is null; use an empty array for a band with no peaks.", nameof(data));
            // Each chunk is an 8-byte header plus its payload, padded to a multiple of 4; for
            // example, 5 bytes of peaks take 8 + 5 + 3 = 16 bytes.
            length += BandChunkHeaderLength + peaks.Length + PaddingFor(peaks.Length);
        }

        var container = new byte[length];
        Span<byte> span = container.AsSpan();

        // Both the header size field and the outer TLV length hold this same value, and Decode
        // checks each against the buffer length.
        uint sizeMinusHeader = (uint)(length - HeaderLength);
        BinaryPrimitives.WriteUInt32LittleEndian(span[OffsetMagic1..], Magic1);
        BinaryPrimitives.WriteUInt32LittleEndian(span[OffsetSizeMinusHeader..], sizeMinusHeader);
        BinaryPrimitives.WriteUInt32LittleEndian(span[OffsetMagic2..], Magic2);

        BinaryPrimitives.WriteUInt32LittleEndian(span[OffsetShiftedSampleRateId..], SampleRateIdWord(data.SampleRate));
        BinaryPrimitives.WriteUInt32LittleEndian(span[OffsetSampleCountField..], data.SampleCountField);
        BinaryPrimitives.WriteUInt32LittleEndian(span[OffsetFixedValue..], FixedValue);

        BinaryPrimitives.WriteUInt32LittleEndian(span[OffsetTlv0Magic..], Tlv0Magic);
        BinaryPrimitives.WriteUInt32LittleEndian(span[OffsetTlv0Length..], sizeMinusHeader);

        int offset = OffsetFirstBandChunk;
        for (int band = 0; band < BandCount; band++)
        {
            byte[] peaks = data.BandPeakData[band];
            BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], BandChunkIdBase + (uint)band);
            BinaryPrimitives.WriteUInt32LittleEndian(span[(offset + 4)..], (uint)peaks.Length);
            offset += BandChunkHeaderLength;
            peaks.CopyTo(span[offset..]);
            offset += peaks.Length + PaddingFor(peaks.Length); // Inline padding is already zeroed by allocation.
        }

        // The CRC is written last because it covers everything from offset 8 onward, including
        // every band chunk. Any later write would invalidate it.
        BinaryPrimitives.WriteUInt32LittleEndian(span[OffsetCrc32..], Crc32.Compute(span[(OffsetCrc32 + 4)..]));

        return container;
    }

    /// <summary>
    /// Checks every structural invariant of the layout, including the checksum, and returns the
    /// band payloads verbatim (padding stripped, raw bytes preserved so the caller can do its
    /// own interpretation).
    /// </summary>
    /// <exception cref="ShazamException"><paramref name="data"/> is truncated, has an unknown
    /// id where one is defined, or fails its checksum.</exception>
    public static SignatureContainerData Decode(ReadOnlySpan<byte> data)
    {
        // An empty container is still 56 + 4*8 = 88 bytes, so 56 or fewer can never be valid; the
        // later checks catch the rest.
        if (data.Length <= MinimumLength)
        {
            throw Invalid($"Buffer of {data.Length} bytes is too short to be a signature container (minimum is {MinimumLength + 1}).");
        }

        uint magic1 = BinaryPrimitives.ReadUInt32LittleEndian(data[OffsetMagic1..]);
        if (magic1 != Magic1)
        {
            throw Invalid($"Bad magic1: expected 0x{Magic1:X8}, got 0x{magic1:X8}.");
        }

        uint magic2 = BinaryPrimitives.ReadUInt32LittleEndian(data[OffsetMagic2..]);
        if (magic2 != Magic2)
        {
            throw Invalid($"Bad magic2: expected 0x{Magic2:X8}, got 0x{magic2:X8}.");
        }

        // This cannot underflow, because the length check above guarantees more than 56 bytes.
        uint expectedSize = (uint)(data.Length - HeaderLength);
        uint sizeMinusHeader = BinaryPrimitives.ReadUInt32LittleEndian(data[OffsetSizeMinusHeader..]);
        if (sizeMinusHeader != expectedSize)
        {
            throw Invalid($"sizeMinusHeader is {sizeMinusHeader}, but the buffer implies {expectedSize}.");
        }

        uint storedCrc = BinaryPrimitives.ReadUInt32LittleEndian(data[OffsetCrc32..]);
        // The checksum is checked before any field is interpreted, so a corrupted buffer fails
        // with a CRC error and not a misleading field error.
        uint actualCrc = Crc32.Compute(data[(OffsetCrc32 + 4)..]);
        if (storedCrc != actualCrc)
        {
            throw Invalid($"CRC-32 mismatch: stored 0x{storedCrc:X8}, computed 0x{actualCrc:X8}.");
        }

        // Validate the reserved words: void1 (bytes 16-27) and void2 (bytes 32-39).
        RequireZero(data, OffsetVoid1, wordCount: 3, name: "void1");
        RequireZero(data, OffsetVoid2, wordCount: 2, name: "void2");

        uint fixedValue = BinaryPrimitives.ReadUInt32LittleEndian(data[OffsetFixedValue..]);
        if (fixedValue != FixedValue)
        {
            throw Invalid($"Bad fixed value at offset {OffsetFixedValue}: expected 0x{FixedValue:X8}, got 0x{fixedValue:X8}.");
        }

        uint tlv0Magic = BinaryPrimitives.ReadUInt32LittleEndian(data[OffsetTlv0Magic..]);
        if (tlv0Magic != Tlv0Magic)
        {
            throw Invalid($"Bad outer TLV magic: expected 0x{Tlv0Magic:X8}, got 0x{tlv0Magic:X8}.");
        }

        uint tlv0Length = BinaryPrimitives.ReadUInt32LittleEndian(data[OffsetTlv0Length..]);
        if (tlv0Length != expectedSize)
        {
            throw Invalid($"Outer TLV length is {tlv0Length}, but the buffer implies {expectedSize}.");
        }

        SignatureSampleRate sampleRate = ReadSampleRate(data);

        var bandPeakData = new byte[BandCount][];
        int offset = OffsetFirstBandChunk;
        for (int band = 0; band < BandCount; band++)
        {
            if (offset + BandChunkHeaderLength > data.Length)
            {
                throw Invalid($"Buffer ends before band chunk {band}; all {BandCount} chunks are always present, even when empty.");
            }

            uint chunkId = BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);
            uint expectedId = BandChunkIdBase + (uint)band;
            if (chunkId != expectedId)
            {
                throw Invalid($"Band chunk {band} has id 0x{chunkId:X8}, expected 0x{expectedId:X8} in ascending band order.");
            }

            uint chunkLength = BinaryPrimitives.ReadUInt32LittleEndian(data[(offset + 4)..]);
            // The chunk length is a uint from the buffer. Adding it as a long keeps the overrun
            // check from wrapping, and the casts to int below are safe only after that check.
            int padding = PaddingFor(chunkLength);
            if (offset + BandChunkHeaderLength + (long)chunkLength + padding > data.Length)
            {
                throw Invalid($"Band chunk {band} declares {chunkLength} peak bytes, which overruns the buffer.");
            }

            offset += BandChunkHeaderLength;
            bandPeakData[band] = data.Slice(offset, (int)chunkLength).ToArray();
            offset += (int)chunkLength;
            for (int pad = 0; pad < padding; pad++)
            {
                if (data[offset + pad] != 0)
                {
                    throw Invalid($"Band chunk {band} has non-zero alignment padding at offset {offset + pad}.");
                }
            }

            offset += padding;
        }

        // Every byte must belong to a chunk, so trailing bytes are rejected even when the CRC
        // matches.
        if (offset != data.Length)
        {
            throw Invalid($"Trailing data: band chunks end at offset {offset} but the buffer is {data.Length} bytes.");
        }

        return new SignatureContainerData(sampleRate, BinaryPrimitives.ReadUInt32LittleEndian(data[OffsetSampleCountField..]), bandPeakData);
    }

    private static SignatureSampleRate ReadSampleRate(ReadOnlySpan<byte> data)
    {
        uint word = BinaryPrimitives.ReadUInt32LittleEndian(data[OffsetShiftedSampleRateId..]);
        // For example, 44100 Hz has id 5, which gives 0x2800_0000; any bit of the low 27 set is
        // rejected.
        uint reserved = word & ((1u << SampleRateIdShift) - 1);
        if (reserved != 0)
        {
            throw Invalid($"Sample-rate word 0x{word:X8} has bits set below the id field.");
        }

        var sampleRate = (SignatureSampleRate)(word >> SampleRateIdShift);
        if (!Enum.IsDefined(sampleRate))
        {
            throw Invalid($"Sample-rate id {(uint)sampleRate} is not one the container format defines.");
        }

        return sampleRate;
    }

    private static uint SampleRateIdWord(SignatureSampleRate sampleRate)
    {
        // ToHertz throws for an undefined id, so an invalid rate is never written into the header.
        ToHertz(sampleRate); // Validates the id.
        return (uint)sampleRate << SampleRateIdShift;
    }

    private static void RequireZero(ReadOnlySpan<byte> data, int offset, int wordCount, string name)
    {
        for (int i = 0; i < wordCount; i++)
        {
            uint value = BinaryPrimitives.ReadUInt32LittleEndian(data[(offset + i * 4)..]);
            if (value != 0)
            {
                throw Invalid($"Reserved field {name}[{i}] at offset {offset + i * 4} is 0x{value:X8}, expected 0.");
            }
        }
    }

    /// <summary>
    /// The argument is a long so both an int length and a uint chunk length fit; for example, 5
    /// gives 3 and 8 gives 0.
    /// </summary>
    private static int PaddingFor(long peaksByteLength)
        => (int)((4 - peaksByteLength % 4) % 4);

    private static ShazamException Invalid(string message)
        => new(ShazamErrorCode.SignatureInvalid, message);
}
