using System;

namespace Melvitix.ShazamKit.Dsp
{
	/// <summary>
	/// Divides the spectrum between 250 Hz and 5500 Hz into four bands.
	/// </summary>
	public static class FrequencyBands
	{
		/// <summary>Band count.</summary>
		public const int Count = 4;

		/// <summary>
		/// Hertz per corrected frequency bin: a 2048-point FFT bin at 16 kHz is 7.8125 Hz, and a
		/// corrected bin is a 64th of it.
		/// </summary>
		public const double HertzPerCorrectedBin = 16000.0 / 2048 / 64;

		/// <summary>
		/// Lowest frequency a classified peak may have.
		/// </summary>
		public const double MinimumHertz = 250.0;

		/// <summary>
		/// Highest frequency a classified peak may have; exactly 5500 hertz
		/// still falls in the top band.
		/// </summary>
		public const double MaximumHertz = 5500.0;

		private static ReadOnlySpan<double> UpperEdges => [
			520.0,
			1450.0,
			3500.0,
			MaximumHertz,
		];

		/// <summary>
		/// Classifies a corrected frequency bin into one of the four bands.
		/// </summary>
		/// <param name="correctedPeakFrequencyBin">Parabola-interpolated corrected bin.</param>
		/// <param name="band">The classified band, or band 0 when none applies.</param>
		/// <returns>True when the bin falls in one of the bands.</returns>
		public static bool TryClassify(ushort correctedPeakFrequencyBin, out FrequencyBand band)
		{
			double hertz = ToHertz(correctedPeakFrequencyBin);

			// Values below 250 Hz or above 5500 Hz return false with band 0. For example, bin 2000
			// is about 244 Hz and is rejected.
			if (hertz is < MinimumHertz or > MaximumHertz)
			{
				band = FrequencyBand.Band0;
				return false;
			}

			// Edges are exclusive upper bounds in ascending order, so the first edge above the
			// value picks the band. For example, 1450 Hz is not below 1450, so it lands in band 2.
			for (int at = 0; at < UpperEdges.Length; at++)
			{
				if (hertz < UpperEdges[at])
				{
					band = (FrequencyBand)at;
					return true;
				}
			}

			// Exactly 5500 hertz.
			band = FrequencyBand.Band3;
			return true;
		}

		/// <summary>Hertz conversion only, for out-of-range peaks too.</summary>
		/// <param name="correctedPeakFrequencyBin">Parabola-interpolated corrected bin.</param>
		public static double ToHertz(ushort correctedPeakFrequencyBin) =>
			correctedPeakFrequencyBin * HertzPerCorrectedBin;

		/// <summary>
		/// Hertz bounds of a band.
		/// </summary>
		/// <param name="band">The band.</param>
		/// <returns>The (low, high) hertz bounds.</returns>
		public static (double Low, double High) HertzRange(FrequencyBand band)
		{
			int index = (int)band;
			// Only values 0 to 3 are accepted, since an enum value cast from an arbitrary int can
			// fall outside the declared bands.
			if (index is < 0 or > (int)FrequencyBand.Band3)
			{
				throw new ArgumentOutOfRangeException(nameof(band), band, "Not one of the four frequency bands.");
			}

			// Band 0 starts at MinimumHertz. Each later band starts at the previous band's upper
			// edge, so the four ranges meet with no gap.
			double low = index == 0 ? MinimumHertz : UpperEdges[index - 1];
			return (low, UpperEdges[index]);
		}
	}
}
