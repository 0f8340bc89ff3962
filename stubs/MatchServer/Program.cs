// STAND-IN: a plain stand-in for the catalog matching service, which can't be reached from these
// machines. It serves the library's match requests on this machine from a small catalog of
// reference signatures; it is not the real service and knows nothing of its catalog.
// Usage: dotnet run --project stubs/MatchServer -- <prefix> <token> <catalog-folder>
//   e.g. dotnet run --project stubs/MatchServer -- http://127.0.0.1:5180/match/ secret stubs/MatchServer/catalog
using System.Net;
using System.Text.Json;
using Melvitix.ShazamKit;
using Melvitix.ShazamKit.Container;
using Melvitix.ShazamKit.Dsp;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: <prefix> <token> <catalog-folder>");
    return 2;
}

string prefix = args[0];
string token = args[1];
string folder = args[2];
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
List<CatalogSong> catalog = JsonSerializer.Deserialize<List<CatalogSong>>(File.ReadAllText(Path.Combine(folder, "catalog.json")), json)!;
var references = catalog
    .Select(song => (Song: song, Peaks: BandPeaks(SignatureContainer.Decode(File.ReadAllBytes(Path.Combine(folder, song.Signature))))))
    .ToList();

using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Serving {catalog.Count} songs at {prefix}; stop with Ctrl+C.");

while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    try
    {
        if (context.Request.HttpMethod != "POST")
        {
            context.Response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
        }
        else if (context.Request.Headers["Authorization"] != $"Bearer {token}")
        {
            context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
        }
        else
        {
            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            context.Response.ContentType = "application/json";
            await JsonSerializer.SerializeAsync(context.Response.OutputStream, Answer(body.ToArray()), json);
        }
    }
    catch (Exception exception)
    {
        Console.Error.WriteLine(exception);
        context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
    }
    finally
    {
        context.Response.Close();
    }
}

// The reply to one signature, in the shape the library's reply records read.
object Answer(byte[] signature)
{
    SignatureContainerData data;
    IReadOnlyList<Peak>[] query;
    try
    {
        data = SignatureContainer.Decode(signature);
        query = BandPeaks(data);
    }
    catch (ShazamException exception)
    {
        return new
        {
            results = new
            {
                retry = new { recordingIntermissionInMilliseconds = 2000 },
                exceptions = new[] { new { code = "signature-invalid", title = exception.Message } },
            },
        };
    }

    int hertz = SignatureContainer.ToHertz(data.SampleRate);
    double seconds = ((double)data.SampleCountField - SignatureContainer.ComputeSampleCountField(data.SampleRate, 0)) / hertz;
    if (seconds is < 1 or > 12)
    {
        return new
        {
            results = new
            {
                exceptions = new[] { new { code = "sh.002", title = $"The signature lasts {seconds:F2} s; 1 to 12 s are accepted." } },
            },
        };
    }

    int queryPeaks = query.Sum(band => band.Count);
    var best = references
        .Select(reference => (reference.Song, Alignment: Align(query, reference.Peaks)))
        .Where(candidate => candidate.Alignment.Votes >= 5 && candidate.Alignment.Votes * 5 >= queryPeaks)
        .OrderByDescending(candidate => candidate.Alignment.Votes)
        .FirstOrDefault();
    if (best.Song is not { } song)
    {
        return new { results = new { matches = Array.Empty<object>() } };
    }

    Console.WriteLine($"{song.Name}: {best.Alignment.Votes} of {queryPeaks} peaks agree at hop offset {best.Alignment.HopOffset}");
    return new
    {
        results = new { matches = new[] { new { id = song.Id, type = "shazam-songs" } } },
        resources = new Dictionary<string, object>
        {
            ["shazam-songs"] = new Dictionary<string, object>
            {
                [song.Id] = new
                {
                    id = song.Id,
                    type = "shazam-songs",
                    attributes = new { name = song.Name, artistName = song.ArtistName, shazamUrl = song.ShazamUrl },
                    relationships = new { songs = new { data = new[] { new { id = song.Id, type = "songs" } } } },
                    meta = new { matchOffset = best.Alignment.HopOffset * (double)SpectralAnalyzer.HopLength / hertz },
                },
            },
            ["songs"] = new Dictionary<string, object>
            {
                [song.Id] = new
                {
                    id = song.Id,
                    type = "songs",
                    attributes = new
                    {
                        name = song.Name,
                        artistName = song.ArtistName,
                        isrc = song.Isrc,
                        genreNames = song.GenreNames,
                        contentRating = song.ContentRating,
                        url = song.Url,
                    },
                },
            },
        },
    };
}

// The peaks of each band of a decoded signature.
static IReadOnlyList<Peak>[] BandPeaks(SignatureContainerData data) =>
    data.BandPeakData.Select(payload => PeakEncoder.Decode(payload)).ToArray();

// The hop offset at which most of the query's peaks agree with the reference's in band and
// frequency bin, and how many agree there.
static (int Votes, int HopOffset) Align(IReadOnlyList<Peak>[] query, IReadOnlyList<Peak>[] reference)
{
    var votes = new Dictionary<int, int>();
    for (int band = 0; band < query.Length; band++)
    {
        ILookup<int, Peak> byBin = reference[band].ToLookup(peak => peak.CorrectedFrequencyBin / 64);
        foreach (Peak peak in query[band])
        {
            foreach (Peak match in byBin[peak.CorrectedFrequencyBin / 64])
            {
                int offset = match.FftPassNumber - peak.FftPassNumber;
                votes[offset] = votes.GetValueOrDefault(offset) + 1;
            }
        }
    }

    if (votes.Count == 0)
    {
        return (0, 0);
    }

    KeyValuePair<int, int> top = votes.MaxBy(vote => vote.Value);
    return (top.Value, top.Key);
}

/// <summary>One song of the stand-in's catalog, as <c>catalog.json</c> lists it.</summary>
internal sealed record CatalogSong(
    string Id,
    string Name,
    string ArtistName,
    string Isrc,
    string[] GenreNames,
    string ContentRating,
    string Url,
    string ShazamUrl,
    string Signature);
