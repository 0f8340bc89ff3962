/*
 * Numbered failure categories; the container and peak decoders raise SignatureInvalid through
 * ShazamException.
 */
namespace Melvitix.ShazamKit;

/// <summary>The library's classification of a failure.</summary>
public enum ShazamErrorCode
{
    /// <summary>
    /// As the zero value, this is also what a default-initialized code reads as.
    /// </summary>
    SignatureInvalid = 0,
    InvalidAudioFormat = 1,
    InvalidSignatureDuration = 2,
    Unauthorized = 3,
    MatchAttemptFailed = 4,
    NetworkError = 5,
    TokenProviderFailed = 6,
    Internal = 7,
}
