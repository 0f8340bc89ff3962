using System.Collections.Generic;

namespace Melvitix.ShazamKit.Http;

/// <summary>
/// A relationship holding a list of resource references.
/// </summary>
internal sealed record Relationship
{
	/// <summary>The referenced resources.</summary>
	public List<ResourceReference> Data { get; init; }
}

/// <summary>
/// Artwork of a media item.
/// </summary>
internal sealed record Artwork
{
	/// <summary>The artwork URL.</summary>
	public string Url { get; init; }
}
