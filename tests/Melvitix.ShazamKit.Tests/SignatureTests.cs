/*
 * Runs the library end to end as a caller would. Synthetic tone bursts go through PeakDetector,
 * each band's peaks through PeakEncoder, and the payloads into a SignatureContainer, which is then
 * decoded and compared with what went in. A second test damages a small valid container in one way
 * per case. Where needed it re-signs the CRC-32, so the intended check refuses the container
 * rather than the checksum.
 */
using System.Buffers.Binary;
using Melvitix.ShazamKit.Container;
using Melvitix.ShazamKit.Dsp;

namespace Melvitix.ShazamKit.Tests;

/// <summary>
/// Generating a signature from PCM and reading it back, as a caller joins the library's classes.
/// </summary>
public class SignatureTests
{
    private const int SampleRate = 16_000;
    /// <summary>
    /// 16 kHz over a 2048-point FFT gives 7.8125 Hz per bin.
    /// </summary>
    private const double HertzPerFftBin = SampleRate / 2048.0;

    // One tone per band; 1480 Hz sits just above the 1450 Hz edge of band 2.
    private static readonly int[] Tones = [400, 1000, 1480, 2500, 4000];

    /// <summary>
    /// Tone bursts whose note changes every quarter second; each note swells and fades, since a
    /// steady tone does not stand out from the frames around it and gives almost no peaks.
    /// </summary>
    private static short[] ToneBursts(int seconds)
    {
        // A note lasts 4000 samples, a quarter second. The tone steps through Tones in turn, so
        // sample 4000 starts the 1000 Hz note and the pattern repeats every 1.25 s. The half-sine
        // envelope rises from 0 to 1 and back to 0 within each note. The 12000 amplitude keeps
        // every sample within short range.
        var pcm = new short[SampleRate * seconds];
        for (int i = 0; i < pcm.Length; i++)
        {
            int note = SampleRate / 4;
            int tone = Tones[i / note % Tones.Length];
            double envelope = Math.Sin(Math.PI * (i % note) / note);
            pcm[i] = (short)(12_000 * envelope * Math.Sin(2 * Math.PI * tone * i / SampleRate));
        }

        return pcm;
    }

    private static byte[] EncodeContainer(IReadOnlyList<byte[]> payloads, long sampleCount) =>
        SignatureContainer.Encode(new SignatureContainerData(
            SignatureSampleRate.Hz16000,
            SignatureContainer.ComputeSampleCountField(SignatureSampleRate.Hz16000, (int)sampleCount),
            payloads));

    [Fact]
    public void GeneratesASignatureAndReadsItBack()
    {
        var detector = new PeakDetector();
        detector.Append(ToneBursts(4));

        var bands = Enum.GetValues<FrequencyBand>();
        foreach (FrequencyBand band in bands)
        {
            Assert.NotEmpty(detector.Peaks(band));
            (double low, double high) = FrequencyBands.HertzRange(band);
            foreach (Peak peak in detector.Peaks(band))
            {
                // A corrected bin is a 64th of an FFT bin, so a corrected bin of 3277 is 51.2 FFT
                // bins, or 400 Hz. Each peak must lie within one FFT bin of its nearest tone, and
                // that tone must fall in the band's range.
                double hertz = peak.CorrectedFrequencyBin / 64.0 * HertzPerFftBin;
                int tone = Tones.MinBy(t => Math.Abs(t - hertz));
                Assert.InRange(hertz, tone - HertzPerFftBin, tone + HertzPerFftBin);
                Assert.InRange(tone, low, high);
            }
        }

        byte[][] payloads = bands.Select(band => PeakEncoder.Encode(detector.Peaks(band))).ToArray();
        byte[] signature = EncodeContainer(payloads, detector.SampleCount);

        SignatureContainerData decoded = SignatureContainer.Decode(signature);
        Assert.Equal(SignatureSampleRate.Hz16000, decoded.SampleRate);
        // Four seconds is 64000 samples, and the field must hold 3840 more than that.
        Assert.Equal(3840u + SampleRate * 4, decoded.SampleCountField);
        foreach (FrequencyBand band in bands)
        {
            Assert.Equal(payloads[(int)band], decoded.BandPeakData[(int)band]);
            Assert.Equal(detector.Peaks(band), PeakEncoder.Decode(decoded.BandPeakData[(int)band]));
        }

        // Flipping one bit of the last byte must be caught by the checksum.
        signature[^1] ^= 0x01;
        var error = Assert.Throws<ShazamException>(() => SignatureContainer.Decode(signature));
        Assert.Equal(ShazamErrorCode.SignatureInvalid, error.Code);
        Assert.Contains("CRC-32 mismatch", error.Message);
    }

    [Theory]
    [InlineData("short", "too short")]
    [InlineData("magic", "Bad magic1")]
    [InlineData("reserved", "bits set below the id field")]
    [InlineData("padding", "non-zero alignment padding")]
    [InlineData("trailing", "Trailing data")]
    public void RefusesABrokenContainer(string fault, string expected)
    {
        // Band 0 holds one 5-byte peak record, so its chunk ends in 3 padding bytes (69 to 71).
        byte[] good = EncodeContainer([PeakEncoder.Encode([new Peak(3, 9000, 20000)]), [], [], []], 16_000);
        // The short case keeps 56 bytes, and the magic case flips one bit of byte 3, inside the
        // first magic value. Both keep their old CRC. Their expected messages show that length and
        // magic are checked before the CRC.
        byte[] bytes = fault switch
        {
            "short" => good[..56],
            "magic" => [.. good[..3], (byte)(good[3] ^ 0x10), .. good[4..]],
            "trailing" => [.. good, 0, 0, 0, 0],
            _ => [.. good],
        };
        switch (fault)
        {
            // Byte 28's low bit lies below the id field, and byte 70 sits in band 0's padding. For
            // the trailing case, four zero bytes are added and both size fields, at 8 and 52, are
            // set to the new length less 48. The sizes then agree, which leaves only the extra
            // bytes after the last chunk to refuse.
            case "reserved": bytes[28] |= 0x01; break;
            case "padding": bytes[70] = 0x01; break;
            case "trailing":
                BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(8), (uint)bytes.Length - 48);
                BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(52), (uint)bytes.Length - 48);
                break;
        }

        if (fault is "reserved" or "padding" or "trailing")
        {
            // The CRC at bytes 4 to 7 covers everything from byte 8, so it is recomputed after
            // these edits; without that, these cases would fail on the CRC instead.
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4), Crc32.Compute(bytes.AsSpan(8)));
        }

        var error = Assert.Throws<ShazamException>(() => SignatureContainer.Decode(bytes));
        Assert.Equal(ShazamErrorCode.SignatureInvalid, error.Code);
        Assert.Contains(expected, error.Message);
    }
}
