/*
 * Checks the signal-processing rules by example. The FFT is compared bin by bin with a directly
 * summed DFT. The peak payload's escape records are checked byte by byte and on broken input. Band
 * classification is probed on each side of its edges.
 */
using System.Buffers.Binary;
using Melvitix.ShazamKit.Dsp;

namespace Melvitix.ShazamKit.Tests;

/// <summary>
/// The rules the signature rests on: the FFT, the peak payload's escapes and the band edges.
/// </summary>
public class DspRuleTests
{
    [Theory]
    [InlineData(32)] // radix-4 stages only
    [InlineData(64)] // ends in a radix-2 stage
    public void KissFftMatchesADirectDft(int size)
    {
        // Seeding with the size keeps each case's input the same from run to run, with values in
        // [-1, 1).
        var random = new Random(size);
        float[] input = Enumerable.Range(0, size).Select(_ => (float)(random.NextDouble() * 2 - 1)).ToArray();
        var fft = new KissFft(size);
        var spectrum = new FftComplex[fft.BinCount];

        fft.Transform(input, spectrum);

        for (int bin = 0; bin < fft.BinCount; bin++)
        {
            double real = 0, imaginary = 0;
            for (int n = 0; n < size; n++)
            {
                // The direct sum is X[k] = Σ x[n]·e^(-2πikn/N), so the transform must use the
                // negative-exponent sign; each bin must agree within 1e-4.
                double angle = -2 * Math.PI * bin * n / size;
                real += input[n] * Math.Cos(angle);
                imaginary += input[n] * Math.Sin(angle);
            }

            Assert.Equal(real, spectrum[bin].Real, 1e-4);
            Assert.Equal(imaginary, spectrum[bin].Imaginary, 1e-4);
        }
    }

    [Fact]
    public void PeakEncoderEscapesGapsOver254Hops()
    {
        // A peak's first value is its hop. From 0 to 254 the gap is 254, which fits a literal
        // delta. From 254 to 509 the gap is 255, too wide, so an escape record carrying 509 comes
        // first, then that peak at delta 0, then 510 at delta 1. Each record is 5 bytes long, so
        // the escape starts at byte 5 and its hop at byte 6.
        Peak[] peaks = [new(254, 1, 2), new(509, 3, 4), new(510, 5, 6)];

        byte[] payload = PeakEncoder.Encode(peaks);

        // A literal delta of 254, an escape to hop 509, then deltas 0 and 1.
        Assert.Equal(4 * PeakEncoder.RecordLength, payload.Length);
        Assert.Equal(254, payload[0]);
        Assert.Equal(PeakEncoder.EscapeMarker, payload[5]);
        Assert.Equal(509u, BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(6)));
        Assert.Equal(0, payload[10]);
        Assert.Equal(1, payload[15]);
        Assert.Equal(peaks, PeakEncoder.Decode(payload));
    }

    [Theory]
    [InlineData(new byte[] { 1, 0, 0, 0 }, "not a whole number")]
    [InlineData(new byte[] { 255, 9, 0, 0, 0 }, "not followed by a peak record")]
    [InlineData(new byte[] { 255, 9, 0, 0, 0, 255, 9, 0, 0, 0, 0, 1, 0, 1, 0 }, "not followed by a peak record")]
    public void PeakEncoderRefusesABrokenPayload(byte[] payload, string expected)
    {
        // The first input is shorter than one record and the second ends on an escape. The third
        // has an escape followed by another escape, which is refused even though a peak record
        // comes after them.
        var error = Assert.Throws<ShazamException>(() => PeakEncoder.Decode(payload));
        Assert.Equal(ShazamErrorCode.SignatureInvalid, error.Code);
        Assert.Contains(expected, error.Message);
    }

    [Theory]
    [InlineData(2047, false, FrequencyBand.Band0)] // 249.9 Hz
    [InlineData(2048, true, FrequencyBand.Band0)] // 250 Hz
    [InlineData(11878, true, FrequencyBand.Band1)] // 1449.95 Hz
    [InlineData(11879, true, FrequencyBand.Band2)] // 1450.07 Hz
    [InlineData(45056, true, FrequencyBand.Band3)] // 5500 Hz
    [InlineData(45057, false, FrequencyBand.Band0)] // 5500.1 Hz
    public void FrequencyBandsClassifyAtTheirEdges(int bin, bool classified, FrequencyBand expected)
    {
        // A corrected bin is a 64th of a 7.8125 Hz FFT bin, so bin 2048 is 32 FFT bins, or 250 Hz.
        // Both outer edges, 250 Hz and 5500 Hz, are inclusive, and 11879 is the first bin of band
        // 2. When a bin is not classified, the test expects Band0 in the out value.
        Assert.Equal(classified, FrequencyBands.TryClassify((ushort)bin, out FrequencyBand band));
        Assert.Equal(expected, band);
    }
}
