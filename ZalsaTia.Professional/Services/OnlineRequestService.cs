/*
 * Client for the online request web service: it creates and closes a session, fetches singer
 * requests newer than the last sync, updates a request's status, and listens on a WebSocket for
 * new-request notices. Every HTTP call goes through one shared HttpClient with redirects off and a
 * 20-second timeout. Host calls carry the session's host token as a bearer header. URIs come from
 * the settings' base URL or a built-in default, and a non-success response becomes an
 * InvalidOperationException with the service's own message when it sends one. The listener only
 * reports that requests exist; the caller then fetches them with ListRequestsAsync.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalsaTia.Professional.Models;

namespace ZalsaTia.Professional.Services
{
    public sealed class OnlineRequestService
    {
        /// <summary>
        /// Because redirects are off, a 3xx response is not followed. It counts as a non-success
        /// status and throws in EnsureSuccessAsync.
        /// </summary>
        private static readonly HttpClient HttpClient = new(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        /// <summary>
        /// Case-insensitive matching lets camelCase JSON from the service fill the PascalCase
        /// properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        public async Task<OnlineRequestSession> CreateSessionAsync(
            OnlineRequestSettings settings,
            string? licenseKey = null,
            CancellationToken cancellationToken = default)
        {
            var uri = BuildUri(settings, "/api/request-sessions");
            // When a license key is supplied, the URI must use https on the default port at the
            // built-in service host. Any other base, such as plain http or an explicit non-default
            // port, throws before the key is sent.
            if (!string.IsNullOrWhiteSpace(licenseKey)
                && (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                    || !uri.Host.Equals("karaoke-requests.example", StringComparison.OrdinalIgnoreCase)
                    || !uri.IsDefaultPort))
            {
                throw new InvalidOperationException("A licensed request session requires the official ZalsaTia service.");
            }

            // A blank DJ name is sent as the product name. The settings hold no event, so the
            // current event is sent empty.
            using var response = await HttpClient.PostAsJsonAsync(uri, new
            {
                djName = string.IsNullOrWhiteSpace(settings.DjName) ? "ZalsaTia Professional" : settings.DjName.Trim(),
                venueName = settings.VenueName?.Trim(),
                currentEvent = string.Empty,
                durationHours = settings.SessionDurationHours,
                licenseKey
            }, cancellationToken);
            return await ReadResponseAsync<OnlineRequestSession>(response, cancellationToken);
        }

        public async Task CloseSessionAsync(OnlineRequestSettings settings, CancellationToken cancellationToken = default)
        {
            // With no session id or no host token there is nothing to close, so the call returns
            // without a request.
            if (string.IsNullOrWhiteSpace(settings.SessionId) || string.IsNullOrWhiteSpace(settings.HostToken))
            {
                return;
            }

            using var request = CreateHostRequest(
                HttpMethod.Delete,
                BuildUri(settings, $"/api/request-sessions?sessionId={Uri.EscapeDataString(settings.SessionId)}"),
                settings.HostToken);
            using var response = await HttpClient.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
        }

        public async Task<IReadOnlyList<OnlineSingerRequest>> ListRequestsAsync(
            OnlineRequestSettings settings,
            CancellationToken cancellationToken = default)
        {
            // The sync time is sent in the ISO 8601 round-trip format. With no previous sync, the
            // Unix epoch is sent so that every request in the session comes back.
            var after = settings.LastSyncUtc?.ToUniversalTime().ToString("O") ?? "1970-01-01T00:00:00.000Z";
            // SessionId must be set here, because Uri.EscapeDataString throws
            // ArgumentNullException on null.
            var uri = BuildUri(settings, $"/api/singer-requests?sessionId={Uri.EscapeDataString(settings.SessionId)}&after={Uri.EscapeDataString(after)}");
            using var request = CreateHostRequest(HttpMethod.Get, uri, settings.HostToken);
            using var response = await HttpClient.SendAsync(request, cancellationToken);
            var result = await ReadResponseAsync<OnlineRequestListResponse>(response, cancellationToken);
            return result.Requests;
        }

        public async Task UpdateRequestStatusAsync(
            OnlineRequestSettings settings,
            string requestId,
            string status,
            CancellationToken cancellationToken = default)
        {
            // Missing session state or a blank request id makes this a silent no-op, not an error.
            if (!settings.HasActiveSession || string.IsNullOrWhiteSpace(requestId))
            {
                return;
            }

            using var request = CreateHostRequest(
                HttpMethod.Patch,
                BuildUri(settings, "/api/singer-requests"),
                settings.HostToken);
            // The status string goes to the service as given; no check is made here on which
            // values are allowed.
            request.Content = JsonContent.Create(new
            {
                sessionId = settings.SessionId,
                requestId,
                status
            });
            using var response = await HttpClient.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
        }

        /// <summary>
        /// If ConnectAsync throws, the state callback never runs. Once connected, true is reported,
        /// and false is always reported in the finally block, whether the loop ends by
        /// cancellation, a close frame, a socket that is no longer open, or an exception.
        /// </summary>
        public async Task ListenForNotificationsAsync(
            OnlineRequestSettings settings,
            Func<Task> onRequestAvailable,
            Func<bool, Task> onConnectionStateChanged,
            CancellationToken cancellationToken)
        {
            using var webSocket = new ClientWebSocket();
            // The WebSocket handshake has no HttpRequestMessage, so the bearer token is set as a
            // raw header on the socket options.
            webSocket.Options.SetRequestHeader("Authorization", $"Bearer {settings.HostToken}");
            await webSocket.ConnectAsync(BuildWebSocketUri(settings), cancellationToken);
            await onConnectionStateChanged(true);

            try
            {
                // A text message can arrive in several frames. Each frame is appended to
                // messageBuffer, and the message is decoded only at EndOfMessage; a 6000-byte
                // message arrives as 4096 + 1904 bytes and is parsed once.
                var buffer = new byte[4096];
                using var messageBuffer = new MemoryStream();
                while (!cancellationToken.IsCancellationRequested && webSocket.State == WebSocketState.Open)
                {
                    var result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }

                    // Binary frames are skipped and never reach the text buffer.
                    if (result.MessageType != WebSocketMessageType.Text)
                    {
                        continue;
                    }

                    messageBuffer.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }

                    // GetBuffer avoids a copy, but its array can be larger than the data, so the
                    // stream's Length limits the decode to the written bytes.
                    var message = Encoding.UTF8.GetString(messageBuffer.GetBuffer(), 0, (int)messageBuffer.Length);
                    // Resetting the length empties the buffer for the next message and keeps its
                    // capacity.
                    messageBuffer.SetLength(0);
                    // Malformed JSON throws JsonException out of the loop, which ends listening
                    // through the finally block.
                    var notification = JsonSerializer.Deserialize<OnlineRequestNotification>(message, JsonOptions);
                    // Only a "request-created" notice, in any letter case, triggers the callback;
                    // other types are read and ignored.
                    if (string.Equals(notification?.Type, "request-created", StringComparison.OrdinalIgnoreCase))
                    {
                        await onRequestAvailable();
                    }
                }
            }
            finally
            {
                await onConnectionStateChanged(false);
                // Abort drops the socket at once, without a close handshake.
                webSocket.Abort();
            }
        }

        private static HttpRequestMessage CreateHostRequest(HttpMethod method, Uri uri, string hostToken)
            => new(method, uri)
            {
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", hostToken) }
            };

        private static Uri BuildUri(OnlineRequestSettings settings, string pathAndQuery)
        {
            // Trailing slashes are trimmed because every path passed in starts with "/", so a base
            // ending in "/" does not produce "//api".
            var baseUrl = string.IsNullOrWhiteSpace(settings.ServiceBaseUrl)
                ? "https://karaoke-requests.example"
                : settings.ServiceBaseUrl.Trim().TrimEnd('/');
            // A base URL without a scheme fails here with UriFormatException.
            return new Uri($"{baseUrl}{pathAndQuery}", UriKind.Absolute);
        }

        private static Uri BuildWebSocketUri(OnlineRequestSettings settings)
        {
            var baseUri = BuildUri(settings, $"/api/request-live?sessionId={Uri.EscapeDataString(settings.SessionId)}");
            // The https scheme becomes wss and anything else becomes ws. Port -1 drops a default
            // port, so the default port of the new scheme applies; an explicit port is kept.
            var builder = new UriBuilder(baseUri)
            {
                Scheme = baseUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? "wss" : "ws",
                Port = baseUri.IsDefaultPort ? -1 : baseUri.Port
            };
            return builder.Uri;
        }

        /// <summary>
        /// A failed status throws through EnsureSuccessAsync. A successful response whose JSON body
        /// is the literal null throws InvalidOperationException instead of returning null.
        /// </summary>
        private static async Task<T> ReadResponseAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            if (!response.IsSuccessStatusCode)
            {
                await EnsureSuccessAsync(response, cancellationToken);
            }

            return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken)
                ?? throw new InvalidOperationException("The online request service returned an empty response.");
        }

        private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            // The status code starts out as the message, for example "HTTP 404", and is replaced
            // only by a non-blank service message.
            var message = $"Online request service returned HTTP {(int)response.StatusCode}.";
            // An empty or non-JSON error body, or any other read failure, is swallowed so that the
            // status-code message is still thrown.
            try
            {
                var error = await response.Content.ReadFromJsonAsync<ServiceError>(JsonOptions, cancellationToken);
                if (!string.IsNullOrWhiteSpace(error?.Message))
                {
                    message = error.Message;
                }
            }
            catch
            {
            }

            throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Error body shape; only its message field is read.
        /// </summary>
        private sealed class ServiceError
        {
            public string Message { get; init; } = string.Empty;
        }

        /// <summary>
        /// Wraps the "requests" array; an absent array deserializes to an empty list.
        /// </summary>
        private sealed class OnlineRequestListResponse
        {
            [JsonPropertyName("requests")]
            public List<OnlineSingerRequest> Requests { get; init; } = [];
        }

        /// <summary>
        /// Only the "type" of a live notice is read; the notice carries no request data used here.
        /// </summary>
        private sealed class OnlineRequestNotification
        {
            [JsonPropertyName("type")]
            public string Type { get; init; } = string.Empty;
        }
    }

    /// <summary>
    /// Session data returned by CreateSessionAsync. The first four properties are required, so
    /// System.Text.Json rejects a response that lacks any of them.
    /// </summary>
    public sealed class OnlineRequestSession
    {
        public required string SessionId { get; init; }
        public required string SessionCode { get; init; }
        public required string HostToken { get; init; }
        public required string ResponderUrl { get; init; }
        public bool Permanent { get; init; }
        public DateTimeOffset CreatedUtc { get; init; }
        public DateTimeOffset ExpiresUtc { get; init; }
    }
}
