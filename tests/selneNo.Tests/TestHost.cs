/*
 * Test helpers for gateway tests: loopback ports, a fake back end, temporary folders, polling and
 * settings. The fake back end runs a background loop that answers each request with a
 * caller-supplied function until the listener is closed. Services builds an in-memory
 * configuration and registers settings from it the way the app does.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using selneNo.Agent.Extensions;

namespace selneNo.Tests;

/// <summary>
/// Loopback ports, a fake back end, temporary folders and settings for the tests.
/// </summary>
internal static class TestHost
{
    public static int FreePort()
    {
        // Port 0 asks the operating system for any unused port. The listener is stopped right away
        // so the caller can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Each call creates a new, uniquely named folder, so tests do not share files.
    /// </summary>
    public static string TempFolder() => Directory.CreateTempSubdirectory("selneNo").FullName;

    /// <summary>
    /// A back end on 127.0.0.1 that answers every request with answer(method, path, body).
    /// </summary>
    public static HttpListener StartBackend(int port, Func<HttpListenerRequest, string, (int, string)> answer)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The loop is not awaited, so the caller gets the listener back at once and can Close it
        // to stop answering.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // The whole request body is read before the answer function runs, so the function
                // receives it as a string.
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                var (status, content) = answer(context.Request, body);
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(content));
                // Closing the response sends it and frees the context for the next request.
                context.Response.Close();
            }
        });
        return listener;
    }

    public static async Task<bool> Eventually(Func<bool> condition)
    {
        // Checks up to 80 times, half a second apart, giving roughly forty seconds in total. The
        // final check below decides the result.
        for (var attempt = 0; attempt < 80 && !condition(); attempt++)
            await Task.Delay(500);
        return condition();
    }

    /// <summary>
    /// A missing file reads as empty instead of throwing.
    /// </summary>
    public static string ReadOrEmpty(string path) => File.Exists(path) ? File.ReadAllText(path) : string.Empty;

    /// <summary>
    /// Services with logging and the settings bound as Program binds them.
    /// </summary>
    public static IServiceCollection Services(Dictionary<string, string?> settings, out IConfiguration configuration)
    {
        configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        var services = new ServiceCollection().AddLogging();
        services.LoadSettings(configuration);
        return services;
    }
}
