/*
 * Reads a matching-service reply and turns it into media items. The results carry matches, a retry
 * directive and exceptions, alongside a resource map keyed by id. ShazamKitResponse sorts
 * rejections using the exceptions and the retry directive. It builds each item by following
 * relationship ids from a shazam-song entry to a song and then to a music video, and any hop may
 * be missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Melvitix.ShazamKit.Http;

// The matching endpoint returns a primary result set plus a map of related
// resources stitched together by relationships. The wrapper below covers the
// matching endpoint's response.

internal sealed record ShazamKitResponse
{
  private const string DurationInvalidCode = "sh.002";

  public MatchResults? Results { get; init; }

  public ResourceMap? Resources { get; init; }

  /// <summary>
  /// True when Exceptions is null or empty. Any exception, whatever its code, makes it false.
  /// </summary>
  public bool Accepted => Results?.Exceptions is not { Count: > 0 };

  /// <summary>
  /// Codes are compared ordinally, so the case must match exactly.
  /// </summary>
  public bool DurationRejected =>
    !Accepted &&
    (Results?.Exceptions ?? new List<ServiceException>())
      .Any(e => string.Equals(e.Code, DurationInvalidCode, StringComparison.Ordinal));

  /// <summary>
  /// Checked only when the duration code is absent. For example, an intermission of 3000 with no
  /// retry delay gives true, but a retry delay of 500 gives false.
  /// </summary>
  public bool HeaderRejected =>
    !Accepted &&
    !DurationRejected &&
    Results?.Retry is { RecordingIntermissionInMilliseconds: > 0 } r &&
    r.RetryInMilliseconds.GetValueOrDefault() == 0;

  /// <summary>
  /// A null code or title renders as empty text. The result is an empty string when there are no
  /// exceptions.
  /// </summary>
  public string ExceptionSummary =>
    string.Join(", ",
      (Results?.Exceptions ?? new List<ServiceException>()).Select(e => $"{e.Code}: {e.Title}"));

  public IReadOnlyList<MatchedMediaItem> ToMediaItems()
  {
    var matches = Results?.Matches;
    if (matches is null || matches.Count == 0)
      return Array.Empty<MatchedMediaItem>();

    var items = new List<MatchedMediaItem>(matches.Count);
    foreach (var reference in matches)
    {
      var shazamId = reference.Id;
      // Matches without an id are skipped, so the list can be shorter than Matches.
      if (string.IsNullOrEmpty(shazamId)) continue;
      items.Add(Project(shazamId));
    }

    return items;
  }

  /// <summary>
  /// Null, relative or malformed strings give null rather than throwing.
  /// </summary>
  private static Uri? UriOrNull(string? value) =>
    Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri : null;

  /// <summary>
  /// A null or empty id, or a missing map, gives null, so a broken hop simply ends the chain.
  /// </summary>
  private static T? Lookup<T>(Dictionary<string, T>? map, string? id)
    where T : class =>
    id is { Length: > 0 } && map is not null && map.TryGetValue(id, out var value) ? value : null;

  private MatchedMediaItem Project(string shazamId)
  {
    // Walk shazam-song -> song -> music-video. Each link's hydrated resource
    // is optional; the projection prefers the most semantic source for each
    // field and falls back through the chain.

    var shazamSong = Lookup(Resources?.ShazamSongs, shazamId);
    // Only the first related song is followed, and any others are ignored.
    var appleId = shazamSong?.Relationships?.Songs?.Data?.FirstOrDefault()?.Id;
    var song = Lookup(Resources?.Songs, appleId);
    var videoId = song?.Relationships?.MusicVideos?.Data?.FirstOrDefault()?.Id;
    var video = Lookup(Resources?.MusicVideos, videoId);

    var shazamSongAttrs = shazamSong?.Attributes;
    var songAttrs = song?.Attributes;
    var videoAttrs = video?.Attributes;

    var artist = shazamSongAttrs?.ArtistName
                 ?? songAttrs?.ArtistName
                 ?? videoAttrs?.ArtistName;

    // Artwork never falls back to the video. ExplicitContent is false whenever the song is
    // missing. AppleMusicId falls back to the relationship id when the song entry is absent.
    // MatchOffset is read as seconds and is zero without meta.
    return new MatchedMediaItem
    {
      Title = shazamSongAttrs?.Name
              ?? songAttrs?.Name
              ?? videoAttrs?.Name,
      Subtitle = artist,
      Artist = artist,
      ArtworkUrl = UriOrNull(shazamSongAttrs?.Artwork?.Url
                             ?? songAttrs?.Artwork?.Url),
      VideoUrl = UriOrNull(videoAttrs?.Previews?.FirstOrDefault()?.Url
                           ?? videoAttrs?.Url),
      Genres = songAttrs?.GenreNames
               ?? videoAttrs?.GenreNames
               ?? new List<string>(),
      ExplicitContent = string.Equals(songAttrs?.ContentRating,
                                      "explicit",
                                      StringComparison.OrdinalIgnoreCase),
      Isrc = songAttrs?.Isrc ?? videoAttrs?.Isrc,
      ShazamId = shazamId,
      AppleMusicId = song?.Id ?? appleId,
      AppleMusicUrl = UriOrNull(songAttrs?.Url),
      WebUrl = UriOrNull(shazamSongAttrs?.ShazamUrl),
      MatchOffset = TimeSpan.FromSeconds(shazamSong?.Meta?.MatchOffset ?? 0),
      FrequencySkew = shazamSong?.Meta?.FrequencySkew ?? 0f
    };
  }
}

internal sealed record MatchResults
{
  public List<ResourceReference>? Matches { get; init; }

  public RetryDirective? Retry { get; init; }

  public List<ServiceException>? Exceptions { get; init; }
}

internal sealed record RetryDirective
{
  /// <summary>
  /// HeaderRejected treats a null delay the same as zero.
  /// </summary>
  public long? RetryInMilliseconds { get; init; }

  public long RecordingIntermissionInMilliseconds { get; init; }
}

internal sealed record ServiceException
{
  public string? Code { get; init; }

  public string? Title { get; init; }
}

internal sealed record ResourceReference
{
  public string? Id { get; init; }

  public string? Type { get; init; }

  public string? Href { get; init; }
}

internal sealed record ResourceMap
{
  /// <summary>
  /// Hyphenated JSON keys need explicit names. Songs has no attribute, so its key is matched by the
  /// serializer's naming rules.
  /// </summary>
  [JsonPropertyName("shazam-songs")]
  public Dictionary<string, ShazamSongResource>? ShazamSongs { get; init; }

  public Dictionary<string, SongResource>? Songs { get; init; }

  [JsonPropertyName("music-videos")]
  public Dictionary<string, MusicVideoResource>? MusicVideos { get; init; }
}
