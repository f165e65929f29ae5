using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ZalsaTia.Professional.Services;

/// <summary>
/// The phone remote: a small Kestrel server on the computer's network address, open for a chosen
/// time. A phone opens the page, pairs with the PIN shown on screen and then reads the queue
/// state, searches the library and sends commands. The program publishes its state here and
/// answers searches and commands through the delegates given to EnableAsync. Once the time is up,
/// or after DisableAsync, every request is refused.
/// </summary>
public sealed class WebRemoteService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly TimeProvider _timeProvider;
    private readonly ConcurrentDictionary<string, bool> _deviceTokens = new(StringComparer.Ordinal);
    private WebApplication? _server;
    private RemoteAccessDetails? _details;
    private Func<RemoteCommand, Task<bool>>? _executeCommand;
    private Func<string, Task<IReadOnlyList<RemoteTrack>>>? _searchLibrary;
    private string _stateJson = "{}";

    /// <summary>
    /// The clock decides when access ends; null means the system clock.
    /// </summary>
    public WebRemoteService(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>One of the 13 commands the program runs, with what that command needs.</summary>
    public sealed record RemoteCommand(string Command, int? Volume, string? EntryId, string? Singer, string? TrackId);

    public sealed record RemoteAccessDetails(string RemoteUrl, string Pin, DateTimeOffset ExpiresUtc);

    /// <summary>A library search result; the track id is what "add-song" sends back.</summary>
    public sealed record RemoteTrack(string TrackId, string Artist, string Title);

    public sealed record RemoteQueueEntry(string EntryId, string Singer, string Title, bool HasBeenPlayed, bool IsRequest);

    public sealed record RemoteState(IReadOnlyList<RemoteQueueEntry> Queue, string? PlayingEntryId, bool IsPlaying, int Volume, IReadOnlyList<string> Singers);

    /// <summary>
    /// Starts the server for the given time with a new PIN; a running one is stopped first and its
    /// paired phones must pair again. Without an address the computer's network address is used.
    /// </summary>
    public async Task<RemoteAccessDetails> EnableAsync(
        TimeSpan duration,
        Func<RemoteCommand, Task<bool>> executeCommand,
        Func<string, Task<IReadOnlyList<RemoteTrack>>> searchLibrary,
        IPAddress? address = null)
    {
        await DisableAsync();
        var bindAddress = address ?? FindNetworkAddress()
            ?? throw new InvalidOperationException("No network connection was found. Connect this computer to the network the phones use.");

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 takes any free port; the address shown to the phone carries it.
        builder.WebHost.UseKestrel(options => options.Listen(bindAddress, 0));
        var server = builder.Build();
        MapEndpoints(server);
        await server.StartAsync();

        var port = new Uri(server.Urls.First()).Port;
        _executeCommand = executeCommand;
        _searchLibrary = searchLibrary;
        _details = new RemoteAccessDetails(
            $"http://{bindAddress}:{port}/",
            RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6"),
            _timeProvider.GetUtcNow() + duration);
        _server = server;
        return _details;
    }

    public async Task DisableAsync()
    {
        var server = _server;
        _server = null;
        _details = null;
        _deviceTokens.Clear();
        if (server is not null)
        {
            await server.StopAsync();
            await server.DisposeAsync();
        }
    }

    /// <summary>The state paired phones read next; safe to call from any thread.</summary>
    public void PublishState(RemoteState state)
    {
        Volatile.Write(ref _stateJson, JsonSerializer.Serialize(state, JsonOptions));
    }

    private bool IsOpen => _details is { } details && _timeProvider.GetUtcNow() < details.ExpiresUtc;

    private void MapEndpoints(WebApplication server)
    {
        server.MapGet("/", () => IsOpen ? Results.Content(PhonePage.Value, "text/html; charset=utf-8") : Results.StatusCode(StatusCodes.Status403Forbidden));

        server.MapPost("/api/pair", (PairRequest request) =>
        {
            if (!IsOpen || !string.Equals(request.Pin?.Trim(), _details?.Pin, StringComparison.Ordinal))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _deviceTokens[token] = true;
            return Results.Json(new { token }, JsonOptions);
        });

        server.MapGet("/api/state", (HttpContext context) => IsPaired(context)
            ? Results.Content(Volatile.Read(ref _stateJson), "application/json")
            : Results.StatusCode(StatusCodes.Status403Forbidden));

        server.MapGet("/api/search", async (HttpContext context, string? q) => IsPaired(context) && _searchLibrary is { } search
            ? Results.Json(await search(q ?? string.Empty), JsonOptions)
            : Results.StatusCode(StatusCodes.Status403Forbidden));

        // A refused command (unknown, stale or out of range) answers 409, so the phone can say so.
        server.MapPost("/api/command", async (HttpContext context, RemoteCommand command) =>
        {
            if (!IsPaired(context) || _executeCommand is not { } execute)
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            return await execute(command) ? Results.Ok() : Results.StatusCode(StatusCodes.Status409Conflict);
        });
    }

    /// <summary>A phone is paired when it sends a token the PIN gave it, while access lasts.</summary>
    private bool IsPaired(HttpContext context)
    {
        var authorization = context.Request.Headers.Authorization.ToString();
        return IsOpen &&
               authorization.StartsWith("Bearer ", StringComparison.Ordinal) &&
               _deviceTokens.ContainsKey(authorization["Bearer ".Length..]);
    }

    /// <summary>
    /// The IPv4 address of a working network connection, preferring one with a gateway, which is
    /// the network the phones share.
    /// </summary>
    private static IPAddress? FindNetworkAddress()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(adapter => adapter.GetIPProperties())
            .OrderByDescending(properties => properties.GatewayAddresses.Count > 0)
            .SelectMany(properties => properties.UnicastAddresses)
            .Select(unicast => unicast.Address)
            .FirstOrDefault(candidate => candidate.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(candidate));
    }

    private static readonly Lazy<string> PhonePage = new(() =>
    {
        using var stream = typeof(WebRemoteService).Assembly.GetManifestResourceStream("WebRemotePage.html")
            ?? throw new InvalidOperationException("The web remote page is missing from the program.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    });

    private sealed record PairRequest(string? Pin);
}
