using System.Diagnostics.CodeAnalysis;
using System.Net;
using selneNo.Domain.Entities;

namespace selneNo.Application.Features.Handlers;

[ExcludeFromCodeCoverage]
public class ClientCacheRequestHandler
{
    #region Private fields

    private readonly Cache _cache;

    #endregion

    #region Ctor

    public ClientCacheRequestHandler(Cache cache)
    {
        _cache = cache;
    }

    #endregion

    #region Public

    /// <summary>
    /// The stored answer to a GET, for when the back end can't be reached; null otherwise.
    /// </summary>
    public CacheObject? Handle(HttpListenerRequest request)
    {
        return request.HttpMethod == HttpMethod.Get.Method
            ? _cache.Get(request.Url!.PathAndQuery)
            : null;
    }

    #endregion
}
