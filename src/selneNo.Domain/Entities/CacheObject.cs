using System.Diagnostics.CodeAnalysis;

namespace selneNo.Domain.Entities;

/// <summary>
/// A back end answer kept for the gateway, keyed by the request's path and query.
/// </summary>
[ExcludeFromCodeCoverage]
public class CacheObject
{
    #region Public Properties

    public string Key { get; set; } = string.Empty;
    public int StatusCode { get; set; }
    public string? ContentType { get; set; }
    public byte[] Content { get; set; } = [];
    public DateTime CreatedAt { get; set; }

    #endregion
}
