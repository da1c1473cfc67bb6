/*
 * Runs a gateway in front of a fake back end, both on free loopback ports, with a SQLite cache
 * file in a fresh temp folder, and checks its behaviour in three phases. Before sign-in the
 * gateway refuses requests. After sign-in it forwards them, and the cache fills. Once the back end
 * is closed, it answers from that cache.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using selneNo.Application.Features;
using selneNo.Application.Features.Handlers;
using selneNo.Infra.Data;
using selneNo.Infra.Extensions;
using selneNo.Infra.Helpers;
using Xunit;

namespace selneNo.Tests;

public class GatewayTests
{
    [Fact]
    public async Task Gateway_RefusesUntilSignedIn_ThenForwardsStoresAndFallsBackToTheCache()
    {
        // Both ports are picked up front because the gateway's settings must name the back end's
        // address before the back end starts.
        var backendPort = TestHost.FreePort();
        var gatewayPort = TestHost.FreePort();
        var services = TestHost.Services(
            new()
            {
                ["Orbix:BaseUrl"] = $"http://127.0.0.1:{backendPort}",
                ["Proxy:Port"] = gatewayPort.ToString(),
                ["ConnectionStrings:SQLite"] = $"Data Source={Path.Combine(TestHost.TempFolder(), "cache.db")}",
            },
            out var configuration
        );
        services.AddSQLiteDatabase(configuration);
        services.AddSingleton<ProxyHelper>().AddSingleton<ProxyManager>().AddSingleton<GatewayControlFlowManager>();
        services.AddSingleton<RefusalRequestHandler>().AddSingleton<DefaultClientRequestHandler>();
        services.AddSingleton<DefaultServerRequestHandler>().AddSingleton<ClientCacheRequestHandler>();
        services.AddSingleton<ServerCacheRequestHandler>().AddSingleton<Cache>().AddScoped<CacheObjectRepository>();
        using var provider = services.BuildServiceProvider();
        using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{gatewayPort}") };
        // Started before any request; the back end itself is only started after sign-in.
        provider.GetRequiredService<ProxyManager>().Start();

        // Nothing listens on the back-end port yet, so this 503 comes from the gateway refusing an
        // unauthenticated client.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await client.GetAsync("/data")).StatusCode);

        provider.GetRequiredService<GatewayControlFlowManager>().SetAuthenticationStatus(true);
        // Each /data hit increments this counter, so getting v1 and then v2 proves the second
        // request reached the back end rather than a cached copy.
        var version = 0;
        var backend = TestHost.StartBackend(backendPort, (request, body) => request.Url!.AbsolutePath switch
        {
            "/data" => (200, $"v{++version}"),
            "/echo" => (201, $"{request.HttpMethod} {request.ContentType} {body}"),
            _ => (404, "missing"),
        });
        Assert.Equal("v1", await client.GetStringAsync("/data"));
        Assert.Equal("v2", await client.GetStringAsync("/data"));
        var posted = await client.PostAsync("/echo", new StringContent("hi", Encoding.UTF8, "text/plain"));
        // The echo body shows that the method, content type with charset, and request body all
        // pass through unchanged, along with the 201 status.
        Assert.Equal((HttpStatusCode.Created, "POST text/plain; charset=utf-8 hi"), (posted.StatusCode, await posted.Content.ReadAsStringAsync()));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/missing")).StatusCode);

        backend.Close();
        // With the back end down, /data still returns v2, the last body it gave, served from the
        // cache.
        Assert.Equal("v2", await client.GetStringAsync("/data"));
        // The 404 seen earlier for /missing is not replayed once the back end is gone; the gateway
        // answers 502 instead.
        Assert.Equal(HttpStatusCode.BadGateway, (await client.GetAsync("/missing")).StatusCode);
        // The cache entry is keyed by the request path and holds the raw bytes of the last
        // response.
        Assert.Equal("v2", Encoding.UTF8.GetString(provider.GetRequiredService<Cache>().Get("/data")!.Content));
    }
}
