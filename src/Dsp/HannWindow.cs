using System;

namespace Melvitix.ShazamKit.Dsp;

/// <summary>
/// Precomputed 2048-point Hann window. Coefficient n is
/// 0.5 - 0.5 * cos(2π(n + 1)/2049), computed in double precision and
/// stored in single precision.
/// </summary>
public static class HannWindow
{
	/// <summary>
	/// The table length.
	/// </summary>
	public const int Length = 2048;

	// 2pi/(N+1).
	private const int Period = 2049;

	/// <summary>
	/// Built once on first use of the class; all callers share the same array through the read-only
	/// span.
	/// </summary>
	private static readonly float[] Table = Build();

	/// <summary>
	/// Window coefficients n = 0..2047, precomputed in single precision.
	/// </summary>
	public static ReadOnlySpan<float> Coefficients => Table;

	private static float[] Build()
	{
		float[] window = new float[Length];
		for (int n = 0; n < Length; n++)
		{
			// Uses n + 1 over a period of 2049, so neither end coefficient is exactly zero; n = 0
			// gives about 2.35e-6.
			window[n] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * (n + 1) / Period));
		}

		return window;
	}
}
