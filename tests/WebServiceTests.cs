using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using OnlineRequestStandIn;
using Xunit;
using ZalsaTia.Professional.Models;
using ZalsaTia.Professional.Services;

namespace ZalsaTia.Professional.Tests;

public sealed class WebServiceTests
{
    [Fact]
    public async Task UpdateCheckComparesTheManifestVersionAndNeverThrows()
    {
        const string Manifest = """{"latestVersion":"2.1.0","downloadPageUrl":"https://downloads.example/","releaseNotesUrl":"https://downloads.example/notes","isMandatory":true}""";
        // Only the manifest path returns valid JSON, so any other URI exercises the case of an
        // unreadable manifest.
        var (server, baseUri) = await TestAppData.ServeAsync(context =>
            context.Response.WriteAsync(context.Request.Path == "/latest.json" ? Manifest : "not json"));
        var manifestUri = new Uri(baseUri, "latest.json");

        var newer = await new UpdateService(null, manifestUri, new Version(2, 0, 5)).CheckForUpdatesAsync();
        Assert.Equal((UpdateCheckStatus.UpdateAvailable, "2.1.0", "2.0.5", true), (newer.Status, newer.LatestVersion, newer.CurrentVersion, newer.IsMandatory));
        Assert.Equal(new Uri("https://downloads.example/notes"), newer.ReleaseNotesUri);
        Assert.Equal(UpdateCheckStatus.UpToDate, (await new UpdateService(null, manifestUri, new Version(2, 1, 0)).CheckForUpdatesAsync()).Status);
        Assert.Equal("2.0.5.0", (await new UpdateService(null, manifestUri, null).CheckForUpdatesAsync()).CurrentVersion);
        Assert.Equal(UpdateCheckStatus.Unavailable, (await new UpdateService(null, new Uri(baseUri, "broken.json"), null).CheckForUpdatesAsync()).Status);

        await server.DisposeAsync();
        // Once the server is gone, the check still returns Unavailable instead of throwing.
        Assert.Equal(UpdateCheckStatus.Unavailable, (await new UpdateService(null, manifestUri, null).CheckForUpdatesAsync()).Status);
    }

    [Fact]
    public async Task YouTubeSearchReadsVideosFromTheResultsPage()
    {
        // The page holds a channel entry that must be skipped and two videos. The first video has
        // its title split into runs, a byline, a length in hours and two thumbnails.
        const string Page = """
            <html><script>var ytInitialData = {"contents":[
              {"channelRenderer":{"title":{"simpleText":"A channel"}}},
              {"videoRenderer":{"videoId":"abcdefghijk","title":{"runs":[{"text":"ABBA  - "},{"text":"Waterloo (Karaoke)"}]},
                "longBylineText":{"runs":[{"text":"Sing King"}]},"lengthText":{"simpleText":"1:02:03"},
                "thumbnail":{"thumbnails":[{"url":"small.jpg"},{"url":"large.jpg"}]}}},
              {"videoRenderer":{"videoId":"bcdefghijkl","title":{"simpleText":"Second"}}}]};</script>
            <script>var other = {};</script></html>
            """;
        var (server, baseUri) = await TestAppData.ServeAsync(context =>
            context.Request.Query["search_query"] == "abba karaoke"
                ? context.Response.WriteAsync(Page)
                : context.Response.WriteAsync("<html>nothing here</html>"));
        await using var _ = server;
        var service = new YouTubeHtmlSearchService(null, new Uri(baseUri, "results"));

        var video = Assert.Single(await service.SearchVideosAsync("abba karaoke", maxResults: 1));
        // The runs are joined and the double space collapsed, the last thumbnail is taken, and
        // 1:02:03 becomes 3600 + 120 + 3 = 3723 seconds.
        Assert.Equal(("abcdefghijk", "ABBA - Waterloo (Karaoke)", "Sing King", "large.jpg", 3723d), (video.VideoId, video.Title, video.ChannelTitle, video.ThumbnailUrl, video.DurationSeconds));
        Assert.Equal(2, (await service.SearchVideosAsync("abba karaoke", maxResults: 20)).Count);
        // A page without the results data is refused as bad data rather than read as no results.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.SearchVideosAsync("other", maxResults: 20));

        // The double-encoded ampersand decodes to a single one, the no-break space merges with the
        // space after it, and the ends are trimmed. A second pass changes nothing.
        var once = YouTubeHtmlSearchService.NormalizeText("  Rock &amp;amp; Roll\u00a0 &lt;Live&gt; ");
        Assert.Equal("Rock & Roll <Live>", once);
        Assert.Equal(once, YouTubeHtmlSearchService.NormalizeText(once));
    }

    /// <summary>
    /// Only https pages on the www or m host under the account path count; a sign-in page whose
    /// continue parameter holds such a URL does not.
    /// </summary>
    [Theory]
    [InlineData("https://www.youtube.com/account", true)]
    [InlineData("https://m.youtube.com/account_notifications", true)]
    [InlineData("https://accounts.google.com/ServiceLogin?continue=https://www.youtube.com/account", false)]
    [InlineData("http://www.youtube.com/account", false)]
    [InlineData("https://www.youtube.com/", false)]
    [InlineData("", false)]
    public void SignedInOnlyOnAYouTubeAccountPage(string url, bool signedIn)
    {
        Assert.Equal(signedIn, YouTubeSessionService.IsSignedInUrl(url));
    }

    /// <summary>
    /// Input is trimmed and matched to a known label without regard to case; anything else,
    /// including null, falls back to Top Center.
    /// </summary>
    [Theory]
    [InlineData(" bottom right ", "Bottom Right")]
    [InlineData("CENTER SCREEN", "Center screen")]
    [InlineData("Middle", "Top Center")]
    [InlineData(null, "Top Center")]
    public void QrCodePositionsAreNormalized(string? position, string expected)
    {
        Assert.Equal(expected, QrCodeOverlayPositionService.Normalize(position));
    }

    [Fact]
    public async Task OnlineRequestsFlowFromASingerToTheHostThroughTheStandIn()
    {
        await using var standIn = RequestServiceStandIn.Create(["--urls", "http://127.0.0.1:0"]);
        await standIn.StartAsync();
        var client = new OnlineRequestService();
        var baseUrl = standIn.Urls.First() + "/";
        var settings = new OnlineRequestSettings { ServiceBaseUrl = baseUrl, DjName = "DJ Ann", SessionDurationHours = 2 };

        var session = await client.CreateSessionAsync(settings);
        Assert.StartsWith(baseUrl + "r/", session.ResponderUrl);
        (settings.Enabled, settings.SessionId, settings.HostToken, settings.ResponderUrl) = (true, session.SessionId, session.HostToken, session.ResponderUrl);

        var connected = new TaskCompletionSource();
        var notified = new TaskCompletionSource();
        using var listening = new CancellationTokenSource();
        var listener = client.ListenForNotificationsAsync(
            settings,
            () => { notified.TrySetResult(); return Task.CompletedTask; },
            isConnected => { if (isConnected) { connected.TrySetResult(); } return Task.CompletedTask; },
            listening.Token);
        // The singer posts only after the listener reports it is connected, so the notification
        // cannot be sent before anyone is listening.
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));

        using var singer = new HttpClient();
        var filed = await singer.PostAsync(session.ResponderUrl, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["name"] = "Bob",
            ["artist"] = "ABBA",
            ["title"] = "Waterloo"
        }));
        filed.EnsureSuccessStatusCode();
        await notified.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var request = Assert.Single(await client.ListRequestsAsync(settings));
        Assert.Equal(("Bob", "ABBA - Waterloo", "new"), (request.RequesterName, request.TrackDisplay, request.Status));
        // Requests are listed only when submitted after LastSyncUtc, so setting it to this
        // request's time hides the request; clearing it shows the request again with its new
        // status.
        settings.LastSyncUtc = request.SubmittedUtc;
        Assert.Empty(await client.ListRequestsAsync(settings));

        await client.UpdateRequestStatusAsync(settings, request.RequestId, "queued");
        settings.LastSyncUtc = null;
        Assert.Equal("queued", Assert.Single(await client.ListRequestsAsync(settings)).Status);

        await client.CloseSessionAsync(settings);
        // After the session is closed, listing is refused, and cancelling the token ends the
        // listener with a cancellation exception.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.ListRequestsAsync(settings));
        listening.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => listener);

        string? posted = null;
        var (recorder, recorderUri) = await TestAppData.ServeAsync(async context =>
        {
            posted = await new StreamReader(context.Request.Body).ReadToEndAsync();
            await context.Response.WriteAsync("""{"sessionId":"s","sessionCode":"c","hostToken":"t","responderUrl":"u"}""");
        });
        await using (recorder)
        {
            // The recorder captures the body that creating a session posts. A null DJ name is sent
            // as a default name, and the venue name is trimmed.
            await client.CreateSessionAsync(new OnlineRequestSettings { ServiceBaseUrl = recorderUri.ToString(), DjName = null!, VenueName = " The Crown " });
        }

        // The check relies on these fields being serialized next to each other in this order.
        Assert.Contains("\"djName\":\"ZalsaTia Professional\",\"venueName\":\"The Crown\",\"currentEvent\":\"\",", posted);
    }

    [Fact]
    public void AnOnlineSessionIsClearedOnlyOnceItHasExpired()
    {
        var settings = new AppSettings
        {
            PlaybackBackgroundImagePath = "/tmp/poster.png",
            OnlineRequests =
            {
                Enabled = true,
                SessionId = "s1",
                DjName = "DJ Ann",
                ExpiresUtc = DateTimeOffset.UtcNow.AddHours(1),
                PreviousPlaybackBackgroundImagePath = "/tmp/stage.png"
            }
        };
        var cleanup = new OnlineRequestSessionCleanupService();

        // The expiry is an hour away, so nothing is cleared. Two hours ahead, the session id and
        // the enabled flag are cleared, the DJ name is kept, and the saved background image is
        // restored.
        Assert.False(cleanup.ClearIfExpired(settings));
        Assert.True(cleanup.ClearIfExpired(settings, DateTimeOffset.UtcNow.AddHours(2)));
        Assert.Equal(("", false, "DJ Ann"), (settings.OnlineRequests.SessionId, settings.OnlineRequests.Enabled, settings.OnlineRequests.DjName));
        Assert.Equal("/tmp/stage.png", settings.PlaybackBackgroundImagePath);
    }

    [Fact]
    public async Task WebRemotePairsByPinServesStateRunsCommandsAndClosesAtExpiry()
    {
        var clock = new ManualClock(DateTimeOffset.UtcNow);
        var service = new WebRemoteService(clock);
        var received = new List<string>();
        // The command handler accepts only play-entry, and the search handler returns one track
        // titled with the query.
        var details = await service.EnableAsync(
            TimeSpan.FromHours(2),
            command =>
            {
                received.Add(command.Command + ":" + command.EntryId);
                return Task.FromResult(command.Command == "play-entry");
            },
            query => Task.FromResult<IReadOnlyList<WebRemoteService.RemoteTrack>>([new("t1", "ABBA", query)]),
            IPAddress.Loopback);
        using var phone = new HttpClient { BaseAddress = new Uri(details.RemoteUrl) };

        Assert.Matches("^[0-9]{6}$", details.Pin);
        Assert.Contains("ZalsaTia Remote", await phone.GetStringAsync("/"));
        // Before pairing, state is forbidden and a wrong PIN is refused. Pairing with the right
        // PIN returns a token, which is sent as a bearer header from then on.
        Assert.Equal(HttpStatusCode.Forbidden, (await phone.GetAsync("api/state")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await phone.PostAsJsonAsync("api/pair", new { pin = "x" + details.Pin })).StatusCode);
        var paired = await (await phone.PostAsJsonAsync("api/pair", new { pin = details.Pin })).Content.ReadFromJsonAsync<JsonElement>();
        phone.DefaultRequestHeaders.Authorization = new("Bearer", paired.GetProperty("token").GetString());

        service.PublishState(new WebRemoteService.RemoteState([new("e1", "ANN", "Waterloo", false, false)], "e1", true, 80, ["Ann"]));
        var state = await phone.GetFromJsonAsync<JsonElement>("api/state");
        Assert.Equal(("e1", 80), (state.GetProperty("queue")[0].GetProperty("entryId").GetString(), state.GetProperty("volume").GetInt32()));
        var track = (await phone.GetFromJsonAsync<JsonElement>("api/search?q=Waterloo"))[0];
        Assert.Equal(("t1", "Waterloo"), (track.GetProperty("trackId").GetString(), track.GetProperty("title").GetString()));

        Assert.Equal(HttpStatusCode.OK, (await phone.PostAsJsonAsync("api/command", new { command = "play-entry", entryId = "e1" })).StatusCode);
        // A command the handler turns down gives 409 Conflict; the handler still received it, with
        // no entry id.
        Assert.Equal(HttpStatusCode.Conflict, (await phone.PostAsJsonAsync("api/command", new { command = "next" })).StatusCode);
        Assert.Equal(["play-entry:e1", "next:"], received);

        // Moving the clock past the two-hour lifetime makes the token invalid, and the refused
        // command never reaches the handler, as the count of 2 shows.
        clock.Now += TimeSpan.FromHours(3);
        Assert.Equal(HttpStatusCode.Forbidden, (await phone.GetAsync("api/state")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await phone.PostAsJsonAsync("api/command", new { command = "play-entry", entryId = "e1" })).StatusCode);
        Assert.Equal(2, received.Count);
        await service.DisableAsync();
    }

    private sealed class ManualClock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;

        public override DateTimeOffset GetUtcNow() => Now;
    }
}
