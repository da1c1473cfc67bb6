/*
 * Forwards Microsoft logging calls to the agent SDK log at the matching level, and writes a
 * throttled console notice instead while the SDK log is not yet available.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using EVVETOAgents.SDK.Setup;

namespace selneNo.Agent.AgentSdk.Logger;

[ExcludeFromCodeCoverage]
public class OrbixLogger : ILogger
{
    #region Private fields

    private readonly string _name;
    private readonly TimeSpan _offlineLogTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Static, so the two-minute console throttle is shared by every OrbixLogger instance.
    /// </summary>
    private static readonly Stopwatch _watch = new();

    #endregion

    #region Ctor

    public OrbixLogger(string name, Func<OrbixLoggerConfiguration>? getCurrentConfig)
    {
        _name = name;
    }
    #endregion

    #region Public 

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull
    {
        return null;
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        return true;
    }

    /// <summary>
    /// Every level is enabled, scopes are ignored, and the message is state.ToString() rather than
    /// the formatter's output.
    /// </summary>
    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter
    )
    {
        if (!IsEnabled(logLevel))
            return;

        var msg = state?.ToString() ?? string.Empty;

        // Before the SDK is set up its log is null, so the message is dropped and only the
        // throttled console notice is written.
        if (AgentSDK.Log is null)
        {
            OfflineLog();
            return;
        }

        // Stopping the watch makes the next offline notice print at once, since OfflineLog prints
        // whenever the watch is not running.
        _watch.Stop();
        SdkLog(logLevel, msg, exception);
    }

    /// <summary>
    /// LogLevel.None matches no branch, so those messages are dropped.
    /// </summary>
    private static void SdkLog(LogLevel logLevel, string msg, Exception? exception)
    {
        if (logLevel == LogLevel.Error)
        {
            AgentSDK.Log.Error(exception, msg);
        }
        else if (logLevel == LogLevel.Information)
        {
            AgentSDK.Log.Information(exception, msg);
        }
        else if (logLevel == LogLevel.Debug)
        {
            AgentSDK.Log.Debug(exception, msg);
        }
        else if (logLevel == LogLevel.Trace)
        {
            AgentSDK.Log.Trace(exception, msg);
        }
        else if (logLevel == LogLevel.Warning)
        {
            AgentSDK.Log.Warning(exception, msg);
        }
        else if (logLevel == LogLevel.Critical)
        {
            AgentSDK.Log.Critical(exception, msg);
        }
    }

    private void OfflineLog()
    {
        // Prints at most once per two minutes while the SDK log stays null: on the first call, and
        // again only after Elapsed passes _offlineLogTimeout.
        if (!_watch.IsRunning || _watch.Elapsed > _offlineLogTimeout)
        {
            Console.WriteLine("SDK Logger unavailable. Instance is null.");
            _watch.Restart();
        }
    }

    #endregion
}
