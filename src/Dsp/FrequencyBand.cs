namespace Melvitix.ShazamKit.Dsp;

/// <summary>
/// The four frequency bands recognized peaks are grouped into, in ascending order.
/// </summary>
public enum FrequencyBand
{
    /// <summary>Lowest band.</summary>
    Band0 = 0,
    /// <summary>Second band.</summary>
    Band1 = 1,
    /// <summary>Third band.</summary>
    Band2 = 2,
    /// <summary>Highest band.</summary>
    Band3 = 3,
}
