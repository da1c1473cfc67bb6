/*
 * Builds the agent SDK server address by replacing the base URL's path with /agent-sdk, keeping
 * its scheme, host and port.
 */
using System.Diagnostics.CodeAnalysis;

namespace selneNo.Agent;

[ExcludeFromCodeCoverage]
public static class EndpointSettings
{
    public const string AgentSdk = "/agent-sdk";

    public static string BuildAgentSdkEndpoint(string url)
    {
        return new UriBuilder(url) { Path = AgentSdk }.ToString();
    }
}
