/*
 * Carries the full attribute set of a song, as held by SongResource.Attributes; properties are
 * init-only, so they are fixed once the object is built.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Melvitix.ShazamKit.Http
{
    /// <summary>
    /// Full song attributes.
    /// </summary>
    internal sealed record SongAttributes
    {
        public string Name { get; init; }
        public string ArtistName { get; init; }
        public string Isrc { get; init; }
        /// <summary>
        /// Only the reference is init-only; the list's contents can still change.
        /// </summary>
        public List<string> GenreNames { get; init; }
        public string ContentRating { get; init; }
        public string Url { get; init; }
        public Artwork Artwork { get; init; }
    }
}
