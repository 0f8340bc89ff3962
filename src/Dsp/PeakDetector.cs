using System;
using System.Collections.Generic;

namespace Melvitix.ShazamKit.Dsp;

/// <summary>
/// One detected spectral peak.
/// </summary>
/// <param name="FftPassNumber">Spread FFT pass count less the detection latency.</param>
/// <param name="Magnitude">Log magnitude, truncated to 16 bits.</param>
/// <param name="CorrectedFrequencyBin">Interpolated frequency bin in 64ths of a bin.</param>
public readonly record struct Peak(
	int FftPassNumber,
	ushort Magnitude,
	ushort CorrectedFrequencyBin);

/// <summary>
/// Finds local spectral maxima in the output of a
/// <see cref="SpectralAnalyzer"/> and sorts them into frequency bands.
/// </summary>
public sealed class PeakDetector
{
	/// <summary>
	/// Spread FFT passes to wait before a hop is scanned.
	/// </summary>
	public const int DetectionLatencyHops = 46;

	/// <summary>
	/// First scanned bin.
	/// </summary>
	public const int FirstScannedBin = 10;

	/// <summary>Inclusive last scanned bin.</summary>
	public const int LastScannedBin = 1014;

	/// <summary>
	/// Hops back the spread spectrum used for comparison is read.
	/// </summary>
	private const int SpreadLookbackHops = 49;

	/// <summary>
	/// Raw magnitudes below this value are never peaks.
	/// </summary>
	private const float MinimumRawMagnitude = 0.015625f;

	/// <summary>
	/// Lower bound applied to the natural logarithm of the magnitude.
	/// </summary>
	private const float LogFloor = 0.015625f;

	/// <summary>
	/// Scale applied to the log magnitude.
	/// </summary>
	private const float MagnitudeScale = 1477.3f;

	/// <summary>
	/// Bias added to the scaled log magnitude.
	/// </summary>
	private const float MagnitudeBias = 6144f;

	private readonly SpectralAnalyzer _analyzer;
	private readonly List<Peak>[] _bands;
	private long _sampleCount;
	private int _degenerateInterpolationCount;
	private int _discardedOutOfRangeCount;

	/// <summary>Frequency neighbourhood offsets.</summary>
	private static ReadOnlySpan<int> FrequencyNeighbourOffsets =>
		[-10, -7, -4, -3, 1, 2, 5, 8];

	/// <summary>
	/// Time neighbourhood offsets, in circular-buffer slots relative to the
	/// current spread spectrum index.
	/// </summary>
	private static ReadOnlySpan<int> TimeNeighbourOffsets =>
		[-53, -45, 165, 172, 179, 186, 193, 200, 214, 221, 228, 235, 242, 249];

	public PeakDetector()
		: this(new SpectralAnalyzer())
	{
	}

	public PeakDetector(SpectralAnalyzer analyzer)
	{
		ArgumentNullException.ThrowIfNull(analyzer);
		_analyzer = analyzer;
		_bands = new List<Peak>[FrequencyBands.Count];
		for (int index = 0; index < FrequencyBands.Count; index++)
		{
			_bands[index] = [];
		}
	}

	/// <summary>Analyzer being fed.</summary>
	public SpectralAnalyzer Analyzer => _analyzer;

	/// <summary>Input samples consumed.</summary>
	public long SampleCount => _sampleCount;

	/// <summary>Peak records emitted across all bands.</summary>
	public int PeakCount
	{
		get
		{
			int total = 0;
			foreach (List<Peak> band in _bands)
			{
				total += band.Count;
			}

			return total;
		}
	}

	/// <summary>
	/// Peaks whose interpolation denominator was zero.
	/// </summary>
	public int DegenerateInterpolationCount => _degenerateInterpolationCount;

	/// <summary>
	/// Peaks outside the classified frequency range, discarded.
	/// </summary>
	public int DiscardedOutOfRangeCount => _discardedOutOfRangeCount;

	/// <summary>
	/// Peaks of a band in emission order.
	/// </summary>
	/// <param name="band">The band.</param>
	public IReadOnlyList<Peak> Peaks(FrequencyBand band)
	{
		if ((int)band is < 0 or >= FrequencyBands.Count)
		{
			throw new ArgumentOutOfRangeException(nameof(band), band, "Not one of the four frequency bands.");
		}

		return _bands[(int)band];
	}

	/// <summary>Feeds signed 16-bit PCM samples.</summary>
	/// <param name="samples">The samples, split at any point.</param>
	public void Append(ReadOnlySpan<short> samples)
	{
		while (!samples.IsEmpty)
		{
			// Input is cut at 128-sample boundaries, so a hop is scanned once per 128 samples
			// consumed, however the caller splits its buffers.
			int toHop = SpectralAnalyzer.HopLength - (int)(_sampleCount % SpectralAnalyzer.HopLength);
			int count = Math.Min(samples.Length, toHop);
			_analyzer.Append(samples[..count]);
			_sampleCount += count;
			samples = samples[count..];
			// When a buffer ends part way through a hop, no scan happens. The count carries over
			// in _sampleCount to the next call.
			if (count == toHop)
			{
				DetectHop();
			}
		}
	}

	/// <summary>
	/// Restores the state a fresh detector would have, preserving the
	/// peak lists' capacity.
	/// </summary>
	public void Reset()
	{
		_analyzer.Reset();
		foreach (List<Peak> band in _bands)
		{
			band.Clear();
		}

		_sampleCount = 0;
		_degenerateInterpolationCount = 0;
		_discardedOutOfRangeCount = 0;
	}

	/// <summary>
	/// Scans the delayed raw spectrum for peaks after a completed hop.
	/// </summary>
	private void DetectHop()
	{
		// Scanning waits until enough spread passes exist to fill the delayed raw spectrum and the
		// time neighbours looked up below.
		if (_analyzer.SpreadFftsCompleted < DetectionLatencyHops)
		{
			return;
		}

		byte index = _analyzer.SpreadFftOutputsIndex;
		// The byte casts wrap slot indices modulo 256, which matches a 256-slot circular buffer,
		// so subtraction can go below zero and still land on a valid slot.
		ReadOnlySpan<float> raw = _analyzer.RawSpectrum((byte)(_analyzer.FftOutputsIndex - DetectionLatencyHops));
		ReadOnlySpan<float> lookback = _analyzer.SpreadSpectrum((byte)(index - SpreadLookbackHops));
		// Peaks are stamped with the pass being scanned, which is 46 passes behind the newest one.
		int fftPassNumber = _analyzer.SpreadFftsCompleted - DetectionLatencyHops;

		// Bins 10 to 1014 keep the frequency offsets from -10 to +8 inside the spectrum. For
		// example, bin 10 plus offset -10 reads bin 0.
		for (int bin = FirstScannedBin; bin <= LastScannedBin; bin++)
		{
			float magnitude = raw[bin];
			if (magnitude < MinimumRawMagnitude)
			{
				continue;
			}

			// The spread lookback is indexed at bin - 1. The frequency neighbours below use bin +
			// offset without that shift.
			if (magnitude < lookback[bin - 1])
			{
				continue;
			}

			// All frequency neighbours are loaded before deciding.
			float max = float.NegativeInfinity;
			foreach (int offset in FrequencyNeighbourOffsets)
			{
				max = MathF.Max(max, lookback[bin + offset]);
			}

			// A peak must be strictly greater than every neighbour, so a tie with a neighbour is
			// never emitted.
			if (magnitude <= max)
			{
				continue;
			}

			// Time neighbours are compared against the running max of the frequency neighbours.
			// The magnitude must exceed the largest value seen in both neighbourhoods.
			foreach (int offset in TimeNeighbourOffsets)
			{
				byte neighbourSlot = unchecked((byte)(index + offset));
				max = MathF.Max(max, _analyzer.SpreadSpectrum(neighbourSlot)[bin - 1]);
			}

			if (magnitude <= max)
			{
				continue;
			}

			Emit(bin, fftPassNumber, raw);
		}
	}

	private void Emit(int bin, int fftPassNumber, ReadOnlySpan<float> raw)
	{
		// The neighbours are taken from the unspread raw spectrum, not the spread one used for
		// detection.
		PeakInterpolation interpolation = Interpolate(bin, raw[bin], raw[bin - 1], raw[bin + 1]);

		// A zero denominator is counted, and the peak is still emitted. Its offset is then
		// infinite or NaN, and the saturating cast below handles it.
		if (interpolation.Denominator == 0f)
		{
			_degenerateInterpolationCount++;
		}

		// Peaks outside 250 to 5500 Hz are counted and dropped, so they never reach a band list.
		if (!FrequencyBands.TryClassify(interpolation.CorrectedFrequencyBin, out FrequencyBand band))
		{
			_discardedOutOfRangeCount++;
			return;
		}

		_bands[(int)band].Add(new Peak(
			fftPassNumber,
			interpolation.Magnitude,
			interpolation.CorrectedFrequencyBin));
	}

	/// <summary>
	/// Parabolic interpolation of a peak over the log magnitudes of its bin
	/// and the two neighbouring bins.
	/// </summary>
	internal static PeakInterpolation Interpolate(int bin, float raw, float rawBefore, float rawAfter)
	{
		float magnitude = LogMagnitude(raw);
		float low = LogMagnitude(rawBefore);
		float high = LogMagnitude(rawAfter);
		float denominator = (2f * magnitude - low) - high;
		// The parabola vertex offset is in 64ths of a bin. ±32 corresponds to ±half a bin when the
		// curvature is typical.
		float offset = ((high - low) * 32f) / denominator;
		// For example, bin 100 with offset 12.5 gives 6412.5, which saturates to int 6412 and then
		// truncates to 16 bits.
		ushort corrected = RustCompatCasts.TruncatingCastToUInt16(RustCompatCasts.SaturatingCastToInt32(bin * 64 + offset));

		return new PeakInterpolation(
			RustCompatCasts.TruncatingCastToUInt16(RustCompatCasts.SaturatingCastToInt32(magnitude)),
			corrected,
			denominator,
			offset);
	}

	private static float LogMagnitude(float energy) =>
		MathF.Max(MathF.Log(energy), LogFloor) * MagnitudeScale + MagnitudeBias;

	/// <param name="Magnitude">Log magnitude, saturated to int and truncated to 16 bits.</param>
	/// <param name="CorrectedFrequencyBin">bin * 64 + offset, saturated to int and truncated to 16 bits.</param>
	/// <param name="Denominator">(2m - low) - high.</param>
	/// <param name="Offset">(high - low) * 32 / denominator; distance to peak centre.</param>
	internal readonly record struct PeakInterpolation(
		ushort Magnitude,
		ushort CorrectedFrequencyBin,
		float Denominator,
		float Offset);
}
