using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using selneNo.Infra.Data;
using selneNo.Infra.Platform;
using selneNo.Infra.Platform.Windows;

namespace selneNo.Infra.Extensions;

[ExcludeFromCodeCoverage]
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the SQLite cache context on the "SQLite" connection string and creates the
    /// database and its table when they are missing.
    /// </summary>
    public static IServiceCollection AddSQLiteDatabase(
        this IServiceCollection services,
        IConfiguration configuration
    )
    {
        var connectionString = configuration.GetConnectionString("SQLite");
        var options = new DbContextOptionsBuilder<CacheDbContext>().UseSqlite(connectionString).Options;
        using (var context = new CacheDbContext(options))
            context.Database.EnsureCreated();

        return services.AddDbContext<CacheDbContext>(builder => builder.UseSqlite(connectionString));
    }

    /// <summary>
    /// WindowsSignatureValidator is the one implementation and is registered on every OS; off
    /// Windows its check throws, so no installer passes it there.
    /// </summary>
    public static IServiceCollection ConfigurePlatformServices(
        this IServiceCollection services,
        IConfiguration configuration
    )
    {
        return services.AddSingleton<ISignatureValidator, WindowsSignatureValidator>();
    }
}
