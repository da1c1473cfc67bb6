/*
 * Chooses the answer to every request the gateway receives. Until SetAuthenticationStatus(true) is
 * called, each request gets the fixed refusal answer. After that, the request is forwarded to the
 * back end. A reply from the back end is offered to the server cache handler, and a missing reply
 * is replaced by whatever the client cache handler holds. The default server handler then writes
 * the result, or 502 when there is none.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using selneNo.Application.Features.Handlers;

namespace selneNo.Application.Features;

[ExcludeFromCodeCoverage]
public class GatewayControlFlowManager
{
    #region Private fields

    private readonly RefusalRequestHandler _refusalRequestHandler;
    private readonly DefaultClientRequestHandler _defaultClientRequestHandler;
    private readonly ServerCacheRequestHandler _serverCacheRequestHandler;
    private readonly ClientCacheRequestHandler _clientCacheRequestHandler;
    private readonly DefaultServerRequestHandler _defaultServerRequestHandler;
    /// <summary>
    /// Written by SetAuthenticationStatus and read by request tasks running at the same time;
    /// volatile makes each read see the latest write.
    /// </summary>
    private volatile bool _authenticated;

    #endregion

    #region Ctor

    public GatewayControlFlowManager(
        RefusalRequestHandler refusalRequestHandler,
        DefaultClientRequestHandler defaultClientRequestHandler,
        ServerCacheRequestHandler serverCacheRequestHandler,
        ClientCacheRequestHandler clientCacheRequestHandler,
        DefaultServerRequestHandler defaultServerRequestHandler
    )
    {
        _refusalRequestHandler = refusalRequestHandler;
        _defaultClientRequestHandler = defaultClientRequestHandler;
        _serverCacheRequestHandler = serverCacheRequestHandler;
        _clientCacheRequestHandler = clientCacheRequestHandler;
        _defaultServerRequestHandler = defaultServerRequestHandler;
    }

    #endregion

    #region Public

    public void SetAuthenticationStatus(bool authenticated)
    {
        _authenticated = authenticated;
    }

    /// <summary>
    /// Refuses the request until the agent is signed in; then forwards it to the back end, stores
    /// or falls back to the cached answer, and writes the answer to the client.
    /// </summary>
    public async Task HandleAsync(HttpListenerContext context)
    {
        if (!_authenticated)
        {
            await _defaultServerRequestHandler.HandleAsync(
                context.Response,
                _refusalRequestHandler.Handle(context.Request)
            );
            return;
        }

        // Null means only that the back end could not be reached. An error status such as 500
        // still comes back as an answer, is passed to the client as it is, and is not stored.
        var answer = await _defaultClientRequestHandler.HandleAsync(context.Request);
        if (answer is null)
            answer = _clientCacheRequestHandler.Handle(context.Request);
        else
            _serverCacheRequestHandler.Handle(context.Request, answer);

        await _defaultServerRequestHandler.HandleAsync(context.Response, answer);
    }

    #endregion
}
