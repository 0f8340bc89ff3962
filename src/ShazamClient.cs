using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Melvitix.ShazamKit.Http;

namespace Melvitix.ShazamKit;

/// <summary>
/// Matches signatures against the catalog's matching endpoint, authorized by a developer token.
/// </summary>
public sealed class ShazamClient
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly Uri _matchEndpoint;
    private readonly IDeveloperTokenProvider _tokenProvider;
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Creates a client for one matching endpoint.
    /// </summary>
    /// <param name="matchEndpoint">The caller's matching endpoint; signatures are POSTed to it.</param>
    /// <param name="tokenProvider">Supplies the developer token sent with each request.</param>
    /// <param name="httpClient">The HTTP client to send with; the client makes its own when null.</param>
    public ShazamClient(Uri matchEndpoint, IDeveloperTokenProvider tokenProvider, HttpClient? httpClient = null)
    {
        ArgumentNullException.ThrowIfNull(matchEndpoint);
        ArgumentNullException.ThrowIfNull(tokenProvider);
        _matchEndpoint = matchEndpoint;
        _tokenProvider = tokenProvider;
        _httpClient = httpClient ?? new HttpClient();
    }

    /// <summary>
    /// Sends a signature to the matching endpoint and returns the catalog items it matched.
    /// </summary>
    /// <param name="signature">A container made by <see cref="Container.SignatureContainer.Encode"/>.</param>
    /// <param name="cancellationToken">Cancels the token fetch and the request.</param>
    /// <returns>The matched items; empty when nothing matched.</returns>
    /// <exception cref="ShazamException">The token, the request or the service's reply failed;
    /// its <see cref="ShazamException.Code"/> says which.</exception>
    public async Task<IReadOnlyList<MatchedMediaItem>> MatchAsync(byte[] signature, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(signature);

        string token;
        try
        {
            token = await _tokenProvider.GetTokenAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw new ShazamException(ShazamErrorCode.TokenProviderFailed, $"The developer token provider failed: {exception.Message}", exception);
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, _matchEndpoint)
        {
            Content = new ByteArrayContent(signature),
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        HttpStatusCode status;
        string body;
        try
        {
            using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            status = response.StatusCode;
            body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            throw new ShazamException(ShazamErrorCode.NetworkError, $"The match request failed: {exception.Message}", exception);
        }

        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // The token was refused, so the next call fetches a fresh one.
            _tokenProvider.Invalidate();
            throw new ShazamException(ShazamErrorCode.Unauthorized, $"The matching service refused the developer token (HTTP {(int)status}).");
        }

        if ((int)status is < 200 or > 299)
        {
            throw new ShazamException(ShazamErrorCode.MatchAttemptFailed, $"The matching service answered HTTP {(int)status} ({status}).");
        }

        ShazamKitResponse reply;
        try
        {
            reply = JsonSerializer.Deserialize<ShazamKitResponse>(body, JsonOptions)
                ?? throw new JsonException("The reply is null.");
        }
        catch (JsonException exception)
        {
            throw new ShazamException(ShazamErrorCode.MatchAttemptFailed, $"The matching service's reply does not parse: {exception.Message}", exception);
        }

        if (reply.DurationRejected)
        {
            throw new ShazamException(ShazamErrorCode.InvalidSignatureDuration, $"The signature's duration was refused: {reply.ExceptionSummary}");
        }

        if (reply.HeaderRejected)
        {
            throw new ShazamException(ShazamErrorCode.SignatureInvalid, $"The signature was refused: {reply.ExceptionSummary}");
        }

        if (!reply.Accepted)
        {
            throw new ShazamException(ShazamErrorCode.MatchAttemptFailed, $"The match attempt failed: {reply.ExceptionSummary}");
        }

        return reply.ToMediaItems();
    }
}
