// Stand-in for the agent SDK (EVVETOAgents.SDK), which no registry serves: log levels, lowest first.
namespace EVVETOAgents.SDK.Modules.Logs.Model;

public enum LoggingLevelEnum
{
    Trace,
    Debug,
    Info,
    Warning,
    Error,
    Critical,
}
