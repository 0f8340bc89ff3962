using System.Text.Json.Serialization;

namespace Melvitix.ShazamKit.Http
{
    /// <summary>
    /// Song-scope attributes block. The name is prefixed <c>ShazamSong</c> to
    /// keep it distinct from <see cref="SongAttributes"/>.
    /// </summary>
    internal sealed record ShazamSongAttributes
    {
        public string Name { get; init; }
        public string ArtistName { get; init; }
        public Artwork Artwork { get; init; }
        public string ShazamUrl { get; init; }
    }

    /// <summary>
    /// Song-scope relationships block.
    /// </summary>
    internal sealed record ShazamSongRelationships
    {
        public Relationship Songs { get; init; }
    }

    /// <summary>
    /// Match-time metadata.
    /// </summary>
    internal sealed record MatchMeta
    {
        /// <summary>Seconds into the clip where the match landed.</summary>
        public double? MatchOffset { get; init; }

        /// <summary>Frequency skew ratio.</summary>
        public float? FrequencySkew { get; init; }
    }

    /// <summary>
    /// Song <c>data[]</c> item with its attributes and relationships.
    /// </summary>
    internal sealed record SongResource
    {
        public string Id { get; init; }
        /// <summary>
        /// Typed as the full SongAttributes rather than ShazamSongAttributes, so ISRC, genres and
        /// content rating are read for each item.
        /// </summary>
        public SongAttributes Attributes { get; init; }
        /// <summary>
        /// This block carries music videos only; the Songs relationship lives on
        /// ShazamSongRelationships.
        /// </summary>
        public SongRelationships Relationships { get; init; }
    }
}
