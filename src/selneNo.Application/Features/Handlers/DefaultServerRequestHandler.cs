/*
 * Writes a CacheObject to the client's HttpListenerResponse and closes it; a null answer becomes
 * 502 with a plain-text notice.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text;
using selneNo.Domain.Entities;

namespace selneNo.Application.Features.Handlers;

[ExcludeFromCodeCoverage]
public class DefaultServerRequestHandler
{
    /// <summary>
    /// Writes the answer to the client, or 502 when there is none.
    /// </summary>
    public async Task HandleAsync(HttpListenerResponse response, CacheObject? answer)
    {
        var content = answer?.Content ?? Encoding.UTF8.GetBytes("The back end can't be reached.");
        response.StatusCode = answer?.StatusCode ?? (int)HttpStatusCode.BadGateway;
        response.ContentType = answer is null ? "text/plain" : answer.ContentType;
        // The length is set before any byte is written, so the response goes out with this
        // Content-Length, and Close completes it.
        response.ContentLength64 = content.Length;
        await response.OutputStream.WriteAsync(content);
        response.Close();
    }
}
