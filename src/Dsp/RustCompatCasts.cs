using System;

namespace Melvitix.ShazamKit.Dsp;

/// <summary>
/// Reproductions of Rust <c>as</c> conversions whose results differ from C#'s default casts.
/// </summary>
internal static class RustCompatCasts
{
    /// <summary>
    /// The <c>f32 as i32</c> cast: truncates toward zero, saturates at the <c>int</c> range, and
    /// maps NaN to 0.
    /// </summary>
    internal static int SaturatingCastToInt32(float value)
    {
        if (float.IsNaN(value))
        {
            return 0;
        }

        // 2^31 is exactly representable as a float, while int.MaxValue is not, so anything at or
        // above 2^31 saturates.
        if (value >= 2_147_483_648F)
        {
            return int.MaxValue;
        }

        // At exactly -2^31 the result is int.MinValue either way, so using <= here is harmless.
        if (value <= -2_147_483_648F)
        {
            return int.MinValue;
        }

        // The value is widened to double before truncation. After the range checks above, the cast
        // cannot overflow.
        return (int)Math.Truncate((double)value);
    }

    /// <summary>
    /// The <c>i32 as u16</c> cast: keeps the low 16 bits, so 65536 gives 0 and -1 gives 65535.
    /// </summary>
    internal static ushort TruncatingCastToUInt16(int value) => unchecked((ushort)value);
}
