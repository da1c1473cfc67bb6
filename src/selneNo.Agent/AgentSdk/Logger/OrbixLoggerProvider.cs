/*
 * Hands out one cached OrbixLogger per category, reusing it on later requests. Names are compared
 * ignoring case, so Worker and worker share one logger, and Dispose only empties the cache.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;

namespace selneNo.Agent.AgentSdk.Logger;

[ExcludeFromCodeCoverage]
public sealed class OrbixLoggerProvider : ILoggerProvider
{
    #region Private fields

    private readonly ConcurrentDictionary<string, OrbixLogger> _loggers = new(
        StringComparer.OrdinalIgnoreCase
    );

    #endregion

    #region Public Methods

    public ILogger CreateLogger(string categoryName)
    {
        return _loggers.GetOrAdd(categoryName, name => new OrbixLogger(name, null));
    }

    public void Dispose()
    {
        _loggers.Clear();
    }

    #endregion
}
