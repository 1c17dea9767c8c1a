// Stand-in for Windows Device Portal, which needs Windows: a loopback HTTPS server that asks for
// Basic authentication as "auto-<username>", accepts the HTTPS session call, and keeps the override
// flag and the position it is sent, answering both on GET.
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace ObmeLor.Stubs;

public sealed class DevicePortalStandIn : IAsyncDisposable
{
    private readonly string _authorization;
    private readonly LoopbackHttpsServer _server;

    public DevicePortalStandIn(string username, string password)
    {
        _authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"auto-{username}:{password}"));
        _server = new LoopbackHttpsServer(HandleAsync);
    }

    public Uri Address => _server.Address;
    public bool OverrideEnabled { get; private set; }
    public double? Latitude { get; private set; }
    public double? Longitude { get; private set; }

    private async Task HandleAsync(HttpContext context)
    {
        var request = context.Request;
        if (request.Headers.Authorization != _authorization)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            context.Response.Headers.WWWAuthenticate = "Basic realm=\"Windows Device Portal\"";
            return;
        }

        switch (request.Method, request.Path.Value)
        {
            case ("GET", "/api/authorize/setSslState"):
                return;
            case ("PUT", "/ext/location/override"):
                using (var body = await JsonDocument.ParseAsync(request.Body))
                {
                    OverrideEnabled = body.RootElement.GetProperty("enabled").GetBoolean();
                }
                return;
            case ("GET", "/ext/location/override"):
                await context.Response.WriteAsJsonAsync(new { enabled = OverrideEnabled });
                return;
            case ("PUT", "/ext/location/position"):
                using (var body = await JsonDocument.ParseAsync(request.Body))
                {
                    Latitude = body.RootElement.GetProperty("latitude").GetDouble();
                    Longitude = body.RootElement.GetProperty("longitude").GetDouble();
                }
                return;
            case ("GET", "/ext/location/position") when Latitude is not null:
                await context.Response.WriteAsJsonAsync(new { Latitude, Longitude });
                return;
            default:
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
        }
    }

    public ValueTask DisposeAsync() => _server.DisposeAsync();
}
