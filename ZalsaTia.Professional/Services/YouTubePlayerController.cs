using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using NAudio.Wave;

namespace ZalsaTia.Professional.Services;

/// <summary>
/// Plays YouTube videos in a WebView2 through Assets/youtube-player.html, which hosts the IFrame
/// player. The page is served from a virtual https host, because the player refuses pages without
/// a web origin. All calls are made on the UI thread.
/// </summary>
public sealed class YouTubePlayerController : IDisposable
{
    private const string PlayerHostName = "youtube-player.example";

    private readonly WebView2 _webView;
    private readonly bool _allowFullscreenToggle;
    private readonly bool _captureAudioForMeter;
    private readonly TaskCompletionSource _playerReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task? _initialization;
    private WasapiLoopbackCapture? _loopbackCapture;
    private PeakMeterWaveProvider? _loopbackMeter;
    private bool _disposed;

    /// <summary>
    /// The shared profile is set here, before anything creates the browser, so the sign-in made in
    /// YouTubeSignInWindow applies to this player too.
    /// </summary>
    public YouTubePlayerController(WebView2 webView, bool allowFullscreenToggle = false, bool captureAudioForMeter = false)
    {
        _webView = webView;
        _allowFullscreenToggle = allowFullscreenToggle;
        _captureAudioForMeter = captureAudioForMeter;
        Directory.CreateDirectory(AppPaths.WebView2UserDataFolderPath);
        _webView.CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = AppPaths.WebView2UserDataFolderPath
        };
    }

    /// <summary>Raised when a video plays to its end.</summary>
    public event EventHandler? PlaybackEnded;

    public bool IsPlaying { get; private set; }
    public TimeSpan Position { get; private set; }
    public TimeSpan Duration { get; private set; }

    public async Task LoadVideoAsync(string videoId, bool autoplay)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _initialization ??= InitializeAsync();
        await _initialization;
        Position = TimeSpan.Zero;
        Duration = TimeSpan.Zero;
        Post(new { command = "load", videoId, autoplay });
        StartLoopbackCapture();
    }

    public void Play() => Post(new { command = "play" });

    public void Pause() => Post(new { command = "pause" });

    public void Seek(TimeSpan position) => Post(new { command = "seek", seconds = Math.Max(0, position.TotalSeconds) });

    /// <summary>0 mutes the player.</summary>
    public void SetVolume(int volumePercent) => Post(new { command = "volume", value = Math.Clamp(volumePercent, 0, 100) });

    /// <summary>Stops the video and forgets its position; the player stays ready for another load.</summary>
    public void Reset()
    {
        Post(new { command = "stop" });
        IsPlaying = false;
        Position = TimeSpan.Zero;
        Duration = TimeSpan.Zero;
        StopLoopbackCapture();
    }

    /// <summary>
    /// The page cannot read the audio of YouTube's frame, so with captureAudioForMeter the
    /// computer's output is metered while a video is loaded. Otherwise this is always silent.
    /// </summary>
    public StereoPeakLevel GetAndResetPeakLevel() => _loopbackMeter?.GetAndResetPeakLevel() ?? StereoPeakLevel.Silent;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        StopLoopbackCapture();
        if (_webView.CoreWebView2 is { } core)
        {
            core.WebMessageReceived -= CoreWebView2_WebMessageReceived;
        }
    }

    /// <summary>
    /// Completes when the page reports that the IFrame player is ready for commands.
    /// </summary>
    private async Task InitializeAsync()
    {
        await _webView.EnsureCoreWebView2Async();
        var core = _webView.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.SetVirtualHostNameToFolderMapping(PlayerHostName, AppPaths.AssetsFolderPath, CoreWebView2HostResourceAccessKind.Allow);
        core.WebMessageReceived += CoreWebView2_WebMessageReceived;
        var pageName = Path.GetFileName(AppPaths.YouTubePlayerPagePath);
        core.Navigate($"https://{PlayerHostName}/{pageName}?fs={(_allowFullscreenToggle ? 1 : 0)}");
        await _playerReady.Task;
    }

    /// <summary>
    /// Commands sent before the player is ready, or after disposal, are dropped.
    /// </summary>
    private void Post(object message)
    {
        if (!_disposed && _playerReady.Task.IsCompleted)
        {
            _webView.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message));
        }
    }

    private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        using var document = JsonDocument.Parse(e.WebMessageAsJson);
        var message = document.RootElement;
        switch (message.GetProperty("type").GetString())
        {
            case "ready":
                _playerReady.TrySetResult();
                break;
            case "state":
                IsPlaying = message.GetProperty("playing").GetBoolean();
                Position = TimeSpan.FromSeconds(message.GetProperty("position").GetDouble());
                Duration = TimeSpan.FromSeconds(message.GetProperty("duration").GetDouble());
                break;
            case "ended":
                IsPlaying = false;
                PlaybackEnded?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    /// <summary>
    /// Each captured block is passed through a PeakMeterWaveProvider, which keeps the peaks.
    /// </summary>
    private void StartLoopbackCapture()
    {
        if (!_captureAudioForMeter || _loopbackCapture is not null)
        {
            return;
        }

        var capture = new WasapiLoopbackCapture();
        var buffer = new BufferedWaveProvider(capture.WaveFormat) { DiscardOnBufferOverflow = true };
        var meter = new PeakMeterWaveProvider(buffer);
        var scratch = Array.Empty<byte>();
        capture.DataAvailable += (_, args) =>
        {
            buffer.AddSamples(args.Buffer, 0, args.BytesRecorded);
            if (scratch.Length < args.BytesRecorded)
            {
                scratch = new byte[args.BytesRecorded];
            }

            meter.Read(scratch, 0, args.BytesRecorded);
        };
        _loopbackCapture = capture;
        _loopbackMeter = meter;
        capture.StartRecording();
    }

    private void StopLoopbackCapture()
    {
        _loopbackCapture?.StopRecording();
        _loopbackCapture?.Dispose();
        _loopbackCapture = null;
        _loopbackMeter = null;
    }
}
