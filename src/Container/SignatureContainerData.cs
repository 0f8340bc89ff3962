using System.Collections.Generic;

namespace Melvitix.ShazamKit.Container;

/// <summary>
/// The decoded content of a signature container: the declared rate, the sample-count
/// field, and the four band payloads, verbatim.
/// </summary>
/// <param name="SampleRate">The declared sample rate.</param>
/// <param name="SampleCountField">
/// The container's "sample count" header field, as computed by
/// <see cref="SignatureContainer.ComputeSampleCountField"/>.
/// </param>
/// <param name="BandPeakData">
/// The four band payloads in ascending band order, raw peak bytes with inter-chunk padding
/// stripped. An empty array marks a band with no peaks.
/// </param>
public sealed record SignatureContainerData(
    SignatureSampleRate SampleRate,
    uint SampleCountField,
    IReadOnlyList<byte[]> BandPeakData);
