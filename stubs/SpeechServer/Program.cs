// Stand-in for the Selvelio speech service, for running the SDK on this machine: it lists its own model and runs
// streaming sessions whose audio Debian's pocketsphinx recognises. It is not the real service.
using System;
using System.IO;
using System.Net.WebSockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Selvelio.SpeechServer;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration.GetSection("SpeechServer").Get<SpeechServerSettings>() ?? new SpeechServerSettings();
var catalog = new ModelCatalog(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "models.json")));

var app = builder.Build();
app.UseWebSockets();

app.MapGet("/api/v1/speech-services/models", (HttpRequest request) =>
{
    var authorization = request.Headers.Authorization.ToString();
    var token = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization["Bearer ".Length..] : null;
    return settings.Accepts(request.Headers["X-API-Key"].ToString(), token)
        ? Results.Text(catalog.Json, "application/json")
        : Results.Json(new { code = "unauthorized", message = "Send a valid X-API-Key or Bearer token." }, statusCode: 401);
});

app.Map("/api/v1/speech-services/stream", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }

    using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
    await new SpeechSession(socket, settings, catalog).RunAsync(context.RequestAborted);
});

app.Run();
