/*
 * Builds the 503 answer that GatewayControlFlowManager writes while the agent is not signed in. It
 * is never stored, because that path never calls the server cache handler.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text;
using selneNo.Domain.Entities;

namespace selneNo.Application.Features.Handlers;

[ExcludeFromCodeCoverage]
public class RefusalRequestHandler
{
    /// <summary>
    /// The answer given while the agent is not signed in.
    /// </summary>
    public CacheObject Handle(HttpListenerRequest request)
    {
        return new CacheObject
        {
            Key = request.Url!.PathAndQuery,
            StatusCode = (int)HttpStatusCode.ServiceUnavailable,
            ContentType = "text/plain",
            Content = Encoding.UTF8.GetBytes("The agent is not signed in."),
            CreatedAt = DateTime.UtcNow,
        };
    }
}
