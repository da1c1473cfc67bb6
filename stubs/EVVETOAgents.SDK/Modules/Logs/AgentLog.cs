// Stand-in for the agent SDK (EVVETOAgents.SDK), which no registry serves: the SDK's log, written
// to WorkFolder/Logs/agent-sdk.log instead of the management server.
using EVVETOAgents.SDK.Modules.Logs.Model;

namespace EVVETOAgents.SDK.Modules.Logs;

public sealed class AgentLog
{
    private static readonly object _fileLock = new();
    private readonly string _path;
    private readonly LoggingLevelEnum _minimumLevel;

    internal AgentLog(string workFolder, LoggingLevelEnum minimumLevel)
    {
        var folder = Path.Combine(workFolder, "Logs");
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "agent-sdk.log");
        _minimumLevel = minimumLevel;
    }

    public void Trace(Exception? exception, string message) => Write(LoggingLevelEnum.Trace, exception, message);
    public void Debug(Exception? exception, string message) => Write(LoggingLevelEnum.Debug, exception, message);
    public void Information(Exception? exception, string message) => Write(LoggingLevelEnum.Info, exception, message);
    public void Warning(Exception? exception, string message) => Write(LoggingLevelEnum.Warning, exception, message);
    public void Error(Exception? exception, string message) => Write(LoggingLevelEnum.Error, exception, message);
    public void Critical(Exception? exception, string message) => Write(LoggingLevelEnum.Critical, exception, message);

    /// <summary>
    /// Appends one line whatever the minimum level.
    /// </summary>
    internal void Append(string line)
    {
        lock (_fileLock)
            File.AppendAllText(_path, $"{DateTime.UtcNow:O} {line}{Environment.NewLine}");
    }

    private void Write(LoggingLevelEnum level, Exception? exception, string message)
    {
        if (level >= _minimumLevel)
            Append($"[{level}] {message}{(exception is null ? string.Empty : " " + exception)}");
    }
}
