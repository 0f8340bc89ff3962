// The library's example: generates a signature from raw PCM and, given an endpoint, matches it.
// Usage: dotnet run --project example -- <audio.raw> [<match-endpoint>]
using System.Buffers.Binary;
using Melvitix.ShazamKit;
using Melvitix.ShazamKit.Container;
using Melvitix.ShazamKit.Dsp;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: <audio.raw> [<match-endpoint>]  (16-bit little-endian mono PCM at 16 kHz)");
    return 2;
}

byte[] raw = File.ReadAllBytes(args[0]);
var samples = new short[raw.Length / 2];
for (int i = 0; i < samples.Length; i++)
{
    samples[i] = BinaryPrimitives.ReadInt16LittleEndian(raw.AsSpan(2 * i));
}

var detector = new PeakDetector();
detector.Append(samples);

var payloads = new byte[FrequencyBands.Count][];
foreach (FrequencyBand band in Enum.GetValues<FrequencyBand>())
{
    payloads[(int)band] = PeakEncoder.Encode(detector.Peaks(band));
    Console.WriteLine($"{band}: {detector.Peaks(band).Count} peaks");
}

byte[] signature = SignatureContainer.Encode(new SignatureContainerData(
    SignatureSampleRate.Hz16000,
    SignatureContainer.ComputeSampleCountField(SignatureSampleRate.Hz16000, (int)detector.SampleCount),
    payloads));
string signaturePath = args[0] + ".sig";
File.WriteAllBytes(signaturePath, signature);
Console.WriteLine($"signature: {signature.Length} bytes, written to {signaturePath}");

if (args.Length == 1)
{
    return 0;
}

try
{
    var client = new ShazamClient(new Uri(args[1]), new EnvironmentTokenProvider());
    IReadOnlyList<MatchedMediaItem> matches = await client.MatchAsync(signature);
    if (matches.Count == 0)
    {
        Console.WriteLine("no match");
    }

    foreach (MatchedMediaItem match in matches)
    {
        Console.WriteLine($"{match.Title} by {match.Artist} (ISRC {match.Isrc}) at {match.MatchOffset.TotalSeconds:F2} s");
    }

    return 0;
}
catch (ShazamException exception)
{
    Console.Error.WriteLine($"{exception.Code}: {exception.Message}");
    return 1;
}

/// <summary>
/// Supplies the developer token from the <c>DEVELOPER_TOKEN</c> environment variable.
/// </summary>
internal sealed class EnvironmentTokenProvider : IDeveloperTokenProvider
{
    /// <inheritdoc/>
    public Task<string> GetTokenAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Environment.GetEnvironmentVariable("DEVELOPER_TOKEN")
            ?? throw new InvalidOperationException("DEVELOPER_TOKEN is not set."));

    /// <inheritdoc/>
    public void Invalidate()
    {
        // The variable is read afresh on every call, so there is nothing cached to discard.
    }
}
