/*
 * Drives ShazamClient through a recording HttpMessageHandler that answers instead of the network.
 * One test feeds a full matching reply and checks how its linked resources become one
 * MatchedMediaItem and what request went out. The other feeds one fault per case and checks which
 * ShazamErrorCode it maps to and whether the token was invalidated. The fake token provider
 * numbers its tokens by how many invalidations it has seen.
 */
using System.Net;
using System.Text;

namespace Melvitix.ShazamKit.Tests;

/// <summary>
/// Matching a signature through <see cref="ShazamClient"/>, over a handler that answers as the
/// matching service would.
/// </summary>
public class ShazamClientTests
{
    /// <summary>
    /// These are arbitrary bytes: the client posts the signature as given without decoding it, so
    /// any bytes serve to check that the body is sent unchanged.
    /// </summary>
    private static readonly byte[] Signature = [0x80, 0x25, 0xFE, 0xCA, 1, 2, 3];

    /// <summary>
    /// The shazam-songs entry links through relationships to a songs entry, which links to a music
    /// video. Names and artists differ between the two song entries so the test can tell which
    /// entry each field is taken from.
    /// </summary>
    private const string MatchReply = """
        {
          "results": { "matches": [ { "id": "42", "type": "shazam-songs" } ] },
          "resources": {
            "shazam-songs": {
              "42": {
                "id": "42",
                "attributes": { "name": "Quarter Notes", "artistName": "The Sines", "shazamUrl": "https://catalog.test/song/42" },
                "relationships": { "songs": { "data": [ { "id": "1001", "type": "songs" } ] } },
                "meta": { "matchOffset": 5.12 }
              }
            },
            "songs": {
              "1001": {
                "id": "1001",
                "attributes": {
                  "name": "Quarter Notes (album)", "artistName": "Sines", "isrc": "QZTST2600001",
                  "genreNames": [ "Electronic", "Test" ], "contentRating": "explicit",
                  "url": "https://catalog.test/album/1001"
                },
                "relationships": { "music-videos": { "data": [ { "id": "v7", "type": "music-videos" } ] } }
              }
            },
            "music-videos": {
              "v7": { "id": "v7", "attributes": { "name": "Quarter Notes", "previews": [ { "url": "https://catalog.test/v7.mp4" } ] } }
            }
          }
        }
        """;

    [Fact]
    public async Task MatchesASignature()
    {
        var handler = new ServiceHandler(_ => Reply(MatchReply));
        var client = new ShazamClient(new Uri("http://127.0.0.1:5180/match/"), new TokenProvider(), new HttpClient(handler));

        IReadOnlyList<MatchedMediaItem> items = await client.MatchAsync(Signature);

        MatchedMediaItem item = Assert.Single(items);
        // Title and artist come from the shazam-songs entry, not from the songs entry's "Quarter
        // Notes (album)" and "Sines". The ISRC, genres, rating and catalog URL come from the songs
        // entry, with a contentRating of explicit giving true. The video URL comes from the music
        // video's first preview.
        Assert.Equal("Quarter Notes", item.Title);
        Assert.Equal("The Sines", item.Artist);
        Assert.Equal("QZTST2600001", item.Isrc);
        Assert.Equal(["Electronic", "Test"], item.Genres);
        Assert.True(item.ExplicitContent);
        Assert.Equal("42", item.ShazamId);
        Assert.Equal("1001", item.AppleMusicId);
        Assert.Equal(new Uri("https://catalog.test/album/1001"), item.AppleMusicUrl);
        Assert.Equal(new Uri("https://catalog.test/song/42"), item.WebUrl);
        Assert.Equal(new Uri("https://catalog.test/v7.mp4"), item.VideoUrl);
        Assert.Equal(TimeSpan.FromSeconds(5.12), item.MatchOffset);
        Assert.Equal(Signature, handler.Body);
        Assert.Equal("application/octet-stream", handler.ContentType);
        // No invalidation has happened yet, so the fake provider hands out token-1.
        Assert.Equal("Bearer token-1", handler.Authorization);
    }

    [Theory]
    [InlineData("duration", ShazamErrorCode.InvalidSignatureDuration)]
    [InlineData("header", ShazamErrorCode.SignatureInvalid)]
    [InlineData("other", ShazamErrorCode.MatchAttemptFailed)]
    [InlineData("unauthorized", ShazamErrorCode.Unauthorized)]
    [InlineData("token", ShazamErrorCode.TokenProviderFailed)]
    [InlineData("network", ShazamErrorCode.NetworkError)]
    public async Task ClassifiesAFailedMatch(string fault, ShazamErrorCode expected)
    {
        // The token case falls to the default arm but never reaches the handler, because
        // MatchAsync fetches the token before it builds any request. Throwing HttpRequestException
        // here makes it come out of HttpClient's SendAsync, which the client maps to NetworkError.
        var handler = new ServiceHandler(_ => fault switch
        {
            "duration" => Reply("""{ "results": { "exceptions": [ { "code": "sh.002", "title": "too short" } ] } }"""),
            "header" => Reply("""
                { "results": { "retry": { "recordingIntermissionInMilliseconds": 2000 },
                               "exceptions": [ { "code": "signature-invalid", "title": "bad magic" } ] } }
                """),
            "unauthorized" => new HttpResponseMessage(HttpStatusCode.Unauthorized),
            "network" => throw new HttpRequestException("connection refused"),
            _ => Reply("""{ "results": { "exceptions": [ { "code": "sh.999", "title": "busy" } ] } }"""),
        });
        var tokens = new TokenProvider(fault == "token" ? new InvalidOperationException("no key") : null);
        var client = new ShazamClient(new Uri("http://127.0.0.1:5180/match/"), tokens, new HttpClient(handler));

        var error = await Assert.ThrowsAsync<ShazamException>(() => client.MatchAsync(Signature));

        Assert.Equal(expected, error.Code);
        // Only the 401 reply makes the client call Invalidate; every other failure leaves the
        // token alone.
        Assert.Equal(fault == "unauthorized" ? 1 : 0, tokens.Invalidations);
    }

    /// <summary>
    /// The reply is a 200 carrying JSON, so the failures these tests look for come from the body,
    /// not the status.
    /// </summary>
    private static HttpResponseMessage Reply(string json) =>
        new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Records the last request's body, media type and Authorization header, then answers with the
    /// given function.
    /// </summary>
    private sealed class ServiceHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public byte[]? Body { get; private set; }

        public string? ContentType { get; private set; }

        public string? Authorization { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The client always sets content, hence the null-forgiving operator; reading the bytes
            // here is how the test sees what was posted.
            Body = await request.Content!.ReadAsByteArrayAsync(cancellationToken);
            ContentType = request.Content.Headers.ContentType?.MediaType;
            Authorization = request.Headers.Authorization?.ToString();
            return answer(request);
        }
    }

    private sealed class TokenProvider(Exception? failure = null) : IDeveloperTokenProvider
    {
        public int Invalidations { get; private set; }

        /// <summary>
        /// Returns token-1, token-2 and so on by invalidation count. When a failure is set, it is
        /// returned inside a faulted task, so it surfaces when the client awaits the token.
        /// </summary>
        public Task<string> GetTokenAsync(CancellationToken cancellationToken = default) =>
            failure is null ? Task.FromResult($"token-{Invalidations + 1}") : Task.FromException<string>(failure);

        public void Invalidate() => Invalidations++;
    }
}
