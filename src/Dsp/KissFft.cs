using System;
using System.Collections.Generic;

namespace Melvitix.ShazamKit.Dsp;

/// <summary>
/// Interleaved single-precision complex value.
/// </summary>
/// <param name="Real">The real part.</param>
/// <param name="Imaginary">The imaginary part.</param>
public readonly record struct FftComplex(float Real, float Imaginary);

/// <summary>
/// Kiss FFT style radix-4/radix-2 transform. Real input runs through a
/// half-length complex transform followed by an untangling step.
/// </summary>
public sealed class KissFft
{
	private readonly int _halfSize;
	private readonly int[] _factors;
	private readonly FftComplex[] _twiddles;
	private readonly FftComplex[] _superTwiddles;
	private readonly FftComplex[] _scratch;

	/// <summary>
	/// Prepares the twiddle tables and factorization for a real-input
	/// transform of the given length.
	/// </summary>
	/// <param name="size">Transform length, power of two >= 4</param>
	public KissFft(int size)
	{
		// The length must be a power of two of at least 4. The packed complex transform needs an
		// even length, and Factor must reduce the half length to 1 using only radix 4 and radix 2.
		if (size < 4 || (size & (size - 1)) != 0)
		{
			throw new ArgumentOutOfRangeException(nameof(size), size, "Transform size must be a power of two and at least 4.");
		}

		Size = size;
		_halfSize = size >> 1;
		_twiddles = new FftComplex[_halfSize];
		for (int index = 0; index < _halfSize; index++)
		{
			// Twiddle factors for the half-length complex transform, e^(-2πi·k/halfSize).
			double angle = -2 * Math.PI * index / _halfSize;
			_twiddles[index] = new FftComplex((float)Math.Cos(angle), (float)Math.Sin(angle));
		}

		_superTwiddles = new FftComplex[_halfSize / 2];
		for (int index = 0; index < _superTwiddles.Length; index++)
		{
			// Untangle uses these rotations; entry k - 1 serves output bin k. The extra +0.5 adds
			// a factor of -i to e^(-πi·k/halfSize).
			double angle = -Math.PI * ((index + 1.0) / _halfSize + 0.5);
			_superTwiddles[index] = new FftComplex((float)Math.Cos(angle), (float)Math.Sin(angle));
		}

		_factors = Factor(_halfSize);
		// The intermediate complex result is held between Work and Untangle. Because this buffer
		// is shared, one instance cannot run two transforms at the same time.
		_scratch = new FftComplex[_halfSize];
	}

	/// <summary>Real-input transform length, the power of two given to ctor.</summary>
	public int Size { get; }

	/// <summary>
	/// The Size / 2 + 1 unique complex bins a real FFT produces; the
	/// Nyquist term is last.
	/// </summary>
	public int BinCount => _halfSize + 1;

	/// <summary>
	/// Computes the forward FFT of <paramref name="timeData"/>.
	/// </summary>
	/// <param name="timeData">Time-domain block, must be of length Size</param>
	/// <param name="spectrum">Receives BinCount complex bins, must be of length BinCount</param>
	public void Transform(ReadOnlySpan<float> timeData, Span<FftComplex> spectrum)
	{
		if (timeData.Length != Size)
		{
			throw new ArgumentException($"Expected {Size} real samples, got {timeData.Length}.", nameof(timeData));
		}

		if (spectrum.Length != BinCount)
		{
			throw new ArgumentException($"Expected room for {BinCount} bins, got {spectrum.Length}.", nameof(spectrum));
		}

		// Pairs of real samples are read as one complex sample each.
		ReadOnlySpan<FftComplex> packed = System.Runtime.InteropServices.MemoryMarshal.Cast<float, FftComplex>(timeData);
		// Each complex input is one sample pair, so the half-length transform runs over Size / 2
		// values with a starting stride of 1.
		Work(_scratch, packed, 1, 0);

		Untangle(spectrum);
	}

	private void Work(Span<FftComplex> output, ReadOnlySpan<FftComplex> input, int stride, int factorIndex)
	{
		int radix = _factors[factorIndex];
		int stageLength = _factors[factorIndex + 1];
		// At the last stage the inputs are copied at the current stride, which applies the
		// decimation-in-time reordering. Earlier stages recurse into radix sub-blocks with stride
		// multiplied by radix.
		if (stageLength == 1)
		{
			for (int index = 0; index < radix; index++)
			{
				output[index] = input[index * stride];
			}
		}
		else
		{
			for (int index = 0; index < radix; index++)
			{
				Work(output.Slice(index * stageLength, stageLength), input.Slice(index * stride), stride * radix, factorIndex + 2);
			}
		}

		switch (radix)
		{
			case 2: Butterfly2(output, stride, stageLength); break;
			case 4: Butterfly4(output, stride, stageLength); break;
			// Factor produces only radix 4 and radix 2 for a power-of-two length, so this branch
			// is reached only if that rule is broken.
			default: throw new InvalidOperationException($"No butterfly for radix {radix}.");
		}
	}

	// Complex multiplication a * b.
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
	private static FftComplex Multiply(FftComplex a, FftComplex b) =>
		new(a.Real * b.Real - a.Imaginary * b.Imaginary, a.Real * b.Imaginary + a.Imaginary * b.Real);

	// Factors n into radix-4 stages followed by at most one radix-2 stage,
	// each radix followed by the remaining length.
	private static int[] Factor(int n)
	{
		List<int> factors = [];
		// For example, halfSize 1024 gives [4,256, 4,64, 4,16, 4,4, 4,1]. A halfSize of 512 ends
		// with 2,1 after four radix-4 stages.
		while (n % 4 == 0)
		{
			n /= 4;
			factors.Add(4);
			factors.Add(n);
		}

		if (n > 1)
		{
			n /= 2;
			factors.Add(2);
			factors.Add(n);
		}

		return [.. factors];
	}

	// Radix-2 butterfly.
	private void Butterfly2(Span<FftComplex> data, int stride, int stageLength)
	{
		for (int lane = 0; lane < stageLength; lane++)
		{
			FftComplex twiddled = Multiply(data[lane + stageLength], _twiddles[lane * stride]);
			FftComplex first = data[lane];
			data[lane + stageLength] = new FftComplex(first.Real - twiddled.Real, first.Imaginary - twiddled.Imaginary);
			data[lane] = new FftComplex(first.Real + twiddled.Real, first.Imaginary + twiddled.Imaginary);
		}
	}

	// Forward radix-4 butterfly.
	private void Butterfly4(Span<FftComplex> data, int stride, int stageLength)
	{
		int second = 2 * stageLength;
		int third = 3 * stageLength;
		for (int lane = 0; lane < stageLength; lane++)
		{
			FftComplex a1 = Multiply(data[lane + stageLength], _twiddles[lane * stride]);
			FftComplex a2 = Multiply(data[lane + second], _twiddles[lane * stride * 2]);
			FftComplex a3 = Multiply(data[lane + third], _twiddles[lane * stride * 3]);

			FftComplex a0 = data[lane];
			FftComplex split1 = new(a0.Real - a2.Real, a0.Imaginary - a2.Imaginary);
			a0 = new FftComplex(a0.Real + a2.Real, a0.Imaginary + a2.Imaginary);

			FftComplex evenSum = new(a1.Real + a3.Real, a1.Imaginary + a3.Imaginary);
			FftComplex oddDiff = new(a1.Real - a3.Real, a1.Imaginary - a3.Imaginary);

			// The sum of a0 and a2 combines with the sum of a1 and a3 to give outputs 0 and 2.
			// Outputs 1 and 3 come from the difference split1 and oddDiff rotated by ∓i.
			data[lane + second] = new FftComplex(a0.Real - evenSum.Real, a0.Imaginary - evenSum.Imaginary);
			data[lane] = new FftComplex(a0.Real + evenSum.Real, a0.Imaginary + evenSum.Imaginary);
			// -i*oddDiff rotation
			data[lane + stageLength] = new FftComplex(split1.Real + oddDiff.Imaginary, split1.Imaginary - oddDiff.Real);
			// This is the +i rotation that matches the -i rotation on the line above.
			data[lane + third] = new FftComplex(split1.Real - oddDiff.Imaginary, split1.Imaginary + oddDiff.Real);
		}
	}

	private void Untangle(Span<FftComplex> spectrum)
	{
		FftComplex[] transform = _scratch;
		int half = _halfSize;

		// DC and Nyquist come from the first complex output; the remaining
		// bins are built from conjugate pairs.
		FftComplex dc = transform[0];
		// For packed input z = even + i·odd, the real and imaginary sums of element 0 give the DC
		// bin, and their difference gives the Nyquist bin. Both have zero imaginary part.
		spectrum[0] = new FftComplex(dc.Real + dc.Imaginary, 0f);
		spectrum[half] = new FftComplex(dc.Real - dc.Imaginary, 0f);
		// Each iteration fills bin and half - bin. When bin equals half / 2, both writes hit the
		// same slot and the second write is the one kept.
		for (int bin = 1; bin <= half / 2; bin++)
		{
			FftComplex plus = transform[bin];
			FftComplex minus = transform[half - bin];
			FftComplex conjMinus = new(minus.Real, -minus.Imaginary);
			FftComplex filter1 = new(plus.Real + conjMinus.Real, plus.Imaginary + conjMinus.Imaginary);

			FftComplex rotated = Multiply(
				new FftComplex(plus.Real - conjMinus.Real, plus.Imaginary - conjMinus.Imaginary),
				_superTwiddles[bin - 1]);

			spectrum[bin] = new FftComplex(
				(filter1.Real + rotated.Real) * 0.5f,
				(filter1.Imaginary + rotated.Imaginary) * 0.5f);
			// The imaginary part is negated here, making this bin the conjugate-symmetric partner
			// of spectrum[bin].
			spectrum[half - bin] = new FftComplex(
				(filter1.Real - rotated.Real) * 0.5f,
				(rotated.Imaginary - filter1.Imaginary) * 0.5f);
		}
	}
}
