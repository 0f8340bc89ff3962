namespace Melvitix.ShazamKit;

/// <summary>
/// A failure of the library, classified by its <see cref="ShazamErrorCode"/>.
/// </summary>
public class ShazamException : Exception
{
    /// <summary>
    /// Creates an exception with its code, message and, optionally, the failure behind it.
    /// </summary>
    /// <param name="code">The classification of the failure.</param>
    /// <param name="message">What went wrong.</param>
    /// <param name="innerException">The failure that caused this one, if any.</param>
    public ShazamException(ShazamErrorCode code, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
    }

    /// <summary>The classification of the failure.</summary>
    public ShazamErrorCode Code { get; }
}
