/*
 * Registers an OrbixLoggerProvider on the logging builder, so each category's logger also writes
 * to the agent SDK log.
 */
using System.Diagnostics.CodeAnalysis;
using selneNo.Agent.AgentSdk.Logger;

namespace selneNo.Agent.Extensions;

[ExcludeFromCodeCoverage]
public static class OrbixLoggerExtensions
{
    public static ILoggingBuilder AddOrbixLogger(this ILoggingBuilder builder)
    {
        builder.AddProvider(new OrbixLoggerProvider());
        return builder;
    }
}
