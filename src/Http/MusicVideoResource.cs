/*
 * Records that System.Text.Json fills from a music video JSON object: an id, plus attributes
 * holding names, genres, a link and preview entries; every property is nullable, so a key missing
 * from the payload stays null.
 */
using System.Text.Json.Serialization;

namespace Melvitix.ShazamKit.Http;

internal sealed record MusicVideoResource
{
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    [JsonPropertyName("attributes")]
    public MusicVideoAttributes? Attributes { get; init; }
}

internal sealed record MusicVideoAttributes
{
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("artistName")]
    public string? ArtistName { get; init; }

    [JsonPropertyName("isrc")]
    public string? Isrc { get; init; }

    /// <summary>
    /// When their keys are missing, the genre and preview lists are null rather than empty.
    /// </summary>
    [JsonPropertyName("genreNames")]
    public List<string>? GenreNames { get; init; }

    [JsonPropertyName("url")]
    public string? Url { get; init; }

    [JsonPropertyName("previews")]
    public List<Preview>? Previews { get; init; }
}

internal sealed record Preview
{
    [JsonPropertyName("url")]
    public string? Url { get; init; }
}
