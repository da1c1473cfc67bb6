/*
 * Background service that authenticates the agent through AgentSdkIntegration and then starts the
 * proxy manager. The proxy manager starts after the first attempt, whether or not that attempt
 * succeeded. Failed attempts are repeated every 30 seconds until one succeeds or the host stops,
 * and each attempt reports its outcome to GatewayControlFlowManager as the authentication status.
 */
using System.Diagnostics.CodeAnalysis;
using EVVETOAgents.SDK.Setup;
using torrelio.SharedKernel.Result;
using selneNo.Agent.AgentSdk;
using selneNo.Application.Features;
using selneNo.Domain.Exceptions;
using Polly;

namespace selneNo.Agent;

[ExcludeFromCodeCoverage]
public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly AgentSdkIntegration _agentSdkIntegration;
    private readonly ProxyManager _proxyManager;
    private readonly GatewayControlFlowManager _gatewayControlFlowManager;
    private readonly TimeSpan _authRetry;

    public Worker(
        ILogger<Worker> logger,
        AgentSdkIntegration agentSdkIntegration,
        ProxyManager proxyManager,
        GatewayControlFlowManager gatewayControlFlow)
    {
        _logger = logger;
        _agentSdkIntegration = agentSdkIntegration;
        _proxyManager = proxyManager;
        _gatewayControlFlowManager = gatewayControlFlow;
        _authRetry = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Each Authenticate call runs up to four SDK attempts with up to 30 seconds of waits, so a
    /// failing round plus the 30-second delay takes at least a minute. After a success inside the
    /// loop, one more delay passes before the loop breaks, and cancellation during Task.Delay ends
    /// the method with an OperationCanceledException.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Try to authenticate
        var authenticated = Authenticate();

        _proxyManager.Start();

        while (!stoppingToken.IsCancellationRequested)
        {
            _logger.LogDebug("Worker running at: {time}", DateTimeOffset.Now);

            if (authenticated)
                break;

            authenticated = Authenticate();

            await Task.Delay(_authRetry, stoppingToken);
        }
    }

    /// <summary>
    /// Turns the retry policy's result into a bool and sets the authentication status to match
    /// before returning.
    /// </summary>
    private bool Authenticate()
    {
        var agentSDK = _agentSdkIntegration.InitializeSdksWithDefaultRetryPolicy();
        if (agentSDK.IsFailure)
        {
            _gatewayControlFlowManager.SetAuthenticationStatus(false);
            _logger.LogError(agentSDK.Failure, "AgentSDK was not able to initialize.");

            return false;
        }

        _gatewayControlFlowManager.SetAuthenticationStatus(true);
        return true;
    }
}
