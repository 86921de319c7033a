using Lornelix.Core;

namespace Lornelix.Infrastructure;

/// <summary>Progress reported at section or phase granularity only.</summary>
public sealed record CatalogLoadProgress(ContentKind Kind, bool Completed, int Count = 0);
