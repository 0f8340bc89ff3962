namespace Melvitix.ShazamKit.Http;

/// <summary>
/// JSON:API resource for a Shazam song result.
/// </summary>
internal sealed record ShazamSongResource
{
    /// <summary>
    /// The unique identifier for the song on Shazam.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Core song attributes.
    /// </summary>
    public required ShazamSongAttributes Attributes { get; init; }

    /// <summary>
    /// Related resources including other streaming providers.
    /// </summary>
    public ShazamSongRelationships? Relationships { get; init; }

    /// <summary>
    /// Metadata about this specific match in the resource context.
    /// </summary>
    public MatchMeta? Meta { get; init; }
}
