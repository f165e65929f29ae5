// Stand-in for the outside online request service that singers use to send requests to a
// host. It keeps sessions and requests in memory and serves every call the program's
// OnlineRequestService makes, plus the singers' side: a page and a post behind the responder URL.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace OnlineRequestStandIn;

public static class RequestServiceStandIn
{
    private static readonly byte[] RequestCreatedMessage = Encoding.UTF8.GetBytes("""{"type":"request-created"}""");

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.UseWebSockets();
        var sessions = new ConcurrentDictionary<string, Session>(StringComparer.Ordinal);

        app.MapPost("/api/request-sessions", (HttpContext context, CreateSessionRequest body) =>
        {
            var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6);
            var now = DateTimeOffset.UtcNow;
            var session = new Session(
                Guid.NewGuid().ToString("N"),
                code,
                Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
                body.DjName ?? string.Empty,
                now,
                now.AddHours(Math.Clamp(body.DurationHours, 1, 24)));
            sessions[session.Id] = session;
            return Results.Json(new
            {
                sessionId = session.Id,
                sessionCode = session.Code,
                hostToken = session.HostToken,
                responderUrl = $"{context.Request.Scheme}://{context.Request.Host}/r/{session.Code}",
                permanent = false,
                createdUtc = session.CreatedUtc,
                expiresUtc = session.ExpiresUtc
            });
        });

        app.MapDelete("/api/request-sessions", (HttpContext context, string sessionId) =>
            FindHostSession(sessions, context, sessionId) is { } session && sessions.TryRemove(session.Id, out _)
                ? Results.NoContent()
                : Refused());

        // Requests after the given time, oldest first.
        app.MapGet("/api/singer-requests", (HttpContext context, string sessionId, DateTimeOffset? after) =>
        {
            if (FindHostSession(sessions, context, sessionId) is not { } session)
            {
                return Refused();
            }

            lock (session.Requests)
            {
                return Results.Json(new
                {
                    requests = session.Requests
                        .Where(request => after is null || request.SubmittedUtc > after)
                        .OrderBy(request => request.SubmittedUtc)
                        .ToList()
                });
            }
        });

        app.MapMethods("/api/singer-requests", ["PATCH"], (HttpContext context, StatusUpdate update) =>
        {
            if (FindHostSession(sessions, context, update.SessionId) is not { } session)
            {
                return Refused();
            }

            lock (session.Requests)
            {
                var index = session.Requests.FindIndex(request => request.RequestId == update.RequestId);
                if (index < 0)
                {
                    return Results.Json(new { message = "No such request." }, statusCode: StatusCodes.Status404NotFound);
                }

                session.Requests[index] = session.Requests[index] with { Status = update.Status ?? "new" };
                return Results.NoContent();
            }
        });

        // The host's live channel: one text message for each new request, until the host leaves.
        app.Map("/api/request-live", async (HttpContext context, string sessionId) =>
        {
            if (FindHostSession(sessions, context, sessionId) is not { } session || !context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            session.Listeners[socket] = true;
            try
            {
                var buffer = new byte[1024];
                while (socket.State == WebSocketState.Open &&
                       (await socket.ReceiveAsync(buffer, context.RequestAborted)).MessageType != WebSocketMessageType.Close)
                {
                }
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
            {
            }
            finally
            {
                session.Listeners.TryRemove(socket, out _);
            }
        });

        app.MapGet("/r/{code}", (string code) => FindByCode(sessions, code) is { } session
            ? Results.Content(SingerPage(session), "text/html; charset=utf-8")
            : Results.NotFound());

        // A singer's form post files the request and tells the host's live channels.
        app.MapPost("/r/{code}", async (string code, HttpRequest httpRequest) =>
        {
            if (FindByCode(sessions, code) is not { } session)
            {
                return Results.NotFound();
            }

            var form = await httpRequest.ReadFormAsync();
            var name = form["name"].ToString().Trim();
            var title = form["title"].ToString().Trim();
            if (name.Length == 0 || title.Length == 0)
            {
                return Results.Json(new { message = "A name and a song title are needed." }, statusCode: StatusCodes.Status400BadRequest);
            }

            var request = new SingerRequest(
                Guid.NewGuid().ToString("N"),
                name,
                form["artist"].ToString().Trim(),
                title,
                "new",
                int.TryParse(form["keyChange"], out var keyChange) ? keyChange : 0,
                int.TryParse(form["tempoChangePercent"], out var tempo) ? tempo : 0,
                DateTimeOffset.UtcNow);
            lock (session.Requests)
            {
                session.Requests.Add(request);
            }

            foreach (var listener in session.Listeners.Keys)
            {
                try
                {
                    await listener.SendAsync(RequestCreatedMessage, WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None);
                }
                catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException)
                {
                }
            }

            return Results.Content("<p>Your request was sent.</p>", "text/html; charset=utf-8");
        });

        return app;
    }

    /// <summary>An open session whose host token the request carries as a Bearer header.</summary>
    private static Session? FindHostSession(ConcurrentDictionary<string, Session> sessions, HttpContext context, string? sessionId)
    {
        return sessionId is not null &&
               sessions.TryGetValue(sessionId, out var session) &&
               session.ExpiresUtc > DateTimeOffset.UtcNow &&
               context.Request.Headers.Authorization.ToString() == $"Bearer {session.HostToken}"
            ? session
            : null;
    }

    private static Session? FindByCode(ConcurrentDictionary<string, Session> sessions, string code) =>
        sessions.Values.FirstOrDefault(session => session.Code == code && session.ExpiresUtc > DateTimeOffset.UtcNow);

    private static IResult Refused() =>
        Results.Json(new { message = "Unknown session or wrong host token." }, statusCode: StatusCodes.Status403Forbidden);

    private static string SingerPage(Session session) => $"""
        <!DOCTYPE html>
        <html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1"><title>Song request</title></head>
        <body>
        <h2>Request a song from {WebUtility.HtmlEncode(session.DjName)}</h2>
        <form method="post">
        <p><input name="name" placeholder="Your name" required></p>
        <p><input name="artist" placeholder="Artist"></p>
        <p><input name="title" placeholder="Song title" required></p>
        <p><button type="submit">Send request</button></p>
        </form>
        </body></html>
        """;

    private sealed record Session(string Id, string Code, string HostToken, string DjName, DateTimeOffset CreatedUtc, DateTimeOffset ExpiresUtc)
    {
        public List<SingerRequest> Requests { get; } = [];
        public ConcurrentDictionary<WebSocket, bool> Listeners { get; } = new();
    }

    private sealed record SingerRequest(
        string RequestId,
        string RequesterName,
        string Artist,
        string SongTitle,
        string Status,
        int KeyChange,
        int TempoChangePercent,
        DateTimeOffset SubmittedUtc);

    private sealed record CreateSessionRequest(string? DjName, string? VenueName, string? CurrentEvent, int DurationHours);

    private sealed record StatusUpdate(string? SessionId, string? RequestId, string? Status);
}
