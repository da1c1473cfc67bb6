/*
 * Holds a map from log level to console colour, with Debug mapped to green by default, and an
 * event id for logger configuration.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;

namespace selneNo.Agent.AgentSdk.Logger;

[ExcludeFromCodeCoverage]
public sealed class OrbixLoggerConfiguration
{
    #region Public Properties 

    public Dictionary<LogLevel, ConsoleColor> LogLevelToColorMap { get; set; } =
        new()
        {
            [LogLevel.Debug] = ConsoleColor.Green,
        };

    public int EventId { get; set; }

    #endregion
}
