// Stand-in for the agent SDK (EVVETOAgents.SDK), which no registry serves: the live update module.
// Status reports go to the SDK's log instead of the management server.
using EVVETOAgents.SDK.Modules.LiveUpdate.Models;
using EVVETOAgents.SDK.Modules.Logs;

namespace EVVETOAgents.SDK.Modules.LiveUpdate;

public sealed record LiveUpdateOptions(Func<string, string, string> SaveFileAs, Action<string> OnUpdating);

public sealed class LiveUpdateBuilder
{
    private Func<string, string, string>? _saveFileAs;
    private Action<string>? _onUpdating;

    /// <summary>
    /// Takes the update's name and version and gives the path to save its file at.
    /// </summary>
    public LiveUpdateBuilder SaveFileAs(Func<string, string, string> saveFileAs)
    {
        _saveFileAs = saveFileAs;
        return this;
    }

    /// <summary>
    /// Takes the path of the saved file.
    /// </summary>
    public LiveUpdateBuilder OnUpdating(Action<string> onUpdating)
    {
        _onUpdating = onUpdating;
        return this;
    }

    public LiveUpdateOptions Build() =>
        new(
            _saveFileAs ?? throw new InvalidOperationException("SaveFileAs is required."),
            _onUpdating ?? throw new InvalidOperationException("OnUpdating is required.")
        );
}

public sealed class AgentLiveUpdate
{
    private readonly AgentLog _log;

    internal AgentLiveUpdate(AgentLog log)
    {
        _log = log;
    }

    public void NotifyUpdateStatus(LiveUpdateStatusEnum status, string version, string message) =>
        _log.Append($"[LiveUpdate] {status} {version}: {message}");
}
