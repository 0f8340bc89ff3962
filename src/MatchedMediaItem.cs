namespace Melvitix.ShazamKit;

/// <summary>
/// One catalog item that a signature matched, projected from the matching service's reply.
/// </summary>
public sealed record MatchedMediaItem
{
    /// <summary>The item's title.</summary>
    public string? Title { get; init; }

    /// <summary>The line shown under the title; the artist.</summary>
    public string? Subtitle { get; init; }

    /// <summary>The artist's name.</summary>
    public string? Artist { get; init; }

    /// <summary>The artwork's URL.</summary>
    public Uri? ArtworkUrl { get; init; }

    /// <summary>The music video's preview or page URL.</summary>
    public Uri? VideoUrl { get; init; }

    /// <summary>The genre names; empty when the reply names none.</summary>
    public IReadOnlyList<string> Genres { get; init; } = [];

    /// <summary>Whether the catalog rates the song explicit.</summary>
    public bool ExplicitContent { get; init; }

    /// <summary>The International Standard Recording Code.</summary>
    public string? Isrc { get; init; }

    /// <summary>The catalog's id of the matched song.</summary>
    public string ShazamId { get; init; } = "";

    /// <summary>The id of the related music catalog song.</summary>
    public string? AppleMusicId { get; init; }

    /// <summary>The related music catalog song's URL.</summary>
    public Uri? AppleMusicUrl { get; init; }

    /// <summary>The matched song's web page.</summary>
    public Uri? WebUrl { get; init; }

    /// <summary>How far into the song the signature matched.</summary>
    public TimeSpan MatchOffset { get; init; }

    /// <summary>The frequency skew of the match.</summary>
    public float FrequencySkew { get; init; }
}
