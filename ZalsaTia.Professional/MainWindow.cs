/*
 * Runs the host's main window: it queues karaoke media into a playlist, searches the library index
 * through a debounced popup, opens the settings, database, licence, update and YouTube dialogs,
 * and lets a web remote drive playback. Remote commands arrive on server threads, pass one at a
 * time through a semaphore and run on the UI thread, where they act through the same button
 * handlers and playlist helpers the host uses. Playlist entries and library tracks reach the
 * remote under ids kept in dictionaries, and most successful commands republish the whole queue. A
 * request entry is resolved by storing its singer, key and tempo before a file, library or YouTube
 * add, so the singer dialog starts with those values. Startup checks run once, on load or when
 * called later, after the constructor has loaded the settings and the playlist.
 */
using Microsoft.Win32;
using System.Collections.ObjectModel;
using ZalsaTia.Professional.Models;
using ZalsaTia.Professional.Services;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using ZalsaTia.Professional.Composition;
using ZalsaTia.Professional.Core.Display;

namespace ZalsaTia.Professional;

public partial class MainWindow : Window
{
    private readonly WebRemoteService _webRemoteService = new();
    /// <summary>
    /// Admits one holder at a time, so a remote command finishes, including its awaits, before the
    /// next one starts.
    /// </summary>
    private readonly SemaphoreSlim _remoteCommandGate = new(1, 1);
    /// <summary>
    /// Gives each queued entry the id the remote knows it by. Ids are created while publishing and
    /// dropped once their entry leaves the queue.
    /// </summary>
    private readonly Dictionary<PlaylistEntry, string> _remoteEntryIds = new();
    /// <summary>
    /// Maps ids produced by remote searches back to their tracks, so "add-song" only accepts tracks
    /// the remote has been shown. It grows with each search until the remote is disabled.
    /// </summary>
    private readonly Dictionary<string, LibraryTrack> _remoteLibraryTracks = new(StringComparer.Ordinal);
    /// <summary>
    /// Singers named from the remote, compared without regard to case. They are published alongside
    /// the known singers.
    /// </summary>
    private readonly HashSet<string> _remoteAddedSingers = new(StringComparer.CurrentCultureIgnoreCase);
    private bool _webRemoteEnabled;
    private WebRemoteService.RemoteAccessDetails? _webRemoteDetails;
    /// <summary>
    /// Set while a deferred publish is waiting in the dispatcher queue, so later deferred calls add
    /// nothing.
    /// </summary>
    private bool _remoteStatePublishPending;
    private readonly LibraryIndexService _libraryIndexService = new();
    private readonly PlaylistService _playlistService = new();
    private readonly SettingsService _settingsService = new();
    private readonly SingerNameStore _singerNameStore = new(null);
    private readonly YouTubeSessionService _youTubeSessionService = new();
    private readonly OnlineRequestService _onlineRequestService = new();
    private readonly OnlineRequestSessionCleanupService _onlineRequestSessionCleanupService = new();
    private readonly UpdateService _updateService = new(null, null, null);
    /// <summary>
    /// Lets at most two holders in at once.
    /// </summary>
    private readonly SemaphoreSlim _playlistDurationReadSemaphore = new(2, 2);
    private readonly ObservableCollection<PlaylistEntry> _playlistEntries = new();
    private readonly ObservableCollection<BackgroundMusicEntry> _backgroundMusicEntries = new();
    private readonly ObservableCollection<PlaybackDisplayOption> _playbackDisplays = new();
    private readonly ObservableCollection<LibraryTrack> _librarySearchResults = new();
    /// <summary>
    /// Compared without regard to case, so "anna" and "Anna" count as one name.
    /// </summary>
    private readonly HashSet<string> _storedSingerNames = new(StringComparer.CurrentCultureIgnoreCase);
    private AppSettings _settings = new();
    /// <summary>
    /// The four request-resolution fields hold the request being settled and the singer, key and
    /// tempo the singer dialog starts with. When no request is being settled they are empty or
    /// zero.
    /// </summary>
    private string _requestResolutionSingerName = string.Empty;
    private PlaylistEntry? _requestResolutionEntry;
    private int _requestResolutionKeyChange;
    private int _requestResolutionTempoChangePercent;
    private readonly IDisplayCatalog _displayCatalog = AppComposition.CreateDefault().DisplayCatalog;
    private readonly string? _startupMediaPath;
    private readonly bool _deferStartupChecks;
    private bool _startupCheckCompleted;
    private readonly DispatcherTimer _librarySearchDebounceTimer;
    private string _pendingLibrarySearchText = string.Empty;
    private WaveformData _karaokeWaveform = WaveformData.Empty;
    private WaveformData _backgroundWaveform = WaveformData.Empty;
    /// <summary>
    /// Stays true until the constructor has finished loading, so selection changes made while
    /// filling controls are not treated as choices the host made.
    /// </summary>
    private bool _isInitializing = true;

    private async Task<bool> ExecuteRemoteCommandOnUiAsync(WebRemoteService.RemoteCommand request)
    {
        // With no details the lifted comparison is false, so only the enabled flag decides. A
        // session past its expiry refuses every command even though the flag is still set.
        if (!_webRemoteEnabled || _webRemoteDetails?.ExpiresUtc <= DateTimeOffset.UtcNow)
        {
            return false;
        }

        switch (request.Command)
        {
            case "play":
                // Already playing counts as success, and the state is not republished.
                if (_isPlaybackActive)
                {
                    return true;
                }

                // Prefers the loaded entry, then an existing selection, then the first entry not
                // yet played. An empty queue, or one where every entry has been played, leaves
                // nothing selected and the command fails.
                if (_loadedPlaylistEntry != null)
                {
                    PlaylistDataGrid.SelectedItem = _loadedPlaylistEntry;
                }
                else if (PlaylistDataGrid.SelectedItem is not PlaylistEntry)
                {
                    PlaylistDataGrid.SelectedItem = _playlistEntries.FirstOrDefault(entry => !entry.HasBeenPlayed);
                }

                if (PlaylistDataGrid.SelectedItem is not PlaylistEntry)
                {
                    return false;
                }

                // With an entry selected and playback not active, the toggle starts playback of
                // that selection.
                await TogglePlayPauseAsync();
                break;
            case "pause":
                // Pausing while nothing plays is not a failure; it still republishes.
                if (!_isPlaybackActive)
                {
                    break;
                }

                if (_loadedPlaylistEntry != null)
                {
                    PlaylistDataGrid.SelectedItem = _loadedPlaylistEntry;
                }
                await TogglePlayPauseAsync();
                break;
            case "stop":
                StopButton_Click(this, new RoutedEventArgs());
                break;
            case "next":
            case "previous":
            {
                // With no current entry the index is -1, so "next" lands on index 0 and "previous"
                // on -2, which fails. Example: with 5 entries and the current one at index 4,
                // "next" gives 5 and fails.
                var current = _loadedPlaylistEntry ?? PlaylistDataGrid.SelectedItem as PlaylistEntry;
                var currentIndex = current == null ? -1 : _playlistEntries.IndexOf(current);
                var nextIndex = request.Command == "next" ? currentIndex + 1 : currentIndex - 1;
                if (nextIndex < 0 || nextIndex >= _playlistEntries.Count)
                {
                    return false;
                }

                var nextEntry = _playlistEntries[nextIndex];
                // An open playback window is stopped first, so the new entry is opened rather than
                // left behind what was playing.
                if (_mediaWindow?.IsLoaded == true)
                {
                    StopButton_Click(this, new RoutedEventArgs());
                }
                PlaylistDataGrid.SelectedItem = nextEntry;
                // The entry is only opened, not started; a later "play" starts it.
                await OpenSelectedMediaAsync(autoplay: false);
                break;
            }
            case "volume":
                // Accepts 0 to 100 inclusive. A missing value or 101 fails.
                if (request.Volume is not int volume || volume < 0 || volume > 100)
                {
                    return false;
                }

                MasterVolumeSlider.Value = volume;
                break;
            case "move-up":
            case "move-down":
            case "remove-entry":
            case "skip-singer":
            case "play-entry":
            {
                // An id from an earlier session, or one whose entry has left the queue, fails here
                // before anything changes.
                var entry = FindRemoteEntry(request.EntryId);
                if (entry == null)
                {
                    return false;
                }

                if (request.Command is "move-up" or "move-down")
                {
                    // The move buttons act on the grid selection, so the entry is selected first.
                    PlaylistDataGrid.SelectedItem = entry;
                    if (request.Command == "move-up")
                    {
                        MoveUpButton_Click(this, new RoutedEventArgs());
                    }
                    else
                    {
                        MoveDownButton_Click(this, new RoutedEventArgs());
                    }
                }
                else if (request.Command == "remove-entry")
                {
                    // Stops playback only when the entry being removed is the loaded one.
                    if (ReferenceEquals(_loadedPlaylistEntry, entry))
                    {
                        StopButton_Click(this, new RoutedEventArgs());
                    }
                    if (_playlistEntries.Contains(entry))
                    {
                        RemovePlaylistEntries([entry]);
                    }
                }
                else if (request.Command == "skip-singer")
                {
                    if (ReferenceEquals(_loadedPlaylistEntry, entry))
                    {
                        StopButton_Click(this, new RoutedEventArgs());
                    }
                    // Collects every unplayed entry of the same singer, compared without regard to
                    // case, in queue order; the chosen entry is among them only if it has not been
                    // played.
                    var skippedEntries = _playlistEntries
                        .Where(item => !item.HasBeenPlayed && string.Equals(item.SingerName, entry.SingerName, StringComparison.CurrentCultureIgnoreCase))
                        .ToArray();
                    // When the singer has nothing left unplayed, this reports success without
                    // changing or republishing the queue.
                    if (skippedEntries.Length == 0)
                    {
                        return true;
                    }

                    foreach (var skippedEntry in skippedEntries)
                    {
                        _playlistEntries.Remove(skippedEntry);
                    }

                    // The skipped entries are reinserted in their old order just before the first
                    // played entry, or at the end. Example: [A1, B1, A2, C1 played] with A skipped
                    // becomes [B1, C1], the first played index is 1, and the result is [B1, A1,
                    // A2, C1].
                    var insertIndex = _playlistEntries.ToList().FindIndex(item => item.HasBeenPlayed);
                    if (insertIndex < 0)
                    {
                        insertIndex = _playlistEntries.Count;
                    }
                    foreach (var skippedEntry in skippedEntries)
                    {
                        _playlistEntries.Insert(insertIndex++, skippedEntry);
                    }

                    RenumberPlaylist();
                    SavePlaylist();
                    UpdatePlaylistButtons();
                }
                else
                {
                    // Request entries cannot be played from the remote; this returns false with
                    // nothing changed.
                    if (entry.SourceType == PlaylistSourceType.Request)
                    {
                        return false;
                    }
                    if (_mediaWindow?.IsLoaded == true)
                    {
                        StopButton_Click(this, new RoutedEventArgs());
                    }
                    // The entry is moved up to the next queue position before it is opened, then
                    // selected and opened without starting.
                    MovePlaylistEntryToNextQueuePosition(entry);
                    PlaylistDataGrid.SelectedItem = entry;
                    await OpenSelectedMediaAsync(autoplay: false);
                }
                break;
            }
            case "add-singer":
            {
                var singerName = request.Singer?.Trim();
                // The name is trimmed before the 80-character limit is checked, so an 81-character
                // name with surrounding spaces still passes once trimmed to 80.
                if (string.IsNullOrWhiteSpace(singerName) || singerName.Length > 80)
                {
                    return false;
                }

                // Title-casing before storing keeps the published list consistent with singers the
                // host entered.
                singerName = ToTitleCaseSingerName(singerName);
                _remoteAddedSingers.Add(singerName);
                RememberSingerName(singerName);
                break;
            }
            case "add-song":
            {
                var singerName = request.Singer?.Trim();
                if (string.IsNullOrWhiteSpace(singerName) || singerName.Length > 80 ||
                    request.TrackId == null || !_remoteLibraryTracks.TryGetValue(request.TrackId, out var track))
                {
                    return false;
                }

                var beforeCount = _playlistEntries.Count;
                AddPlaylistEntry(track.FilePath, singerName, 0, 0, fromWebRemote: true);
                // Success is judged by the queue growing by exactly one entry; if the add queued
                // nothing, the command fails.
                if (_playlistEntries.Count != beforeCount + 1)
                {
                    return false;
                }
                // The singer is passed to the add untouched but stored title-cased for the
                // published singer list.
                _remoteAddedSingers.Add(ToTitleCaseSingerName(singerName));
                break;
            }
            default:
                return false;
        }

        // Every command that reaches here republishes straight away, so the remote sees its own
        // change at once.
        PublishRemoteState();
        return true;
    }

    /// <summary>
    /// Opens the remote's access window; details of a session still running are shown in it.
    /// </summary>
    private void WebRemoteMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // Details of an expired session are passed as null, so the window opens as if no session
        // existed.
        var details = _webRemoteDetails?.ExpiresUtc > DateTimeOffset.UtcNow ? _webRemoteDetails : null;
        new WebRemoteAccessWindow(details, EnableWebRemoteAsync, DisableWebRemoteAsync) { Owner = this }.ShowDialog();
    }

    private async Task<WebRemoteService.RemoteAccessDetails> EnableWebRemoteAsync(int hours)
    {
        // Hands the service the two callbacks it calls from its own threads: one for commands and
        // one for searches.
        _webRemoteDetails = await _webRemoteService.EnableAsync(TimeSpan.FromHours(hours), RunRemoteCommandAsync, SearchLibraryForRemoteAsync);
        // The flag is set only after the service has started, so the publish that follows is not
        // skipped.
        _webRemoteEnabled = true;
        PublishRemoteState();
        return _webRemoteDetails;
    }

    private async Task DisableWebRemoteAsync()
    {
        // The flag is cleared before the service is awaited, so commands still arriving fail at
        // the enabled check.
        _webRemoteEnabled = false;
        _webRemoteDetails = null;
        await _webRemoteService.DisableAsync();
        // Ids from the ended session are forgotten, so a later session hands out fresh ones.
        _remoteEntryIds.Clear();
        _remoteLibraryTracks.Clear();
        _remoteAddedSingers.Clear();
    }

    /// <summary>
    /// Commands arrive on server threads. They run one at a time, in order, on the UI thread,
    /// because they move the queue and the players.
    /// </summary>
    private async Task<bool> RunRemoteCommandAsync(WebRemoteService.RemoteCommand command)
    {
        await _remoteCommandGate.WaitAsync();
        try
        {
            // InvokeAsync yields an operation whose result is the command's task, and Unwrap waits
            // for that task itself. The gate is therefore held until the command's own awaits
            // finish, not only until it first yields.
            return await Dispatcher.InvokeAsync(() => ExecuteRemoteCommandOnUiAsync(command)).Task.Unwrap();
        }
        finally
        {
            _remoteCommandGate.Release();
        }
    }

    /// <summary>
    /// Searches off the UI thread; each track gets an id made from its path, so a track keeps its
    /// id across searches, and "add-song" finds it again by that id.
    /// </summary>
    private async Task<IReadOnlyList<WebRemoteService.RemoteTrack>> SearchLibraryForRemoteAsync(string searchText)
    {
        // The index search runs on a pool thread; the id dictionary is written only on the UI
        // thread.
        var tracks = await Task.Run(() => _libraryIndexService.Search(searchText));
        return await Dispatcher.InvokeAsync(() => tracks
            .Select(track =>
            {
                // Upper-casing the path first gives paths differing only in letter case the same
                // id. The first 16 hex characters of the SHA-256 hash, which is 64 bits, are kept.
                var trackId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(track.FilePath.ToUpperInvariant())))[..16];
                _remoteLibraryTracks[trackId] = track;
                return new WebRemoteService.RemoteTrack(trackId, track.Artist, track.Title);
            })
            .ToList());
    }

    /// <summary>
    /// Sends the queue, the playing entry, the volume and the known singers to the remote. A
    /// playlist save passes false: saves can come many at once (durations filled in the
    /// background), so they are gathered into one publish when the UI is idle.
    /// </summary>
    private void PublishRemoteState(bool immediate = true)
    {
        if (!_webRemoteEnabled)
        {
            return;
        }

        // Deferred calls are merged: the first one queues a single publish at Background priority
        // and later ones return. Example: ten saves in a row produce one publish once the
        // dispatcher reaches background work.
        if (!immediate)
        {
            if (!_remoteStatePublishPending)
            {
                _remoteStatePublishPending = true;
                Dispatcher.BeginInvoke(() =>
                {
                    // The flag is cleared before publishing, so a save made during the publish
                    // queues a new one.
                    _remoteStatePublishPending = false;
                    PublishRemoteState();
                }, DispatcherPriority.Background);
            }

            return;
        }

        // Entries that left the queue lose their ids; every other entry keeps the id it was given.
        foreach (var removedEntry in _remoteEntryIds.Keys.Where(entry => !_playlistEntries.Contains(entry)).ToList())
        {
            _remoteEntryIds.Remove(removedEntry);
        }

        // Entries seen for the first time get a new 32-digit hex GUID, written without hyphens,
        // which they keep while they stay queued.
        string GetRemoteEntryId(PlaylistEntry entry)
        {
            if (!_remoteEntryIds.TryGetValue(entry, out var entryId))
            {
                entryId = Guid.NewGuid().ToString("N");
                _remoteEntryIds[entry] = entryId;
            }

            return entryId;
        }

        var queue = _playlistEntries
            .Select(entry => new WebRemoteService.RemoteQueueEntry(
                GetRemoteEntryId(entry),
                entry.SingerName,
                entry.TrackTitle,
                entry.HasBeenPlayed,
                entry.SourceType == PlaylistSourceType.Request))
            .ToList();
        // A loaded entry that is no longer in the queue is reported as no playing entry.
        var playingEntryId = _loadedPlaylistEntry is { } loadedEntry && _playlistEntries.Contains(loadedEntry)
            ? GetRemoteEntryId(loadedEntry)
            : null;
        // Known singers and remote-added singers are merged, duplicates ignoring case are dropped,
        // and the list is sorted without regard to case.
        var singers = GetKnownSingers()
            .Concat(_remoteAddedSingers)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        _webRemoteService.PublishState(new WebRemoteService.RemoteState(queue, playingEntryId, _isPlaybackActive, _settings.MasterVolumePercent, singers));
    }

    /// <summary>An unknown id, or one of an entry no longer queued, finds nothing.</summary>
    private PlaylistEntry? FindRemoteEntry(string? entryId)
    {
        // Scans every pair for the matching value; a null id matches no stored id, so it returns
        // null.
        return _remoteEntryIds
            .Where(pair => pair.Value == entryId && _playlistEntries.Contains(pair.Key))
            .Select(pair => pair.Key)
            .FirstOrDefault();
    }

    /// <summary>
    /// Both shorter constructors chain to the full one: no startup file, and checks run on load.
    /// </summary>
    public MainWindow()
        : this(startupMediaPath: null)
    {
    }

    public MainWindow(string? startupMediaPath)
        : this(startupMediaPath, deferStartupChecks: false)
    {
    }

    public MainWindow(string? startupMediaPath, bool deferStartupChecks)
    {
        // Must come first, because the named controls used below exist only after it.
        InitializeComponent();
        _startupMediaPath = startupMediaPath;
        _deferStartupChecks = deferStartupChecks;
        _previewVideoPlayer = new MediaFoundationVideoPlaybackEngine();
        _previewYouTubePlayer = new YouTubePlayerController(PreviewYouTubeView, captureAudioForMeter: true);
        _previewVideoPlayer.AttachHost(PreviewVideoView);
        // The preview player is silent; the meter capture is set on the YouTube preview instead.
        _previewVideoPlayer.Volume = 0;
        // Position updates every 250 ms, the meter every 40 ms (25 times a second), the search
        // waits 250 ms, and online requests are polled every 30 seconds.
        _positionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _positionTimer.Tick += PositionTimer_Tick;
        _vuMeterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        _vuMeterTimer.Tick += VuMeterTimer_Tick;
        _librarySearchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _librarySearchDebounceTimer.Tick += LibrarySearchDebounceTimer_Tick;
        _onlineRequestPollingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _onlineRequestPollingTimer.Tick += OnlineRequestPollingTimer_Tick;
        // The sources are bound before loading, so the loaded playlist and displays appear in the
        // grids as they are filled.
        PlaylistDataGrid.ItemsSource = _playlistEntries;
        BackgroundMusicDataGrid.ItemsSource = _backgroundMusicEntries;
        PlaybackDisplayComboBox.ItemsSource = _playbackDisplays;
        LibrarySearchListBox.ItemsSource = _librarySearchResults;

        _libraryIndexService.EnsureInitialized();
        // Displays are loaded before the settings.
        LoadPlaybackDisplays();
        LoadSettings();
        LoadPlaylist();
        StopPreviewPlayback();
        UpdateLibrarySearchWatermarkVisibility();
        UpdatePlaybackKeyEditor();
        DataObject.AddPastingHandler(AutoQueueSecondsTextBox, AutoQueueSecondsTextBox_Pasting);
        // Selection events raised while loading have now passed, so from here display changes
        // count as the host's choice.
        _isInitializing = false;
        Loaded += MainWindow_Loaded;
        Closed += OnClosed;
    }

    private async void MainWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        ApplyStartupWindowSize();

        // When the checks are deferred, RunDeferredStartupChecks must be called to run them.
        if (_deferStartupChecks)
        {
            return;
        }

        await RunStartupChecksAsync();
    }

    public async void RunDeferredStartupChecks()
    {
        await RunStartupChecksAsync();
    }

    private async Task RunStartupChecksAsync()
    {
        // The flag is set before the first await, so a second call made while the checks are still
        // running returns at once.
        if (_startupCheckCompleted)
        {
            return;
        }

        _startupCheckCompleted = true;
        await CheckLibraryStartupStateAsync();
        // A startup file that no longer exists is skipped without a message.
        if (!string.IsNullOrWhiteSpace(_startupMediaPath) && File.Exists(_startupMediaPath))
        {
            PromptAndAddPlaylistEntry(_startupMediaPath);
        }

        var now = DateTimeOffset.UtcNow;
        // Checks when the stored time is missing, lies in the future (the clock was set back), or
        // is at least AutomaticUpdateCheckInterval old.
        if (!_settings.LastUpdateCheckUtc.HasValue ||
            _settings.LastUpdateCheckUtc.Value > now ||
            now - _settings.LastUpdateCheckUtc.Value >= AutomaticUpdateCheckInterval)
        {
            await CheckForUpdatesAsync(silentWhenCurrent: true);
        }
    }

    private void BrowseButton_Click(object? sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select karaoke media",
            Filter = "Supported media|*.zip;*.mp3;*.cdg;*.mp4;*.avi|Karaoke|*.zip;*.mp3;*.cdg|Audio|*.mp3|Video|*.mp4;*.avi|All files|*.*"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        PromptAndAddPlaylistEntry(dialog.FileName);
    }

    private void BrowseBackgroundButton_Click(object? sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select default background image",
            Filter = "Image files|*.png;*.jpg;*.jpeg|PNG|*.png|JPEG|*.jpg;*.jpeg|All files|*.*"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The chosen path is saved before the preview and the playback window are updated, so all
        // three show the same image.
        _backgroundImagePath = dialog.FileName;
        _settings.PlaybackBackgroundImagePath = _backgroundImagePath;
        _settingsService.Save(_settings);
        UpdatePreviewBackgroundImage();
        _mediaWindow?.SetCompletionBackground(_backgroundImagePath);
    }

    private void DefaultBackgroundMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        _settings.PlaybackBackgroundImagePath = null;
        // A null setting makes ResolveBackgroundImagePath supply the path used when none is
        // configured.
        _backgroundImagePath = ResolveBackgroundImagePath(null);
        _settingsService.Save(_settings);
        UpdatePreviewBackgroundImage();
        _mediaWindow?.SetCompletionBackground(_backgroundImagePath);
    }

    private void DatabaseMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        OpenDatabaseWindow();
    }

    private void OnlineRequestsSetupMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        OpenOnlineRequestsSetup();
    }

    private void OpenOnlineRequestsSetup()
    {
        var dialog = new OnlineRequestsSetupWindow(_settings, _settingsService)
        {
            Owner = this
        };
        // The event applies a background changed while the dialog is still open; the flag below
        // applies it again after the dialog closes.
        dialog.PlaybackBackgroundChanged += (_, _) => ApplyConfiguredPlaybackBackground();
        dialog.ShowDialog();
        // The dialog may have changed the request settings, so polling and the button are brought
        // up to date after it closes.
        UpdateOnlineRequestPollingState();
        UpdateOnlineRequestsButton();
        if (dialog.BackgroundChanged)
        {
            ApplyConfiguredPlaybackBackground();
        }
    }

    private void ApplyConfiguredPlaybackBackground()
    {
        _backgroundImagePath = ResolveBackgroundImagePath(_settings.PlaybackBackgroundImagePath);
        UpdatePreviewBackgroundImage();
        _mediaWindow?.SetCompletionBackground(_backgroundImagePath);
    }

    private async Task DisableOnlineRequestSessionAsync()
    {
        var settings = _settings.OnlineRequests;
        try
        {
            await _onlineRequestService.CloseSessionAsync(settings);
        }
        finally
        {
            // The saved session is cleared even when closing it failed; the failure still reaches
            // the caller.
            _onlineRequestSessionCleanupService.Clear(_settings);
        }
    }

    private async void YouTubeSignInMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        await PromptYouTubeSignInAsync();
    }

    private async void YouTubeSignOutMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        await SignOutYouTubeAsync();
    }

    private void SoundOutputDeviceMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        var dialog = new AudioOutputDeviceWindow(_settings.AudioOutputDeviceName)
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The device is saved and passed to any open playback window; with no window open, only
        // the setting changes.
        _settings.AudioOutputDeviceName = dialog.SelectedDeviceName;
        _settingsService.Save(_settings);
        _mediaWindow?.SetAudioOutputDeviceName(_settings.AudioOutputDeviceName);
    }

    private void OpenYouTubeWindowButton_Click(object? sender, RoutedEventArgs e)
    {
        OpenYouTubeSearchWindow(LibrarySearchTextBox.Text.Trim());
    }

    private void LibrarySearchTextBox_TextChanged(object? sender, TextChangedEventArgs? e)
    {
        QueueLibrarySearch(LibrarySearchTextBox.Text);
        UpdateLibrarySearchWatermarkVisibility();
    }

    private void RequestLibrarySearchMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        var requestEntry = GetSingleSelectedRequestEntry();
        if (requestEntry == null)
        {
            return;
        }

        BeginRequestResolution(requestEntry);
        // Setting the text raises TextChanged only when the text differs, so the search is queued
        // again explicitly for a request whose title is already in the box.
        LibrarySearchTextBox.Text = BuildRequestSearchText(requestEntry);
        LibrarySearchTextBox.Focus();
        LibrarySearchTextBox.CaretIndex = LibrarySearchTextBox.Text.Length;
        QueueLibrarySearch(LibrarySearchTextBox.Text);
    }

    private void RequestYouTubeSearchMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        var requestEntry = GetSingleSelectedRequestEntry();
        if (requestEntry == null)
        {
            return;
        }

        BeginRequestResolution(requestEntry);
        OpenYouTubeSearchWindow(BuildRequestSearchText(requestEntry), requestEntry.SingerName);
    }

    private void RequestChooseFileMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        var requestEntry = GetSingleSelectedRequestEntry();
        if (requestEntry == null)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Select karaoke media",
            Filter = "Supported media|*.zip;*.mp3;*.cdg;*.mp4;*.avi|Karaoke|*.zip;*.mp3;*.cdg|Audio|*.mp3|Video|*.mp4;*.avi|All files|*.*"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Resolution starts only after a file is chosen, and is dropped if the singer dialog is
        // cancelled.
        BeginRequestResolution(requestEntry);
        if (!PromptAndAddPlaylistEntry(dialog.FileName))
        {
            ClearRequestResolution();
        }
    }

    private async void RejectRequestMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        var requestEntry = GetSingleSelectedRequestEntry();
        if (requestEntry is not null)
        {
            // The request is reported as rejected before the entry is removed. The removal runs on
            // the current selection whether or not a single request was selected.
            await UpdateOnlineRequestStatusAsync(requestEntry, "rejected");
        }

        RemoveEntryButton_Click(sender, e);
    }

    private PlaylistEntry? GetSingleSelectedRequestEntry()
    {
        var selectedEntries = GetSelectedPlaylistEntries();
        // Exactly one selected entry, and it must be a request; otherwise the result is null.
        return selectedEntries.Count == 1 && selectedEntries[0].SourceType == PlaylistSourceType.Request
            ? selectedEntries[0]
            : null;
    }

    private void BeginRequestResolution(PlaylistEntry requestEntry)
    {
        _requestResolutionEntry = requestEntry;
        _requestResolutionSingerName = requestEntry.SingerName;
        _requestResolutionKeyChange = requestEntry.KeyChange;
        _requestResolutionTempoChangePercent = requestEntry.TempoChangePercent;
    }

    private void ClearRequestResolution()
    {
        _requestResolutionEntry = null;
        _requestResolutionSingerName = string.Empty;
        // These are the defaults the singer dialog starts from when no request is being settled.
        _requestResolutionKeyChange = 0;
        _requestResolutionTempoChangePercent = 0;
    }

    private static string BuildRequestSearchText(PlaylistEntry requestEntry)
    {
        return requestEntry.TrackTitle.Trim();
    }

    private void LibrarySearchTextBox_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Down moves the focus into the list with the first result selected and keeps the key from
        // moving the caret.
        if (e.Key == Key.Down && _librarySearchResults.Count > 0)
        {
            LibrarySearchPopup.IsOpen = true;
            LibrarySearchListBox.SelectedIndex = 0;
            LibrarySearchListBox.Focus();
            e.Handled = true;
            return;
        }

        // Enter in the box commits the list's current selection without moving the focus.
        if (e.Key == Key.Enter && LibrarySearchListBox.SelectedItem is LibraryTrack selectedTrack)
        {
            CommitLibrarySearchSelection(selectedTrack);
            e.Handled = true;
        }
    }

    private void LibrarySearchListBox_PreviewMouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        if (LibrarySearchListBox.SelectedItem is not LibraryTrack selectedTrack)
        {
            return;
        }

        CommitLibrarySearchSelection(selectedTrack);
        e.Handled = true;
    }

    private void LibrarySearchListBox_MouseDoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (LibrarySearchListBox.SelectedItem is not LibraryTrack selectedTrack)
        {
            return;
        }

        CommitLibrarySearchSelection(selectedTrack);
        e.Handled = true;
    }

    private void LibrarySearchListBox_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && LibrarySearchListBox.SelectedItem is LibraryTrack selectedTrack)
        {
            CommitLibrarySearchSelection(selectedTrack);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            CloseLibrarySearchPopup();
            LibrarySearchTextBox.Focus();
            e.Handled = true;
        }
    }

    private void LibrarySearchControl_FocusChanged(object? sender, RoutedEventArgs e)
    {
        UpdateLibrarySearchWatermarkVisibility();
        // Deferred to Input priority so the focus has settled on its new element before being
        // checked; moving from the box to its list keeps the popup open.
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!LibrarySearchTextBox.IsKeyboardFocusWithin && !LibrarySearchListBox.IsKeyboardFocusWithin)
            {
                CloseLibrarySearchPopup();
            }
        }), DispatcherPriority.Input);
    }

    private void SmoothPlaybackModeMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ApplyKaraokeScalingMode(SmoothScalingMode);
    }

    private void SharpPlaybackModeMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ApplyKaraokeScalingMode(SharpScalingMode);
    }

    private void FullscreenCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // With no playback window loaded there is nothing to move.
        if (_mediaWindow?.IsLoaded != true)
        {
            return;
        }

        // The window is moved to the selected display in the mode the box now shows.
        _mediaWindow.OpenOnPlaybackDisplay(FullscreenCheckBox.IsChecked == true, GetSelectedPlaybackDisplayDeviceName(), switchToFullscreen: false);
    }

    private void DisplayActiveCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Lets code set the checkbox without opening or closing the playback display.
        if (_suppressDisplayActiveChange)
        {
            return;
        }

        if (DisplayActiveCheckBox.IsChecked == true)
        {
            ActivatePlaybackDisplay();
        }
        else if (_mediaWindow?.IsLoaded == true)
        {
            ClosePlayerButton_Click(sender, e);
        }
    }

    /// <summary>
    /// The window keeps its design size where the screen's work area allows and is centred in it.
    /// </summary>
    private void ApplyStartupWindowSize()
    {
        var workArea = SystemParameters.WorkArea;
        // Example: a 1600×900 design on a 1366×728 work area at the origin becomes 1366×728 at
        // 0,0; a 1200×800 design on 1920×1040 is placed at 360,120.
        Width = Math.Min(Width, workArea.Width);
        Height = Math.Min(Height, workArea.Height);
        Left = workArea.Left + (workArea.Width - Width) / 2;
        Top = workArea.Top + (workArea.Height - Height) / 2;
    }

    /// <summary>
    /// With no database, or one without tracks, the host is offered the database setup. A database
    /// that cannot be read counts as empty, which is what the setup can mend.
    /// </summary>
    private async Task CheckLibraryStartupStateAsync()
    {
        // With no database profile selected the count stays 0 and the database is never queried.
        var isLibraryConfigured = _settings.GetSelectedDatabaseProfile() is not null;
        var trackCount = 0;
        if (isLibraryConfigured)
        {
            try
            {
                trackCount = await Task.Run(_libraryIndexService.GetTrackCount);
            }
            catch (SqliteException)
            {
            }
        }

        // The setup is offered only when the count is 0, and the database window opens only when
        // the host accepts.
        if (trackCount == 0 && new StartupLibraryWindow(isLibraryConfigured) { Owner = this }.ShowDialog() == true)
        {
            OpenDatabaseWindow();
        }
    }

    /// <summary>
    /// The database window works on this window's settings and index service; an open search is
    /// run again when it changed the library.
    /// </summary>
    private void OpenDatabaseWindow()
    {
        var dialog = new DatabaseWindow(_settings, _settingsService, _libraryIndexService) { Owner = this };
        dialog.ShowDialog();
        // An empty search box needs no new search.
        if (dialog.DatabaseChanged && !string.IsNullOrWhiteSpace(LibrarySearchTextBox.Text))
        {
            QueueLibrarySearch(LibrarySearchTextBox.Text);
        }
    }

    /// <summary>
    /// Everything that runs on its own stops with the window, and the playback display closes.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        _positionTimer.Stop();
        _vuMeterTimer.Stop();
        _librarySearchDebounceTimer.Stop();
        _onlineRequestPollingTimer.Stop();
        StopOnlineRequestNotifications();
        StopBackgroundMusic();
        // The returned task is discarded, so closing does not wait for the remote to stop.
        _ = _webRemoteService.DisableAsync();
        _previewVideoPlayer.Dispose();
        _previewYouTubePlayer.Dispose();
        // The playback display is closed last, after the preview players are disposed.
        _mediaWindow?.Close();
    }

    private void ExitMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ViewHelpMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        new HelpWindow { Owner = this }.Show();
    }

    /// <summary>
    /// Opened from the menu, the licence window shows the licence and can activate a key or start
    /// the trial; the gate itself runs at start.
    /// </summary>
    private void LicenseDetailsMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        new LicenseWindow(_settings, _settingsService, new LicenseService().HasSavedLicense()) { Owner = this }.ShowDialog();
    }

    private void AboutMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        MessageBox.Show(
            this,
            $"ZalsaTia Professional\nVersion {typeof(MainWindow).Assembly.GetName().Version}\n\n{new LicenseService().GetLicenseDisplayText(_settings)}",
            "About ZalsaTia Professional",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private async void CheckForUpdatesMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        await CheckForUpdatesAsync(silentWhenCurrent: false);
    }

    /// <summary>
    /// A newer version is always shown. "Up to date" and "could not check" are shown only when
    /// silentWhenCurrent is false, as from the menu. The time is stored once the server answered,
    /// so an unreachable server is asked again at the next start.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool silentWhenCurrent)
    {
        // Disabled while a check runs, so the menu cannot start a second one; the finally enables
        // it again even when the check throws.
        CheckForUpdatesMenuItem.IsEnabled = false;
        try
        {
            var result = await _updateService.CheckForUpdatesAsync();
            // A result other than Unavailable means the server answered; only then is the time
            // stored.
            if (result.Status != UpdateCheckStatus.Unavailable)
            {
                _settings.LastUpdateCheckUtc = DateTimeOffset.UtcNow;
                _settingsService.Save(_settings);
            }

            if (result.Status == UpdateCheckStatus.UpdateAvailable)
            {
                new UpdateAvailableWindow(result) { Owner = this }.ShowDialog();
            }
            else if (!silentWhenCurrent)
            {
                MessageBox.Show(
                    this,
                    result.Status == UpdateCheckStatus.UpToDate
                        ? $"ZalsaTia Professional {result.CurrentVersion} is up to date."
                        : "The update server could not be reached. Try again later.",
                    "Check for Updates",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        finally
        {
            CheckForUpdatesMenuItem.IsEnabled = true;
        }
    }

    private void FileRenamerMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        new FileRenamerWindow { Owner = this }.ShowDialog();
    }

    private void LibraryMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // AddPlaylistEntry has a fifth, optional parameter, so the window's four-argument callback
        // is a lambda.
        new LibraryWindow(
            _settings,
            _libraryIndexService,
            (filePath, singerName, keyChange, tempoChangePercent) => AddPlaylistEntry(filePath, singerName, keyChange, tempoChangePercent),
            GetKnownSingers)
        {
            Owner = this
        }.ShowDialog();
    }

    private void YouTubeApiKeyMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        var dialog = new YouTubeApiKeyWindow(_settings.YouTubeApiKey) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        _settings.YouTubeApiKey = dialog.ApiKey;
        _settingsService.Save(_settings);
    }

    /// <summary>
    /// A request being resolved is settled by the add; when the window closes without one, the
    /// resolution is dropped so a later add does not replace the request.
    /// </summary>
    private void OpenYouTubeSearchWindow(string search, string singer = "")
    {
        // The dialog is modal, so the resolution is cleared only after the window has closed.
        new YouTubeSearchWindow(AddYouTubePlaylistEntry, GetKnownSingers, search, singer) { Owner = this }.ShowDialog();
        ClearRequestResolution();
    }

    /// <summary>True when the host finished signing in.</summary>
    private Task<bool> PromptYouTubeSignInAsync()
    {
        var dialog = new YouTubeSignInWindow { Owner = this };
        // The dialog is shown modally, so the returned task has already completed.
        return Task.FromResult(dialog.ShowDialog() == true && dialog.IsSignedIn);
    }

    private async Task SignOutYouTubeAsync()
    {
        try
        {
            await _youTubeSessionService.ClearSessionAsync();
            MessageBox.Show(this, "Signed out of YouTube.", "YouTube", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "YouTube Sign Out Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The search runs once typing pauses for the debounce interval.
    /// </summary>
    private void QueueLibrarySearch(string searchText)
    {
        _pendingLibrarySearchText = searchText;
        // Stopping before starting restarts the countdown. Example: typing "a", "b" and "c" 100 ms
        // apart gives one search, for "abc", 250 ms after the last key.
        _librarySearchDebounceTimer.Stop();
        _librarySearchDebounceTimer.Start();
    }

    private async void LibrarySearchDebounceTimer_Tick(object? sender, EventArgs e)
    {
        // Stopped first so the tick fires once per pause.
        _librarySearchDebounceTimer.Stop();
        await RefreshLibrarySearchResultsAsync(_pendingLibrarySearchText);
    }

    /// <summary>
    /// Searches off the UI thread. Results of a query the host has since typed past are dropped,
    /// and the popup opens only while the search box or its list has the focus.
    /// </summary>
    private async Task RefreshLibrarySearchResultsAsync(string searchText)
    {
        var query = searchText.Trim();
        IReadOnlyList<LibraryTrack> results = [];
        // A blank query clears the results and closes the popup without searching.
        if (query.Length > 0)
        {
            try
            {
                results = await Task.Run(() => _libraryIndexService.Search(query));
            }
            catch (SqliteException)
            {
            }
        }

        // Compares with what the box holds now. Example: results for "ab" arriving after "abc" was
        // typed are dropped, and the "abc" search fills the list.
        if (!string.Equals(query, LibrarySearchTextBox.Text.Trim(), StringComparison.Ordinal))
        {
            return;
        }

        _librarySearchResults.Clear();
        foreach (var track in results)
        {
            _librarySearchResults.Add(track);
        }

        LibrarySearchPopup.IsOpen = _librarySearchResults.Count > 0 &&
                                    (LibrarySearchTextBox.IsKeyboardFocusWithin || LibrarySearchListBox.IsKeyboardFocusWithin);
    }

    private void CommitLibrarySearchSelection(LibraryTrack track)
    {
        CloseLibrarySearchPopup();
        // The box is cleared only when the host added the track; after a cancel the text stays for
        // another pick.
        if (PromptAndAddPlaylistEntry(track.FilePath))
        {
            LibrarySearchTextBox.Clear();
        }
    }

    private void CloseLibrarySearchPopup()
    {
        LibrarySearchPopup.IsOpen = false;
    }

    private void UpdateLibrarySearchWatermarkVisibility()
    {
        // Shown only while the box is empty and unfocused.
        LibrarySearchWatermarkTextBlock.Visibility =
            LibrarySearchTextBox.Text.Length == 0 && !LibrarySearchTextBox.IsKeyboardFocusWithin
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    /// <summary>
    /// Asks for the singer of a file and queues it. While a request is being resolved the dialog
    /// starts with the request's singer, key and tempo. Returns false when the host cancelled.
    /// </summary>
    private bool PromptAndAddPlaylistEntry(string path)
    {
        var dialog = new SingerNameWindow(
            GetKnownSingers(),
            "Add Singer",
            $"Add singer for {Path.GetFileNameWithoutExtension(path)}",
            _requestResolutionSingerName,
            _requestResolutionKeyChange,
            _requestResolutionTempoChangePercent,
            showTempoChangeField: SupportsTempoChange(path))
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true)
        {
            return false;
        }

        // The singer, key and tempo come from the dialog, which may differ from the request values
        // it started with.
        AddPlaylistEntry(path, dialog.SingerName, dialog.KeyChange, dialog.TempoChangePercent);
        return true;
    }

    /// <summary>
    /// Screens may have been plugged in or out since the list was made, so it is read again.
    /// </summary>
    private void PlaybackDisplayComboBox_DropDownOpened(object? sender, EventArgs e)
    {
        // Refilling the list raises selection changes, which the handler below ignores when the
        // saved display comes back.
        LoadPlaybackDisplays();
        SelectPlaybackDisplay(_settings.PlaybackDisplayDeviceName ?? string.Empty);
    }

    /// <summary>
    /// Refilling the list reselects the saved display; only a different display is a new choice.
    /// </summary>
    private void PlaybackDisplayComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Device names are compared ignoring case; reselecting the saved display changes nothing.
        if (_isInitializing || PlaybackDisplayComboBox.SelectedItem is not PlaybackDisplayOption display ||
            string.Equals(display.DeviceName, _settings.PlaybackDisplayDeviceName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _settings.PlaybackDisplayDeviceName = display.DeviceName;
        _settingsService.Save(_settings);
        // Only an open playback window is moved; otherwise the saved name is used when a window
        // next opens.
        if (_mediaWindow?.IsLoaded == true)
        {
            _mediaWindow.OpenOnPlaybackDisplay(FullscreenCheckBox.IsChecked == true, display.DeviceName, switchToFullscreen: false);
        }
    }
}
