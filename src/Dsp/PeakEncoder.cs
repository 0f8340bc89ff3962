using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace Melvitix.ShazamKit.Dsp;

/// <summary>
/// Encodes an ordered peak list into the little-endian byte payload carried by a
/// <see cref="FrequencyBand"/> chunk, delta-encoding time so long gaps can be crossed.
/// </summary>
/// <remarks>
/// <para>
/// The stream is a sequence of 5-byte records, each holding the hop delta from the previous
/// record. A peak stays in the current run while its delta is at most
/// <see cref="MaximumDelta"/> (<c>254</c>); past that, an escape record carrying the absolute
/// 32-bit hop number resynchronizes the stream. The escape marker <c>0xFF</c> is therefore
/// unreachable as a literal delta.
/// </para>
/// </remarks>
public static class PeakEncoder
{
    /// <summary>The width of one peak record: one delta/marker byte plus two <c>uint16</c>s.</summary>
    public const int RecordLength = 5;

    /// <summary>The escape sentinel: a record starting with this byte is a resync record.</summary>
    public const byte EscapeMarker = 255;

    /// <summary>The largest delta representable as a literal record; the escape marker
    /// <c>0xFF</c> is unreachable as a delta.</summary>
    public const int MaximumDelta = 254;

    /// <summary>
    /// Encodes peaks into a band payload. Peaks are sorted by hop number; ties keep their
    /// relative input order, so the encoding is deterministic.
    /// </summary>
    /// <param name="peaks">The peaks belonging to one band. May be empty.</param>
    /// <returns>The payload for this band's chunk.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="peaks"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentException">A hop number is negative; hops are numbered from zero.</exception>
    public static byte[] Encode(IEnumerable<Peak> peaks)
    {
        ArgumentNullException.ThrowIfNull(peaks);

        // OrderBy is a stable sort, so peaks with equal hop numbers keep their input order and the
        // same input always yields the same bytes.
        Peak[] ordered = peaks.OrderBy(static peak => peak.FftPassNumber).ToArray();
        if (ordered.Length == 0)
        {
            return Array.Empty<byte>();
        }

        // After sorting only the first peak can hold the smallest hop, so checking it covers the
        // whole list.
        if (ordered[0].FftPassNumber < 0)
        {
            throw new ArgumentException(
                $"Hop numbers are counted from zero; got {ordered[0].FftPassNumber}.", nameof(peaks));
        }

        // The buffer is sized exactly by a dry run of the same escape rule, so the loop below
        // fills it with no slack and no resizing.
        byte[] payload = new byte[CountRecords(ordered) * RecordLength];
        Span<byte> destination = payload.AsSpan();
        int hop = 0;
        int offset = 0;

        foreach (Peak peak in ordered)
        {
            // A delta of 255 or more cannot be a literal: 255 is the escape marker. For example,
            // hops 0 then 300 give an escape record carrying 300, then a peak record with delta 0.
            if (peak.FftPassNumber - hop > MaximumDelta)
            {
                destination[offset] = EscapeMarker;
                BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(offset + 1), (uint)peak.FftPassNumber);
                offset += RecordLength;
                // Resetting hop to the escaped value makes the following peak record's delta zero.
                hop = peak.FftPassNumber;
            }

            // The cast cannot truncate here because the branch above guarantees a delta of 0 to
            // 254.
            destination[offset] = (byte)(peak.FftPassNumber - hop);
            BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(offset + 1), peak.Magnitude);
            BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(offset + 3), peak.CorrectedFrequencyBin);
            offset += RecordLength;
            hop = peak.FftPassNumber;
        }

        return payload;
    }

    /// <summary>
    /// Decodes a band payload back into absolute peaks, interpreting escape records.
    /// </summary>
    /// <param name="payload">A band chunk's peak bytes.</param>
    /// <returns>The peaks, in payload order, with absolute hop numbers.</returns>
    /// <exception cref="ShazamException">The payload is not record-aligned, a record's hop
    /// number overflows the signed hop counter, or an escape record is not followed by a peak
    /// record.</exception>
    public static IReadOnlyList<Peak> Decode(ReadOnlySpan<byte> payload)
    {
        if (payload.Length % RecordLength != 0)
        {
            throw Invalid(
                $"Peak payload of {payload.Length} bytes is not a whole number of {RecordLength}-byte records.");
        }

        var peaks = new List<Peak>(payload.Length / RecordLength);
        // The counter is a long so that a run of deltas past int.MaxValue is caught below rather
        // than wrapping.
        long hop = 0;

        for (int offset = 0; offset < payload.Length; offset += RecordLength)
        {
            byte marker = payload[offset];
            if (marker == EscapeMarker)
            {
                // An escape replaces the running hop outright; it is not added to it.
                hop = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(offset + 1));
                if (hop > int.MaxValue)
                {
                    throw Invalid(
                        $"Escape record at offset {offset} carries hop number {hop}, which does not fit a signed 32-bit hop counter.");
                }

                // An escape must be followed by a peak record, never by the end of the payload or
                // another escape. The encoder always writes it that way, so anything else is
                // rejected.
                if (offset + RecordLength >= payload.Length || payload[offset + RecordLength] == EscapeMarker)
                {
                    throw Invalid($"Escape record at offset {offset} is not followed by a peak record.");
                }

                continue;
            }

            hop += marker;
            if (hop > int.MaxValue)
            {
                throw Invalid($"Peak record at offset {offset} overflows the hop counter.");
            }

            peaks.Add(new Peak(
                (int)hop,
                BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(offset + 1)),
                BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(offset + 3))));
        }

        return peaks;
    }

    private static int CountRecords(Peak[] ordered)
    {
        int records = 0;
        // This mirrors the loop in Encode step for step; if the escape rule changes in one place,
        // it must change in the other or the payload size will be wrong.
        int hop = 0;
        foreach (Peak peak in ordered)
        {
            if (peak.FftPassNumber - hop > MaximumDelta)
            {
                records++; // Escape record.
            }

            records++;
            hop = peak.FftPassNumber;
        }

        return records;
    }

    private static ShazamException Invalid(string message)
        => new(ShazamErrorCode.SignatureInvalid, message);
}
