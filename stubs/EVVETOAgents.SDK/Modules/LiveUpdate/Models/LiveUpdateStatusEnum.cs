// Stand-in for the agent SDK (EVVETOAgents.SDK), which no registry serves: the update statuses
// that the agent reports.
namespace EVVETOAgents.SDK.Modules.LiveUpdate.Models;

public enum LiveUpdateStatusEnum
{
    Fail,
}
