/*
 * Bound from the "Orbix" configuration section. BaseUrl is the back end address that the gateway
 * puts in front of each request's path and query. WorkFolder is where the tests look for the SDK
 * log and live update offers.
 */
using System.Diagnostics.CodeAnalysis;

namespace selneNo.Domain.Settings;

[ExcludeFromCodeCoverage]
public class OrbixSettings : IOptionsPosition
{
    public const string Position = "Orbix";

    #region Public Properties

    public string AgentName { get; set; } = string.Empty;
    public string AgentType { get; set; } = string.Empty;
    public string HostType { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
    public string WorkFolder { get; set; } = string.Empty;
    public string TenantName { get; set; } = string.Empty;
    public string OrganizationId { get; set; } = string.Empty;
    public string Scopes { get; set; } = string.Empty;

    #endregion
}
