using System;

namespace Melvitix.ShazamKit.Dsp;

/// <summary>
/// Converts 16-bit PCM into spectra, one 128-sample hop at a time.
///
/// A window is 2048 samples and consecutive windows overlap by 1920 (15/16). Each hop is
/// windowed, transformed, converted to scaled power, and then spread across frequency and
/// into the spread frames 1, 3 and 6 hops back.
/// </summary>
public sealed class SpectralAnalyzer
{
    /// <summary>Samples per analysis window.</summary>
    public const int WindowLength = 2_048;

    /// <summary>Samples per hop; consecutive windows overlap by 1920 samples.</summary>
    public const int HopLength = 128;

    /// <summary>FFT bins per frame: N/2 + 1.</summary>
    public const int BinCount = 1_025;

    /// <summary>Slots in each spectrum ring.</summary>
    public const int RingSlotCount = 256;

    /// <summary>
    /// The minimum power, applied when converting FFT output to power.
    /// </summary>
    public const float EnergyFloor = 1e-10F;

    /// <summary>
    /// Divides raw FFT amplitude-squared: power = (Re*Re + Im*Im) / 2^17.
    /// </summary>
    private const float EnergyScale = 131_072.0F;

    /// <summary>
    /// The analyzer owns all of its buffers and reuses them for every hop, so no single instance
    /// may be fed from two threads.
    /// </summary>
    private readonly KissFft _fft = new(WindowLength);
    private readonly short[] _sampleRing = new short[WindowLength];
    private readonly float[] _windowed = new float[WindowLength];
    private readonly FftComplex[] _spectrum = new FftComplex[BinCount];
    /// <summary>
    /// Each ring holds 256 frames of 1025 bins, so byte indexes wrap onto exactly the slot count.
    /// </summary>
    private readonly float[] _fftOutputs = new float[BinCount * RingSlotCount];
    private readonly float[] _spreadFftOutputs = new float[BinCount * RingSlotCount];
    private readonly short[] _partialHop = new short[HopLength];

    private int _sampleRingIndex;
    private int _partialHopCount;
    private byte _fftOutputsIndex;
    private byte _spreadFftOutputsIndex;
    private int _spreadFftsCompleted;

    /// <summary>Completed spread frames since reset; keeps counting across ring wraps.</summary>
    public int SpreadFftsCompleted => _spreadFftsCompleted;

    /// <summary>
    /// The slot the next raw FFT frame will be written to, equal to hops processed mod 256.
    /// </summary>
    public byte FftOutputsIndex => _fftOutputsIndex;

    /// <summary>
    /// The slot the next spread frame will be written to.
    /// </summary>
    public byte SpreadFftOutputsIndex => _spreadFftOutputsIndex;

    /// <summary>
    /// One raw power spectrum slot: 1025 bins, scaled by 2^-17 and floored at
    /// <see cref="EnergyFloor"/>.
    /// </summary>
    public ReadOnlySpan<float> RawSpectrum(byte slot) => _fftOutputs.AsSpan(slot * BinCount, BinCount);

    /// <summary>
    /// One spread spectrum slot: each bin the max of itself and its two higher bins (see
    /// <see cref="SpreadAcrossFrequency"/>), raised by the frames 1, 3 and 6 hops later.
    /// </summary>
    public ReadOnlySpan<float> SpreadSpectrum(byte slot) => _spreadFftOutputs.AsSpan(slot * BinCount, BinCount);

    /// <summary>
    /// Accepts samples of any length. Complete hops are processed immediately; the remainder
    /// waits for the next call.
    /// </summary>
    public void Append(ReadOnlySpan<short> samples)
    {
        // Samples left over from an earlier call are topped up to a full hop first, so hops stay
        // contiguous across calls.
        if (_partialHopCount > 0)
        {
            int needed = HopLength - _partialHopCount;
            if (samples.Length < needed)
            {
                samples.CopyTo(_partialHop.AsSpan(_partialHopCount));
                _partialHopCount += samples.Length;
                return;
            }

            samples[..needed].CopyTo(_partialHop.AsSpan(_partialHopCount));
            _partialHopCount = 0;
            ProcessHop(_partialHop);
            samples = samples[needed..];
        }

        while (samples.Length >= HopLength)
        {
            ProcessHop(samples[..HopLength]);
            samples = samples[HopLength..];
        }

        // This is always fewer than 128 samples, so it fits the partial-hop buffer.
        samples.CopyTo(_partialHop);
        _partialHopCount = samples.Length;
    }

    /// <summary>Clears every ring and index back to their just-constructed state.</summary>
    public void Reset()
    {
        Array.Clear(_sampleRing);
        Array.Clear(_fftOutputs);
        Array.Clear(_spreadFftOutputs);
        Array.Clear(_partialHop);
        _sampleRingIndex = 0;
        _partialHopCount = 0;
        _fftOutputsIndex = 0;
        _spreadFftOutputsIndex = 0;
        _spreadFftsCompleted = 0;
    }

    private void ProcessHop(ReadOnlySpan<short> hop)
    {
        DoFft(hop);
        DoPeakSpreading();
    }

    private void DoFft(ReadOnlySpan<short> hop)
    {
        // The ring index advances by one hop per push and wraps at 2048 samples.
        hop.CopyTo(_sampleRing.AsSpan(_sampleRingIndex, HopLength));
        // The mask works only because WindowLength is a power of two.
        _sampleRingIndex = (_sampleRingIndex + HopLength) & (WindowLength - 1);

        ReadOnlySpan<float> window = HannWindow.Coefficients;
        // After the advance, the ring index points at the oldest sample, so the window below runs
        // oldest to newest.
        int windowStart = _sampleRingIndex;
        for (int i = 0; i < WindowLength; i++)
        {
            _windowed[i] = _sampleRing[(i + windowStart) & (WindowLength - 1)] * window[i];
        }

        _fft.Transform(_windowed, _spectrum);

        Span<float> frame = _fftOutputs.AsSpan(_fftOutputsIndex * BinCount, BinCount);
        for (int bin = 0; bin < BinCount; bin++)
        {
            FftComplex c = _spectrum[bin];
            // The power is divided by 2^17; for example, Re=512 and Im=0 gives 262144/131072 = 2.
            float power = (c.Real * c.Real + c.Imaginary * c.Imaginary) / EnergyScale;
            frame[bin] = MathF.Max(power, EnergyFloor);
        }

        _fftOutputsIndex++; // Wraps at 256 as a byte.
    }

    private void DoPeakSpreading()
    {
        // The byte cast reads the frame DoFft just wrote, including when the index has just
        // wrapped to 0.
        byte current = (byte)(_fftOutputsIndex - 1);
        Span<float> raw = _fftOutputs.AsSpan(current * BinCount, BinCount);
        Span<float> target = _spreadFftOutputs.AsSpan(_spreadFftOutputsIndex * BinCount, BinCount);

        raw.CopyTo(target);
        SpreadAcrossFrequency(target);

        ReadOnlySpan<int> lags = [1, 3, 6];
        for (int k = 0; k < lags.Length; k++)
        {
            int age = lags[k];
            // Lagged slots from before the first hop are still zero from construction or Reset, so
            // the max leaves the new frame's values in them.
            byte spreadSlot = (byte)(_spreadFftOutputsIndex - age); // wraps mod 256 naturally
            Span<float> lag = _spreadFftOutputs.AsSpan(spreadSlot * BinCount, BinCount);
            for (int bin = 0; bin < BinCount; bin++)
            {
                lag[bin] = MathF.Max(lag[bin], target[bin]);
            }
        }

        _spreadFftOutputsIndex++; // Wraps at 256 like its sibling.
        _spreadFftsCompleted++;
    }

    /// <summary>
    /// The across-frequency pass: each bin, in ascending order, becomes the max of itself,
    /// its 1-higher bin, and its 2-higher bin.
    /// </summary>
    internal static void SpreadAcrossFrequency(Span<float> frame)
    {
        // The last two bins have fewer than two higher neighbours and are left unchanged.
        // Ascending order means bin b reads bins b+1 and b+2 before they are overwritten.
        for (int bin = 0; bin <= BinCount - 3; bin++)
        {
            // No NaN guard is needed because these powers are already clamped to EnergyFloor.
            frame[bin] = MathF.Max(frame[bin], MathF.Max(frame[bin + 1], frame[bin + 2]));
        }
    }
}
