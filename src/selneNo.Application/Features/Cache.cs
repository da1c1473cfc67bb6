/*
 * Lets code that lives longer than a DI scope reach the CacheObjectRepository. Each Get or Save
 * opens its own scope, resolves a repository there and disposes the scope when the call returns.
 * That disposal also releases the CacheDbContext that AddDbContext registers as scoped.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using selneNo.Domain.Entities;
using selneNo.Infra.Data;

namespace selneNo.Application.Features;

/// <summary>
/// A singleton over the scoped repository: each call resolves it from a new scope.
/// </summary>
[ExcludeFromCodeCoverage]
public class Cache
{
    #region Private fields

    private readonly IServiceScopeFactory _scopeFactory;

    #endregion

    #region Ctor

    public Cache(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    #endregion

    #region Public

    public CacheObject? Get(string key)
    {
        // A fresh scope per call gives each concurrent gateway request its own context, because
        // one EF Core context must not be used from two threads at once.
        using var scope = _scopeFactory.CreateScope();
        return scope.ServiceProvider.GetRequiredService<CacheObjectRepository>().Get(key);
    }

    public void Save(CacheObject cacheObject)
    {
        using var scope = _scopeFactory.CreateScope();
        scope.ServiceProvider.GetRequiredService<CacheObjectRepository>().Save(cacheObject);
    }

    #endregion
}
