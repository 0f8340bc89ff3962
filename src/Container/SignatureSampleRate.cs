namespace Melvitix.ShazamKit.Container;

/// <summary>The six sample rates the container format defines ids for.</summary>
/// <remarks>
/// The container header stores the id in the top 5 bits (27-31) of the sample-rate word; the
/// bits below it are reserved and zero.
/// </remarks>
public enum SignatureSampleRate
{
    /// <summary>8000 Hz.</summary>
    Hz8000 = 1,

    /// <summary>11025 Hz.</summary>
    Hz11025 = 2,

    /// <summary>16000 Hz.</summary>
    Hz16000 = 3,

    /// <summary>32000 Hz.</summary>
    Hz32000 = 4,

    /// <summary>44100 Hz.</summary>
    Hz44100 = 5,

    /// <summary>48000 Hz.</summary>
    Hz48000 = 6,
}
