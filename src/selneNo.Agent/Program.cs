/*
 * Entry point that builds and runs the host. It sets up console and agent SDK logging, an SQLite
 * database, the background Worker, singletons for the proxy, cache and request handlers, Windows
 * service support, and options bound from configuration.
 */
using System.Diagnostics.CodeAnalysis;
using selneNo.Agent;
using selneNo.Agent.AgentSdk;
using selneNo.Agent.Extensions;
using selneNo.Application.Features;
using selneNo.Application.Features.Handlers;
using selneNo.Infra.Data;
using selneNo.Infra.Extensions;
using selneNo.Infra.Helpers;

namespace selneNo.Agent;

[ExcludeFromCodeCoverage]
public class Program
{
    public static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);

        // Removes the default providers, so log output goes to the console and Orbix providers
        // added after this.
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole();

        builder.Services.AddSQLiteDatabase(builder.Configuration);
        builder.Logging.AddOrbixLogger();
        builder.Services.AddHostedService<Worker>();
        builder.Services.AddSingleton<ProxyHelper>();
        builder.Services.AddSingleton<ProxyManager>();
        builder.Services.AddSingleton<AgentSdkIntegration>();
        builder.Services.AddSingleton<GatewayControlFlowManager>();
        builder.Services.AddSingleton<RefusalRequestHandler>();
        builder.Services.AddSingleton<DefaultClientRequestHandler>();
        builder.Services.AddSingleton<DefaultServerRequestHandler>();
        builder.Services.AddSingleton<ClientCacheRequestHandler>();
        builder.Services.AddSingleton<ServerCacheRequestHandler>();
        builder.Services.AddSingleton<Cache>();
        // Gets a new instance per DI scope, unlike the singletons above.
        builder.Services.AddScoped<CacheObjectRepository>();

        builder.Services.AddWindowsService();
        // Binds each IOptionsPosition settings class to its configuration section before the host
        // is built.
        builder.Services.LoadSettings(builder.Configuration);

        builder.Services.ConfigurePlatformServices(builder.Configuration);

        var host = builder.Build();
        host.Run();
    }
}
