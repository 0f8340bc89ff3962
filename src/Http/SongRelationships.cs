/*
 * Holds a song's relationship links, as held by SongResource.Relationships.
 */
using System.Text.Json.Serialization;

namespace Melvitix.ShazamKit.Http
{
    /// <summary>
    /// Song relationship block.
    /// </summary>
    internal sealed record SongRelationships
    {
        /// <summary>
        /// A hyphen can't appear in a C# name, so the JSON key is mapped explicitly.
        /// </summary>
        [JsonPropertyName("music-videos")]
        public Relationship MusicVideos { get; init; }
    }
}
