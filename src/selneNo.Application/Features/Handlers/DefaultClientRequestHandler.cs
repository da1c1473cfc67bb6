/*
 * Forwards a client request to the back end named by OrbixSettings.BaseUrl and turns the reply
 * into a CacheObject. The CacheObject is keyed by the request's path and query, and the gateway
 * both writes it to the client and may store it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using Microsoft.Extensions.Options;
using selneNo.Domain.Entities;
using selneNo.Domain.Settings;
using selneNo.Infra.Helpers;

namespace selneNo.Application.Features.Handlers;

[ExcludeFromCodeCoverage]
public class DefaultClientRequestHandler
{
    #region Private fields

    private readonly IOptionsMonitor<OrbixSettings> _orbixSettings;
    private readonly HttpClient _httpClient;

    #endregion

    #region Ctor

    public DefaultClientRequestHandler(
        IOptionsMonitor<OrbixSettings> orbixSettings,
        ProxyHelper proxyHelper
    )
    {
        _orbixSettings = orbixSettings;
        var proxy = proxyHelper.GetApplicationProxy();
        // The proxy is read once, here, so a later change to ProxySettings.Address applies only to
        // a new instance; this one HttpClient serves every request.
        _httpClient = new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = proxy is not null });
    }

    #endregion

    #region Public

    /// <summary>
    /// Sends the client's request to the back end and gives its answer, or null when the back end
    /// can't be reached.
    /// </summary>
    public async Task<CacheObject?> HandleAsync(HttpListenerRequest request)
    {
        var key = request.Url!.PathAndQuery;
        using var message = new HttpRequestMessage(
            new HttpMethod(request.HttpMethod),
            _orbixSettings.CurrentValue.BaseUrl.TrimEnd('/') + key
        );
        // Only the body and its Content-Type are copied from the client; no other request header
        // is sent on.
        if (request.HasEntityBody)
        {
            using var body = new MemoryStream();
            await request.InputStream.CopyToAsync(body);
            message.Content = new ByteArrayContent(body.ToArray());
            if (request.ContentType is not null)
                message.Content.Headers.TryAddWithoutValidation("Content-Type", request.ContentType);
        }

        try
        {
            using var response = await _httpClient.SendAsync(message);
            return new CacheObject
            {
                Key = key,
                StatusCode = (int)response.StatusCode,
                ContentType = response.Content.Headers.ContentType?.ToString(),
                Content = await response.Content.ReadAsByteArrayAsync(),
                CreatedAt = DateTime.UtcNow,
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // HttpClient throws TaskCanceledException when its timeout runs out. Both caught cases
            // give null, which sends the gateway to the cache, while any other exception reaches
            // ProxyManager.
            return null;
        }
    }

    #endregion
}
