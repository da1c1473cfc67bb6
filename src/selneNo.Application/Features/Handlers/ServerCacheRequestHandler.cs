/*
 * Stores back end answers through Cache so that ClientCacheRequestHandler can replay them for GETs
 * while the back end is unreachable.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using selneNo.Domain.Entities;

namespace selneNo.Application.Features.Handlers;

[ExcludeFromCodeCoverage]
public class ServerCacheRequestHandler
{
    #region Private fields

    private readonly Cache _cache;

    #endregion

    #region Ctor

    public ServerCacheRequestHandler(Cache cache)
    {
        _cache = cache;
    }

    #endregion

    #region Public

    /// <summary>
    /// Stores the back end's answer to a GET when it is 200.
    /// </summary>
    public void Handle(HttpListenerRequest request, CacheObject answer)
    {
        // Only a GET that got 200 is kept. A 404 or the answer to a POST is not, so a stored entry
        // is never replaced by an error.
        if (request.HttpMethod == HttpMethod.Get.Method && answer.StatusCode == (int)HttpStatusCode.OK)
            _cache.Save(answer);
    }

    #endregion
}
