using System.Threading;
using System.Threading.Tasks;

namespace Melvitix.ShazamKit;

/// <summary>
/// Supplies developer tokens for catalog requests.
/// </summary>
public interface IDeveloperTokenProvider
{
    /// <summary>
    /// Returns the current developer token.
    /// </summary>
    /// <param name="cancellationToken">Cancels the fetch.</param>
    Task<string> GetTokenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Discards any cached token, so the next <see cref="GetTokenAsync"/> call fetches a
    /// fresh one.
    /// </summary>
    void Invalidate();
}
