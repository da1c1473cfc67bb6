/*
 * Runs the gateway's HTTP listener. Start binds the configured port and launches an accept loop,
 * then returns. Each accepted request is passed to GatewayControlFlowManager on its own task. A
 * failure on that task is logged, and the connection is aborted.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using selneNo.Domain.Settings;

namespace selneNo.Application.Features;

[ExcludeFromCodeCoverage]
public class ProxyManager
{
    #region Private fields

    private readonly GatewayControlFlowManager _gatewayControlFlowManager;
    private readonly IOptionsMonitor<ProxySettings> _proxySettings;
    private readonly ILogger<ProxyManager> _logger;
    private readonly HttpListener _listener = new();

    #endregion

    #region Ctor

    public ProxyManager(
        GatewayControlFlowManager gatewayControlFlowManager,
        IOptionsMonitor<ProxySettings> proxySettings,
        ILogger<ProxyManager> logger
    )
    {
        _gatewayControlFlowManager = gatewayControlFlowManager;
        _proxySettings = proxySettings;
        _logger = logger;
    }

    #endregion

    #region Public

    /// <summary>
    /// Starts listening on the configured port and returns at once; requests are handled on a
    /// background loop.
    /// </summary>
    public void Start()
    {
        // The "+" prefix accepts any host name on the port. The port is read only here, so a later
        // change needs a new listener.
        _listener.Prefixes.Add($"http://+:{_proxySettings.CurrentValue.Port}/");
        _listener.Start();
        _logger.LogInformation("Gateway listening on port {Port}.", _proxySettings.CurrentValue.Port);
        _ = Task.Run(ListenAsync);
    }

    #endregion

    #region Private

    private async Task ListenAsync()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            // Not awaited, so a slow back end on one request does not hold up accepting the next.
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            await _gatewayControlFlowManager.HandleAsync(context);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The gateway failed to handle {Url}.", context.Request.Url);
            // Abort ends the connection without a proper response. The exception has to be caught
            // here because nothing awaits this task.
            context.Response.Abort();
        }
    }

    #endregion
}
