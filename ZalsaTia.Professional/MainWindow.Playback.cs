/*
 * Plays what the host picks and what fills the gaps between singers. The selected queue entry
 * opens on a separate display window, and a muted copy appears in the control window's preview. A
 * second player built on NAudio runs background music, and online song requests are brought into
 * the queue. Shared fields tie these parts together: _loadedPlaylistEntry and _isPlaybackActive
 * decide what the transport buttons, timers and preview do, and each async waveform load checks by
 * reference that its entry is still current before drawing. Starting karaoke fades background
 * music out and marks it auto-paused, and only music with that mark comes back when karaoke stops,
 * ends or the display closes. Two dispatcher timers move the sliders, waveform markers and VU
 * meters, while online requests arrive both from a polling timer and from a live notification
 * channel that runs only while a session is active.
 */
using Karaoke.Cdg;
using Microsoft.Web.WebView2.Core;
using NAudio.Wave;
using ZalsaTia.Professional.Models;
using ZalsaTia.Professional.Services;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Shell;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using MediaColor = System.Windows.Media.Color;
using MediaFontFamily = System.Windows.Media.FontFamily;
using MessageBox = System.Windows.MessageBox;
using MessageBoxResult = System.Windows.MessageBoxResult;
using DrawingFontStyle = System.Drawing.FontStyle;
using DrawingFontFamily = System.Drawing.FontFamily;
using Window = System.Windows.Window;
using Path = System.IO.Path;

namespace ZalsaTia.Professional
{
    public partial class MainWindow
    {
        private static readonly TimeSpan AutomaticUpdateCheckInterval = TimeSpan.FromHours(24);
        private static readonly Regex DigitsOnlyRegex = new("^[0-9]+$");

        private const string SmoothScalingMode = "Smooth";
        private const string SharpScalingMode = "Sharp";
        /// <summary>
        /// The waveform is reduced to this many peak values per track, and DrawWaveform spaces them
        /// evenly across the panel, so on an 800-pixel panel each peak sits 2 pixels from the next.
        /// </summary>
        private const int WaveformBucketCount = 400;
        /// <summary>
        /// Twenty steps of 50 ms make each background fade last one second, and
        /// FadeBackgroundMusicAsync moves the volume by one twentieth of the gap at each step.
        /// </summary>
        private const int BackgroundFadeSteps = 20;
        private static readonly TimeSpan BackgroundFadeStepInterval = TimeSpan.FromMilliseconds(50);
        /// <summary>The muted preview is put back only when it drifts this far from the display.</summary>
        private static readonly TimeSpan PreviewDriftTolerance = TimeSpan.FromSeconds(1.5);

        /// <summary>
        /// Null until EnsureMediaWindow makes the display, and null again once MediaWindow_Closed
        /// runs; the next open then builds a fresh window.
        /// </summary>
        private MediaWindow? _mediaWindow;
        /// <summary>
        /// The entry now on the display, always compared by reference; late waveforms, the
        /// transport and the timers check it before acting.
        /// </summary>
        private PlaylistEntry? _loadedPlaylistEntry;
        /// <summary>
        /// True while the display plays; it sets the Play/Pause label, the preview state and
        /// whether new background music waits.
        /// </summary>
        private bool _isPlaybackActive;
        /// <summary>
        /// Set once playback has begun for the loaded entry, so a later pick by the host can record
        /// it as sung even if it was paused at that moment.
        /// </summary>
        private bool _hasPlaybackStartedForLoadedEntry;
        /// <summary>
        /// Raised only while UpdateTransportState sets DisplayActiveCheckBox from code, so that
        /// change can be told apart from a click by the host.
        /// </summary>
        private bool _suppressDisplayActiveChange;
        /// <summary>
        /// While the host holds the playback slider, the position timer leaves the slider and
        /// labels alone, and the seek waits until the thumb is released.
        /// </summary>
        private bool _isPlaybackSliderDragging;
        private readonly DispatcherTimer _positionTimer;
        private readonly DispatcherTimer _vuMeterTimer;
        /// <summary>
        /// Both preview players mirror the display without sound: the video engine loads the same
        /// file path, and the YouTube controller is set to volume 0 after each load.
        /// </summary>
        private readonly IVideoPlaybackEngine _previewVideoPlayer;
        private readonly YouTubePlayerController _previewYouTubePlayer;

        /// <summary>
        /// Reader, meter and output form one chain: the reader decodes and holds the volume, the
        /// meter wraps it to record peaks, and the output plays the meter. PlayBackgroundMusicEntry
        /// sets all three together, and StopBackgroundMusic clears them together.
        /// </summary>
        private AudioFileReader? _backgroundMusicReader;
        private WaveOutEvent? _backgroundMusicOutput;
        private PeakMeterWaveProvider? _backgroundMusicMeter;
        private BackgroundMusicEntry? _currentBackgroundMusicEntry;
        /// <summary>
        /// True only for music that PauseBackgroundMusicForKaraoke paused. A pause by the host or a
        /// stop clears it, so ResumeBackgroundMusicAfterKaraoke leaves that music alone.
        /// </summary>
        private bool _backgroundMusicAutoPaused;
        /// <summary>
        /// The fade in progress, if any; a newer fade, a stop or a click by the host cancels it
        /// through CancelBackgroundFade.
        /// </summary>
        private CancellationTokenSource? _backgroundFadeCancellation;
        private bool _isBackgroundSliderDragging;
        /// <summary>
        /// Where the press on the background list began and which row it hit; a drag starts only
        /// after the mouse moves past the system drag distance from this point.
        /// </summary>
        private System.Windows.Point _backgroundMusicDragStartPoint;
        private BackgroundMusicEntry? _backgroundMusicDragSource;

        /// <summary>
        /// Loads the selected entry on the playback display and mirrors it, muted, in the preview.
        /// A request has no media until the host picks its track, and YouTube needs a signed-in
        /// host. A file that cannot be opened is reported and nothing stays loaded. recordHistory
        /// marks the host's own pick (double-click or Enter): a performance it replaces that had
        /// already started is recorded as sung.
        /// </summary>
        private async Task OpenSelectedMediaAsync(bool autoplay = true, bool recordHistory = false)
        {
            // With no selection, or a selected row that is not an entry, nothing happens and the
            // current track keeps playing.
            if (PlaylistDataGrid.SelectedItem is not PlaylistEntry entry)
            {
                return;
            }

            // A request entry has no media, so opening it only shows how to give it a track and
            // leaves the display unchanged.
            if (entry.SourceType == PlaylistSourceType.Request)
            {
                MessageBox.Show(
                    this,
                    "This online request has no track yet. Right-click it to choose the track from the library, YouTube or a file.",
                    "Online Request",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The media is resolved before anything on screen changes, so a file that cannot be
            // opened leaves the display, preview and loaded entry exactly as they were.
            PlayableMedia media;
            try
            {
                media = PlayableMedia.FromPlaylistEntry(entry);
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or NotSupportedException or ArgumentException)
            {
                ShowPlaybackError(exception);
                return;
            }

            // Sign-in is checked before the display is touched; if the host declines or sign-in
            // fails, the track already loaded keeps playing.
            if (media.Kind == MediaKind.YouTubeVideo && !await EnsureYouTubeSignedInAsync())
            {
                return;
            }

            // The earlier entry counts as sung only when the host picked a different entry, that
            // earlier entry had started, and it is still in the queue. Pressing Enter again on the
            // loaded entry records nothing.
            if (recordHistory &&
                _hasPlaybackStartedForLoadedEntry &&
                _loadedPlaylistEntry is { } previousEntry &&
                !ReferenceEquals(previousEntry, entry) &&
                _playlistEntries.Contains(previousEntry))
            {
                MarkPlaylistEntryPlayed(previousEntry);
            }

            // The display is shown before loading, because a YouTube player starts its browser
            // only in a window that is on screen.
            var mediaWindow = EnsureMediaWindow();
            mediaWindow.OpenOnPlaybackDisplay(FullscreenCheckBox.IsChecked == true, GetSelectedPlaybackDisplayDeviceName(), switchToFullscreen: true);
            ActivateControlWindow();
            // The old preview is stopped and the flags are reset before the await, so the
            // transport and timers treat the new entry as not yet playing while it loads.
            StopPreviewPlayback();
            _loadedPlaylistEntry = entry;
            _isPlaybackActive = false;
            _hasPlaybackStartedForLoadedEntry = false;
            // Tempo goes to the display as 0 whenever SupportsTempoChange rejects the entry, so a
            // stored percentage never reaches such media; key change, auto-queue settings and
            // autoplay pass through unchanged.
            try
            {
                // False when a later open replaced this one while it loaded.
                if (!await mediaWindow.LoadAsync(
                    media,
                    entry.KeyChange,
                    SupportsTempoChange(entry) ? entry.TempoChangePercent : 0,
                    _settings.KaraokeAutoQueueEnabled,
                    GetEffectiveAutoQueueSeconds(),
                    autoplay))
                {
                    // A superseded open stops here and leaves the preview, timers, waveform and
                    // history to the newer open that replaced it.
                    return;
                }
            }
            catch (Exception exception)
            {
                // Decoders and output devices fail in many ways; each is shown to the host.
                _loadedPlaylistEntry = null;
                // With the entry cleared, isLoaded becomes false, so Stop and the seek slider are
                // disabled although the display window stays open.
                UpdateTransportState(true, false);
                ShowPlaybackError(exception);
                return;
            }

            // The preview loads only after the display succeeded; when loading fails it keeps the
            // background picture that StopPreviewPlayback showed.
            await ShowPreviewAsync(media, autoplay);
            // Without autoplay the entry loads paused: both flags stay false until
            // TogglePlayPauseAsync starts it, and background music keeps playing.
            if (autoplay)
            {
                _isPlaybackActive = true;
                _hasPlaybackStartedForLoadedEntry = true;
                PauseBackgroundMusicForKaraoke();
            }

            // The timers start even for a paused load, so the slider, labels and waveform marker
            // show the loaded position at once.
            StartPlaybackTimers();
            // The waveform is decoded in the background and not awaited; LoadKaraokeWaveformAsync
            // draws it only if this entry is still loaded when it finishes.
            _ = LoadKaraokeWaveformAsync(entry, media);
            UpdateNextSingerOverlay();
            UpdateTransportState(true, _isPlaybackActive);
            PublishRemoteState();
        }

        private void ShowPlaybackError(Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Cannot Play Track", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// YouTube plays in the shared signed-in profile. A host who is signed out is told so and
        /// may sign in at once; WebView2 failing to answer counts as signed out.
        /// </summary>
        private async Task<bool> EnsureYouTubeSignedInAsync()
        {
            try
            {
                if (await _youTubeSessionService.IsSignedInAsync())
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            // True only when the host accepts the dialog and PromptYouTubeSignInAsync then
            // succeeds; cancelling the dialog skips the prompt through short-circuit evaluation.
            return new YouTubeSignInRequiredWindow { Owner = this }.ShowDialog() == true && await PromptYouTubeSignInAsync();
        }

        /// <summary>
        /// Pauses or resumes the loaded entry. With nothing loaded, or another entry selected, the
        /// selected entry is opened and played.
        /// </summary>
        private async Task TogglePlayPauseAsync()
        {
            // A selected entry that differs from the loaded one turns the button into "play this
            // one", while an empty selection keeps toggling the loaded entry.
            var selectedEntry = PlaylistDataGrid.SelectedItem as PlaylistEntry;
            if (_mediaWindow?.IsLoaded != true ||
                _loadedPlaylistEntry is null ||
                (selectedEntry is not null && !ReferenceEquals(selectedEntry, _loadedPlaylistEntry)))
            {
                await OpenSelectedMediaAsync();
                return;
            }

            // Pausing leaves _hasPlaybackStartedForLoadedEntry set, so the entry still counts as
            // started.
            if (_isPlaybackActive)
            {
                _mediaWindow.Pause();
                _isPlaybackActive = false;
            }
            else
            {
                _mediaWindow.Play();
                _isPlaybackActive = true;
                // Resuming also sets the started flag, so an entry loaded without autoplay counts
                // as started from its first play.
                _hasPlaybackStartedForLoadedEntry = true;
                PauseBackgroundMusicForKaraoke();
                // DispatcherTimer.Start on a timer that already runs keeps it running, so this is
                // called on every resume.
                StartPlaybackTimers();
            }

            // Only a visible video or YouTube preview follows the new state; audio-only and CD+G
            // previews have no player to pause.
            SetPreviewPlaying(_isPlaybackActive);
            UpdateTransportState(true, _isPlaybackActive);
            PublishRemoteState();
        }

        private async void PlayPauseButton_Click(object sender, RoutedEventArgs e)
        {
            await TogglePlayPauseAsync();
        }

        /// <summary>
        /// Stops and rewinds the loaded entry, which stays loaded; background music comes back.
        /// </summary>
        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            // Stop keeps the window loaded, so Play restarts the same entry through
            // TogglePlayPauseAsync instead of opening the selection.
            _mediaWindow?.Stop();
            _isPlaybackActive = false;
            SetPreviewPlaying(false);
            // Only music paused for karaoke comes back here; music the host paused stays paused.
            ResumeBackgroundMusicAfterKaraoke();
            UpdateTransportState(_mediaWindow?.IsLoaded == true, false);
            PublishRemoteState();
        }

        /// <summary>Closing the display unloads it; MediaWindow_Closed tidies up.</summary>
        private void ClosePlayerButton_Click(object sender, RoutedEventArgs e)
        {
            _mediaWindow?.Close();
        }

        /// <summary>
        /// Creates the display once and reuses it until it closes. A new window gets the current
        /// scaling mode, volume, output device and completion background, plus two handlers that
        /// MediaWindow_Closed removes again.
        /// </summary>
        private MediaWindow EnsureMediaWindow()
        {
            if (_mediaWindow is not null)
            {
                return _mediaWindow;
            }

            var mediaWindow = new MediaWindow(_displayCatalog);
            mediaWindow.PlaybackCompleted += MediaWindow_PlaybackCompleted;
            mediaWindow.Closed += MediaWindow_Closed;
            mediaWindow.SetKaraokeScalingMode(NormalizeKaraokeScalingMode(_settings.KaraokeScalingMode));
            mediaWindow.SetMasterVolume(GetEffectiveMasterVolumePercent());
            mediaWindow.SetAudioOutputDeviceName(_settings.AudioOutputDeviceName);
            mediaWindow.SetCompletionBackground(_backgroundImagePath);
            _mediaWindow = mediaWindow;
            UpdateNextSingerOverlay();
            return mediaWindow;
        }

        /// <summary>
        /// The sung entry is marked played and the queue reordered; the next waiting entry is
        /// selected and announced on the display, and background music comes back.
        /// </summary>
        private void MediaWindow_PlaybackCompleted(object? sender, EventArgs e)
        {
            // Captured before ClearLoadedEntry nulls the field.
            var completedEntry = _loadedPlaylistEntry;
            ClearLoadedEntry();
            // An entry deleted from the queue while it played is not marked, because it is no
            // longer there to reorder.
            if (completedEntry is not null && _playlistEntries.Contains(completedEntry))
            {
                MarkPlaylistEntryPlayed(completedEntry);
            }

            // The first entry in queue order that has not been played is selected here; this
            // method does not open it.
            if (_playlistEntries.FirstOrDefault(entry => !entry.HasBeenPlayed) is { } nextEntry)
            {
                PlaylistDataGrid.SelectedItem = nextEntry;
            }

            UpdateNextSingerOverlay();
            ResumeBackgroundMusicAfterKaraoke();
            UpdateTransportState(_mediaWindow?.IsLoaded == true, false);
            PublishRemoteState();
        }

        private void MediaWindow_Closed(object? sender, EventArgs e)
        {
            // Both handlers come off the closed window, so it raises nothing more into this one.
            if (sender is MediaWindow mediaWindow)
            {
                mediaWindow.PlaybackCompleted -= MediaWindow_PlaybackCompleted;
                mediaWindow.Closed -= MediaWindow_Closed;
            }

            // Clearing the field makes the next open build a new display through
            // EnsureMediaWindow.
            _mediaWindow = null;
            ClearLoadedEntry();
            ResumeBackgroundMusicAfterKaraoke();
            UpdateTransportState(false, false);
            PublishRemoteState();
        }

        /// <summary>Forgets the loaded entry and empties the preview and the karaoke waveform.</summary>
        private void ClearLoadedEntry()
        {
            _loadedPlaylistEntry = null;
            _isPlaybackActive = false;
            _hasPlaybackStartedForLoadedEntry = false;
            StopPreviewPlayback();
            // The karaoke waveform is emptied at once; a load still running for the old entry is
            // then dropped by its reference check.
            _karaokeWaveform = WaveformData.Empty;
            DrawWaveform(WaveformLeftCanvas, WaveformLeftPath, _karaokeWaveform);
        }

        /// <summary>
        /// A sung entry goes behind the waiting ones (by fair rotation when that is on), or leaves
        /// the queue when completed entries are removed automatically.
        /// </summary>
        private void MarkPlaylistEntryPlayed(PlaylistEntry entry)
        {
            entry.HasBeenPlayed = true;
            // With automatic removal on, the rotation or sort below is skipped and the method ends
            // after RemoveCompletedPlaylistEntries.
            if (_settings.AutoRemoveCompletedPlaylistEntries)
            {
                RemoveCompletedPlaylistEntries();
                return;
            }

            if (_settings.UseFairPlaylistRotation)
            {
                ApplyFairPlaylistRotation();
            }
            else
            {
                SortPlaylistByPlayedState();
            }

            SavePlaylist();
            UpdatePlaylistButtons();
        }

        /// <summary>The display may take the focus when it opens; the host keeps working here.</summary>
        private void ActivateControlWindow()
        {
            Activate();
        }

        private void UpdateTransportState(bool isDisplayOpen, bool isPlaying)
        {
            // The display counts as loaded only when it is open and an entry is set; Stop and the
            // seek slider follow that, while Play/Pause always stays usable.
            var isLoaded = isDisplayOpen && _loadedPlaylistEntry is not null;
            PlayPauseButton.Content = isPlaying ? "Pause" : "Play";
            StopButton.IsEnabled = isLoaded;
            PlaybackSlider.IsEnabled = isLoaded;
            // The flag brackets the programmatic IsChecked change and is lowered right after it,
            // so only this assignment sees it raised.
            _suppressDisplayActiveChange = true;
            DisplayActiveCheckBox.IsChecked = isDisplayOpen;
            _suppressDisplayActiveChange = false;
        }

        private void StartPlaybackTimers()
        {
            _positionTimer.Start();
            _vuMeterTimer.Start();
        }

        /// <summary>
        /// Moves the sliders, time labels and waveform markers with both players, and keeps the
        /// preview in step with the display.
        /// </summary>
        private void PositionTimer_Tick(object? sender, EventArgs e)
        {
            // The karaoke side updates only while the display holds a loaded entry, so after Stop
            // the slider, labels and waveform marker keep their last values.
            if (_mediaWindow?.IsLoaded == true && _loadedPlaylistEntry is not null)
            {
                var position = _mediaWindow.GetCurrentPosition();
                var duration = _mediaWindow.GetDuration();
                // During a drag the slider and labels keep the dragged value, while the waveform
                // marker and preview still follow the real position.
                if (!_isPlaybackSliderDragging)
                {
                    // Slider units are seconds of source time, and
                    // PlaybackSlider_PreviewMouseLeftButtonUp hands them back to Seek unchanged.
                    PlaybackSlider.Maximum = duration.TotalSeconds;
                    PlaybackSlider.Value = position.TotalSeconds;
                    UpdateSliderTimeLabels(position, duration);
                }

                MoveWaveformPositionLine(WaveformLeftCanvas, WaveformKaraokePositionLine, position, duration);
                SyncPreviewPosition(position);
                UpdatePlaylistRemainingTime();
            }

            // Background music updates on its own, even with no karaoke entry loaded, because
            // PlayBackgroundMusicEntry also starts this timer.
            if (_backgroundMusicReader is { } reader)
            {
                if (!_isBackgroundSliderDragging)
                {
                    BackgroundMusicSlider.Maximum = reader.TotalTime.TotalSeconds;
                    BackgroundMusicSlider.Value = reader.CurrentTime.TotalSeconds;
                    BackgroundCurrentTimeTextBlock.Text = FormatTimestamp(reader.CurrentTime);
                    BackgroundDurationTextBlock.Text = FormatTimestamp(reader.TotalTime);
                }

                MoveWaveformPositionLine(WaveformRightCanvas, WaveformBackgroundPositionLine, reader.CurrentTime, reader.TotalTime);
            }
        }

        /// <summary>
        /// Positions come in source time. With a tempo change the labels show the time as heard, so
        /// at +25 % a 5:00 track shows 4:00.
        /// </summary>
        private void UpdateSliderTimeLabels(TimeSpan position, TimeSpan duration)
        {
            var tempoChangePercent = _loadedPlaylistEntry is { } entry && SupportsTempoChange(entry) ? entry.TempoChangePercent : 0;
            // Speed has a floor of 0.01 so that a tempo of -100 % cannot divide by zero. At -50 %
            // a 5:00 track shows 10:00; at -100 % the labels show 100 times the source time.
            var speed = Math.Max(0.01, 1 + tempoChangePercent / 100.0);
            CurrentTimeTextBlock.Text = FormatTimestamp(position / speed);
            DurationTextBlock.Text = FormatTimestamp(duration / speed);
        }

        /// <summary>"4:05", or "1:02:05" from an hour up.</summary>
        private static string FormatTimestamp(TimeSpan time)
        {
            // Negative times show as 0:00.
            time = time < TimeSpan.Zero ? TimeSpan.Zero : time;
            // 3600 seconds shows as 1:00:00, while 59:59 stays in m:ss form with the minutes not
            // padded.
            return time.ToString(time.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss");
        }

        private void PlaybackSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Set in the preview phase, before the slider moves its thumb, so the timer stops
            // overwriting the value from the first press.
            _isPlaybackSliderDragging = true;
        }

        /// <summary>The seek happens when the thumb is let go, not on every value it passes.</summary>
        private void PlaybackSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A release with no loaded entry only ends the drag; the next timer tick puts the
            // thumb back where the display is.
            _isPlaybackSliderDragging = false;
            if (_mediaWindow?.IsLoaded == true && _loadedPlaylistEntry is not null)
            {
                _mediaWindow.Seek(TimeSpan.FromSeconds(PlaybackSlider.Value));
            }
        }

        private void PlaybackSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Only dragged values are labelled here; values that the timer sets are labelled in
            // PositionTimer_Tick.
            if (_isPlaybackSliderDragging && _mediaWindow is not null)
            {
                UpdateSliderTimeLabels(TimeSpan.FromSeconds(e.NewValue), _mediaWindow.GetDuration());
            }
        }

        /// <summary>
        /// Stops the muted preview players and shows the background picture in the preview.
        /// </summary>
        private void StopPreviewPlayback()
        {
            // Every preview view is collapsed here, so ShowPreviewAsync only needs to show the one
            // that fits the media.
            _previewVideoPlayer.Stop();
            _previewYouTubePlayer.Reset();
            PreviewKaraokeImage.Source = null;
            PreviewKaraokeViewbox.Visibility = Visibility.Collapsed;
            PreviewVideoView.Visibility = Visibility.Collapsed;
            PreviewYouTubeView.Visibility = Visibility.Collapsed;
            PreviewAudioOnlyView.Visibility = Visibility.Collapsed;
            PreviewBackgroundImage.Visibility = Visibility.Visible;
            UpdatePreviewNextSingerOverlayVisibility();
        }

        /// <summary>
        /// Shows what the display shows: the same CD+G picture, the video or YouTube muted, or the
        /// title of an MP3 alone.
        /// </summary>
        private async Task ShowPreviewAsync(PlayableMedia media, bool autoplay)
        {
            PreviewBackgroundImage.Visibility = Visibility.Collapsed;
            switch (media.Kind)
            {
                case MediaKind.Video:
                    PreviewVideoView.Visibility = Visibility.Visible;
                    // With autoplay off, the preview is paused right after loading and waits for
                    // SetPreviewPlaying.
                    _previewVideoPlayer.Load(media.SourcePath);
                    if (!autoplay)
                    {
                        _previewVideoPlayer.Pause();
                    }

                    break;
                case MediaKind.YouTubeVideo:
                    PreviewYouTubeView.Visibility = Visibility.Visible;
                    await _previewYouTubePlayer.LoadVideoAsync(media.SourcePath, autoplay);
                    // Volume is set to zero after the load, so the preview makes no sound of its
                    // own.
                    _previewYouTubePlayer.SetVolume(0);
                    break;
                case MediaKind.Audio:
                    PreviewAudioTrackTextBlock.Text = media.DisplayName;
                    PreviewAudioOnlyView.Visibility = Visibility.Visible;
                    break;
                // Every other kind shares the display's own rendered picture; with no display
                // window the image source is null.
                default:
                    PreviewKaraokeImage.Source = _mediaWindow?.KaraokeImage;
                    PreviewKaraokeViewbox.Visibility = Visibility.Visible;
                    break;
            }

            UpdatePreviewNextSingerOverlayVisibility();
        }

        private void SetPreviewPlaying(bool playing)
        {
            if (PreviewVideoView.Visibility == Visibility.Visible)
            {
                if (playing)
                {
                    _previewVideoPlayer.Play();
                }
                else
                {
                    _previewVideoPlayer.Pause();
                }
            }

            if (PreviewYouTubeView.Visibility == Visibility.Visible)
            {
                if (playing)
                {
                    _previewYouTubePlayer.Play();
                }
                else
                {
                    _previewYouTubePlayer.Pause();
                }
            }
        }

        /// <summary>
        /// The preview follows the display, but is moved only when it drifts, so it plays smoothly.
        /// A karaoke session made again on another output device brings a new picture, which is
        /// picked up here too.
        /// </summary>
        private void SyncPreviewPosition(TimeSpan position)
        {
            // Example: with the display at 62.0 s and the preview at 60.0 s they differ by 2000
            // ms, which is over the 1500 ms tolerance, so the preview jumps to 62000 ms. At 61.0 s
            // the preview is left alone.
            if (PreviewVideoView.Visibility == Visibility.Visible &&
                Math.Abs(_previewVideoPlayer.PositionMilliseconds - position.TotalMilliseconds) > PreviewDriftTolerance.TotalMilliseconds)
            {
                _previewVideoPlayer.PositionMilliseconds = (long)position.TotalMilliseconds;
            }

            // Duration() makes the difference absolute, so a preview that runs ahead counts as
            // drift just like one that lags.
            if (PreviewYouTubeView.Visibility == Visibility.Visible &&
                (_previewYouTubePlayer.Position - position).Duration() > PreviewDriftTolerance)
            {
                _previewYouTubePlayer.Seek(position);
            }

            if (PreviewKaraokeViewbox.Visibility == Visibility.Visible)
            {
                PreviewKaraokeImage.Source = _mediaWindow?.KaraokeImage;
            }
        }

        /// <summary>
        /// Each meter shows the louder of the karaoke track and background music on its channel.
        /// YouTube's sound is measured by the preview controller, which meters the computer's output.
        /// </summary>
        private void VuMeterTimer_Tick(object? sender, EventArgs e)
        {
            var karaoke = _loadedPlaylistEntry?.SourceType == PlaylistSourceType.YouTube
                ? _previewYouTubePlayer.GetAndResetPeakLevel()
                : _mediaWindow?.GetAndResetPeakLevel() ?? StereoPeakLevel.Silent;
            // Each source is read and reset on every tick, so each reading holds the peak reached
            // since the previous tick; with no music playing the level is silent.
            var background = _backgroundMusicMeter?.GetAndResetPeakLevel() ?? StereoPeakLevel.Silent;
            SetMeterLevel(VuMeterLeftCanvas, VuMeterLeftFillRectangle, VuMeterLeftRedRectangle, Math.Max(karaoke.Left, background.Left));
            SetMeterLevel(VuMeterRightCanvas, VuMeterRightFillRectangle, VuMeterRightRedRectangle, Math.Max(karaoke.Right, background.Right));
        }

        /// <summary>The top fifth of a meter is its red part.</summary>
        private static void SetMeterLevel(Canvas canvas, System.Windows.Shapes.Rectangle fill, System.Windows.Shapes.Rectangle red, double level)
        {
            // Example with a 100-pixel-high canvas: level 0.9 gives an 80-pixel fill and a
            // 10-pixel red bar whose bottom sits at 80, while level 0.5 gives a 50-pixel fill and
            // no red.
            const double RedFrom = 0.8;
            var height = canvas.ActualHeight;
            fill.Width = canvas.ActualWidth;
            red.Width = canvas.ActualWidth;
            fill.Height = height * Math.Min(level, RedFrom);
            red.Height = height * Math.Max(0, level - RedFrom);
            Canvas.SetBottom(fill, 0);
            Canvas.SetBottom(red, height * RedFrom);
        }

        private async Task LoadKaraokeWaveformAsync(PlaylistEntry entry, PlayableMedia media)
        {
            // The previous waveform is cleared first, so the panel never shows the old track while
            // the new one decodes.
            _karaokeWaveform = WaveformData.Empty;
            DrawWaveform(WaveformLeftCanvas, WaveformLeftPath, _karaokeWaveform);
            // A YouTube entry has no local file to decode, so its panel stays empty.
            if (media.Kind == MediaKind.YouTubeVideo)
            {
                return;
            }

            var waveform = await LoadWaveformAsync(media.SourcePath);
            // A waveform that arrives after another entry was loaded is dropped.
            if (ReferenceEquals(_loadedPlaylistEntry, entry))
            {
                _karaokeWaveform = waveform;
                DrawWaveform(WaveformLeftCanvas, WaveformLeftPath, _karaokeWaveform);
            }
        }

        /// <summary>
        /// A file whose audio cannot be decoded still plays where it can; its panel stays empty.
        /// </summary>
        private static async Task<WaveformData> LoadWaveformAsync(string filePath)
        {
            try
            {
                // Each track is reduced to WaveformBucketCount peaks.
                return await WaveformData.LoadAsync(filePath, WaveformBucketCount);
            }
            catch (Exception)
            {
                // Any exception yields the empty waveform, which DrawWaveform shows as a blank
                // panel.
                return WaveformData.Empty;
            }
        }

        /// <summary>The peaks are drawn mirrored around the middle of the panel.</summary>
        private static void DrawWaveform(Canvas canvas, System.Windows.Shapes.Path path, WaveformData waveform)
        {
            var width = canvas.ActualWidth;
            var middle = canvas.ActualHeight / 2;
            // A panel that is not yet laid out has zero size and is left empty;
            // WaveformCanvas_SizeChanged draws it again once it has a size.
            if (waveform.Peaks.Count == 0 || width <= 0 || middle <= 0)
            {
                path.Data = null;
                return;
            }

            // Example: 400 peaks on an 800-pixel canvas give a step of 2; on a 60-pixel-high
            // canvas a peak of 0.5 reaches 15 pixels above and below the middle line at 30.
            var step = width / waveform.Peaks.Count;
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                // The outline runs left to right along the upper edge, then back right to left
                // along the lower edge, and the figure is closed and filled, so the peaks form one
                // solid shape.
                context.BeginFigure(new System.Windows.Point(0, middle), isFilled: true, isClosed: true);
                for (var index = 0; index < waveform.Peaks.Count; index++)
                {
                    context.LineTo(new System.Windows.Point(index * step, middle - waveform.Peaks[index] * middle), isStroked: true, isSmoothJoin: false);
                }

                for (var index = waveform.Peaks.Count - 1; index >= 0; index--)
                {
                    context.LineTo(new System.Windows.Point(index * step, middle + waveform.Peaks[index] * middle), isStroked: true, isSmoothJoin: false);
                }
            }

            // Freezing makes the geometry read-only, which lets WPF skip change tracking for it.
            geometry.Freeze();
            path.Data = geometry;
        }

        private static void MoveWaveformPositionLine(Canvas canvas, System.Windows.Shapes.Line line, TimeSpan position, TimeSpan duration)
        {
            // Position over duration is clamped to 0..1, so a position past the end stays at the
            // right edge and a zero duration puts the line at 0. Example: 90 s of 180 s on a
            // 400-pixel canvas puts the line at x = 200.
            var x = duration > TimeSpan.Zero ? canvas.ActualWidth * Math.Clamp(position / duration, 0, 1) : 0;
            line.X1 = x;
            line.X2 = x;
            line.Y1 = 0;
            line.Y2 = canvas.ActualHeight;
        }

        /// <summary>The left panel is the karaoke track, the right one background music.</summary>
        private void WaveformCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Any sender other than the left canvas is treated as the right, background-music
            // panel.
            if (ReferenceEquals(sender, WaveformLeftCanvas))
            {
                DrawWaveform(WaveformLeftCanvas, WaveformLeftPath, _karaokeWaveform);
            }
            else
            {
                DrawWaveform(WaveformRightCanvas, WaveformRightPath, _backgroundWaveform);
            }
        }

        private float GetBackgroundMusicVolumeScalar()
        {
            // A stored 40 gives 0.4, while 150 gives 1.0 and -10 gives 0.
            return Math.Clamp(_settings.BackgroundMusicVolumePercent, 0, 100) / 100f;
        }

        private void LoadBackgroundMusicEntries()
        {
            _backgroundMusicEntries.Clear();
            // Paths whose files are gone are left out of the list. The settings keep them until
            // SaveBackgroundMusicEntries writes the list back.
            foreach (var filePath in _settings.BackgroundMusicFilePaths.Where(File.Exists))
            {
                _backgroundMusicEntries.Add(CreateBackgroundMusicEntry(filePath));
            }
        }

        private static BackgroundMusicEntry CreateBackgroundMusicEntry(string filePath)
        {
            // The title is only the file name without its extension.
            return new BackgroundMusicEntry { FilePath = filePath, TrackTitle = Path.GetFileNameWithoutExtension(filePath) };
        }

        private void SaveBackgroundMusicEntries()
        {
            // Only paths are stored, in list order, so the order set by dragging survives and
            // titles are rebuilt from file names on load.
            _settings.BackgroundMusicFilePaths = _backgroundMusicEntries.Select(entry => entry.FilePath).ToList();
            _settingsService.Save(_settings);
        }

        /// <summary>
        /// Plays one track through NAudio on the chosen output device, metered for the VU meters.
        /// </summary>
        private void PlayBackgroundMusicEntry(BackgroundMusicEntry entry)
        {
            // Any current track is stopped and released first, with its handler unhooked, so
            // replacing it does not trigger autoplay.
            StopBackgroundMusic();
            try
            {
                // The volume is set on the reader, and FadeBackgroundMusicAsync later changes that
                // same value.
                _backgroundMusicReader = new AudioFileReader(entry.FilePath) { Volume = GetBackgroundMusicVolumeScalar() };
                _backgroundMusicMeter = new PeakMeterWaveProvider(_backgroundMusicReader);
                // The device number is resolved from the same output device name that
                // EnsureMediaWindow gives the display.
                _backgroundMusicOutput = new WaveOutEvent
                {
                    DeviceNumber = AudioOutputDeviceService.ResolveWaveOutDeviceNumber(_settings.AudioOutputDeviceName)
                };
                _backgroundMusicOutput.Init(_backgroundMusicMeter);
                // PlaybackStopped is hooked after Init and before Play, so the end of this track
                // reaches BackgroundMusicOutput_PlaybackStopped.
                _backgroundMusicOutput.PlaybackStopped += BackgroundMusicOutput_PlaybackStopped;
                _backgroundMusicOutput.Play();
            }
            catch (Exception exception)
            {
                // Decoders and output devices fail in many ways; each is shown to the host.
                StopBackgroundMusic();
                // No entry is marked current after a failure, so nothing continues from it.
                MessageBox.Show(this, exception.Message, "Cannot Play Background Music", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The entry becomes current only after playback has begun without error.
            _currentBackgroundMusicEntry = entry;
            entry.IsCurrentlyPlaying = true;
            BackgroundPlayPauseButton.Content = "Pause";
            // The position timer also moves the background slider, so it starts here even with no
            // karaoke loaded.
            StartPlaybackTimers();
            _ = LoadBackgroundWaveformAsync(entry);
            // Music started while a karaoke track plays waits for it, as the automatic pause does.
            if (_isPlaybackActive)
            {
                PauseBackgroundMusicForKaraoke();
            }
        }

        private async Task LoadBackgroundWaveformAsync(BackgroundMusicEntry entry)
        {
            var waveform = await LoadWaveformAsync(entry.FilePath);
            // The waveform is dropped if another track replaced this one, or music stopped, while
            // it decoded.
            if (ReferenceEquals(_currentBackgroundMusicEntry, entry))
            {
                _backgroundWaveform = waveform;
                DrawWaveform(WaveformRightCanvas, WaveformRightPath, _backgroundWaveform);
            }
        }

        private void StopBackgroundMusic()
        {
            // A running fade is cancelled first so it stops writing the volume; the fade also
            // checks for a null reader after each delay.
            CancelBackgroundFade();
            if (_backgroundMusicOutput is not null)
            {
                // Unhooked first, so only a track that ends by itself moves on to the next one.
                _backgroundMusicOutput.PlaybackStopped -= BackgroundMusicOutput_PlaybackStopped;
                // The output stops and is disposed before the reader, so nothing is still pulling
                // samples from a disposed reader.
                _backgroundMusicOutput.Stop();
                _backgroundMusicOutput.Dispose();
            }

            _backgroundMusicReader?.Dispose();
            _backgroundMusicOutput = null;
            _backgroundMusicReader = null;
            _backgroundMusicMeter = null;
            // Clearing the auto-pause mark means a stopped track does not start again when karaoke
            // ends.
            _backgroundMusicAutoPaused = false;
            if (_currentBackgroundMusicEntry is not null)
            {
                _currentBackgroundMusicEntry.IsCurrentlyPlaying = false;
                _currentBackgroundMusicEntry = null;
            }

            BackgroundPlayPauseButton.Content = "Play";
            BackgroundMusicSlider.Value = 0;
            BackgroundCurrentTimeTextBlock.Text = FormatTimestamp(TimeSpan.Zero);
            BackgroundDurationTextBlock.Text = FormatTimestamp(TimeSpan.Zero);
            _backgroundWaveform = WaveformData.Empty;
            DrawWaveform(WaveformRightCanvas, WaveformRightPath, _backgroundWaveform);
        }

        /// <summary>
        /// With autoplay on, the list plays on from the track that ended and starts over after the
        /// last one.
        /// </summary>
        private void BackgroundMusicOutput_PlaybackStopped(object? sender, StoppedEventArgs e)
        {
            // Captured before StopBackgroundMusic clears it, because the next index is counted
            // from it.
            var finishedEntry = _currentBackgroundMusicEntry;
            StopBackgroundMusic();
            // A stop caused by an error does not move on to the next track.
            if (e.Exception is null &&
                finishedEntry is not null &&
                _settings.BackgroundPlaylistAutoplayEnabled &&
                _backgroundMusicEntries.Count > 0)
            {
                // Example with 3 tracks: after index 2 comes (2 + 1) % 3 = 0. If the finished
                // track is no longer in the list, IndexOf gives -1 and play starts at index 0.
                var nextIndex = (_backgroundMusicEntries.IndexOf(finishedEntry) + 1) % _backgroundMusicEntries.Count;
                PlayBackgroundMusicEntry(_backgroundMusicEntries[nextIndex]);
            }
        }

        /// <summary>
        /// When a karaoke track starts, playing background music fades out and pauses; it is marked
        /// as paused for karaoke, so it comes back afterwards.
        /// </summary>
        private async void PauseBackgroundMusicForKaraoke()
        {
            // Only music that is playing is paused here; music that is paused or stopped is left
            // as it is, and no auto-pause mark is set for it.
            if (_backgroundMusicOutput?.PlaybackState != PlaybackState.Playing)
            {
                return;
            }

            // The mark is set before the fade, so a resume that arrives during the fade-out still
            // finds it.
            _backgroundMusicAutoPaused = true;
            // If a newer fade or a stop cancels this fade, the pause is skipped.
            if (await FadeBackgroundMusicAsync(0f))
            {
                // The null check covers music that was stopped during the fade.
                _backgroundMusicOutput?.Pause();
            }
        }

        /// <summary>
        /// Music paused for karaoke fades back in once the karaoke track has stopped or ended.
        /// </summary>
        private async void ResumeBackgroundMusicAfterKaraoke()
        {
            if (!_backgroundMusicAutoPaused || _backgroundMusicOutput is null || _backgroundMusicReader is null)
            {
                return;
            }

            // The mark is cleared first, so a second call does nothing.
            _backgroundMusicAutoPaused = false;
            // Any fade-out still running is cancelled and the volume is set to zero, so the fade
            // in starts from silence even if the fade-out was cut short.
            CancelBackgroundFade();
            _backgroundMusicReader.Volume = 0f;
            _backgroundMusicOutput.Play();
            // The fade in aims at the current setting, so a volume change made during karaoke
            // applies when the music returns.
            await FadeBackgroundMusicAsync(GetBackgroundMusicVolumeScalar());
        }

        /// <summary>
        /// Moves the volume to the target over a second. A newer fade or a stop cancels this one,
        /// which then returns false.
        /// </summary>
        private async Task<bool> FadeBackgroundMusicAsync(float targetVolume)
        {
            // The earlier fade is cancelled and this source becomes current before the first
            // delay, so only the newest fade goes on writing the volume.
            CancelBackgroundFade();
            using var cancellation = new CancellationTokenSource();
            _backgroundFadeCancellation = cancellation;
            try
            {
                // The start volume is read once. Example from 0.8 to 0: step 5 sets 0.8 - 0.8 * 5
                // / 20 = 0.6, and step 20 sets exactly 0.
                var startVolume = _backgroundMusicReader?.Volume ?? 0f;
                for (var step = 1; step <= BackgroundFadeSteps; step++)
                {
                    await Task.Delay(BackgroundFadeStepInterval, cancellation.Token);
                    // The reader is null once music stopped during the delay, which counts as
                    // cancelled.
                    if (_backgroundMusicReader is null)
                    {
                        return false;
                    }

                    _backgroundMusicReader.Volume = startVolume + (targetVolume - startVolume) * step / BackgroundFadeSteps;
                }

                return true;
            }
            catch (TaskCanceledException)
            {
                return false;
            }
            finally
            {
                // The field is cleared only if it still holds this source, because a newer fade
                // may already own it.
                if (ReferenceEquals(_backgroundFadeCancellation, cancellation))
                {
                    _backgroundFadeCancellation = null;
                }
            }
        }

        private void CancelBackgroundFade()
        {
            // The source is not disposed here; the fade that made it disposes it through its using
            // declaration.
            _backgroundFadeCancellation?.Cancel();
            _backgroundFadeCancellation = null;
        }

        private void BackgroundMusicVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // While _suppressBackgroundMusicVolumeChange is set, slider changes are neither
            // applied nor saved.
            if (_suppressBackgroundMusicVolumeChange)
            {
                return;
            }

            // Example: a slider value of 42.6 stores 43 and shows "43%".
            _settings.BackgroundMusicVolumePercent = (int)Math.Round(e.NewValue);
            BackgroundMusicVolumeValueTextBlock.Text = $"{_settings.BackgroundMusicVolumePercent}%";
            ApplyBackgroundMusicVolume();
            _settingsService.Save(_settings);
        }

        private void AddBackgroundTrackButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Add background music",
                Filter = "Audio files|*.mp3;*.wav;*.wma;*.m4a;*.aac|All files|*.*",
                Multiselect = true
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            foreach (var filePath in dialog.FileNames)
            {
                _backgroundMusicEntries.Add(CreateBackgroundMusicEntry(filePath));
            }

            // The whole list is saved after each add.
            SaveBackgroundMusicEntries();
        }

        private void RemoveBackgroundTrackButton_Click(object sender, RoutedEventArgs e)
        {
            if (BackgroundMusicDataGrid.SelectedItem is not BackgroundMusicEntry entry)
            {
                return;
            }

            // The playing track is stopped first, which unhooks its end handler, so autoplay
            // cannot continue from an entry that is no longer listed.
            if (ReferenceEquals(entry, _currentBackgroundMusicEntry))
            {
                StopBackgroundMusic();
            }

            _backgroundMusicEntries.Remove(entry);
            SaveBackgroundMusicEntries();
        }

        /// <summary>
        /// Pauses or resumes the current track; with none, plays the selected track or the first.
        /// A pause by the host is not undone when karaoke ends.
        /// </summary>
        private void BackgroundPlayPauseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_backgroundMusicOutput is { } output)
            {
                // Any fade is cancelled and the auto-pause mark cleared, so the host's choice wins
                // over a karaoke pause or resume in progress.
                CancelBackgroundFade();
                _backgroundMusicAutoPaused = false;
                if (output.PlaybackState == PlaybackState.Playing)
                {
                    output.Pause();
                    BackgroundPlayPauseButton.Content = "Play";
                }
                else
                {
                    // ApplyBackgroundMusicVolume runs before playing, since a cancelled fade can
                    // leave the reader's volume partway.
                    ApplyBackgroundMusicVolume();
                    output.Play();
                    BackgroundPlayPauseButton.Content = "Pause";
                }

                return;
            }

            // With no track loaded, the selected row plays, or else the first track; an empty list
            // does nothing.
            if ((BackgroundMusicDataGrid.SelectedItem as BackgroundMusicEntry ?? _backgroundMusicEntries.FirstOrDefault()) is { } entry)
            {
                PlayBackgroundMusicEntry(entry);
            }
        }

        private void BackgroundStopButton_Click(object sender, RoutedEventArgs e)
        {
            StopBackgroundMusic();
        }

        private void BackgroundPlaylistAutoplayCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            var autoplay = BackgroundPlaylistAutoplayCheckBox.IsChecked == true;
            // The setting is saved only on a real change, so a Changed event that matches the
            // stored value writes nothing.
            if (_settings.BackgroundPlaylistAutoplayEnabled == autoplay)
            {
                return;
            }

            _settings.BackgroundPlaylistAutoplayEnabled = autoplay;
            _settingsService.Save(_settings);
        }

        private void BackgroundMusicSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isBackgroundSliderDragging = true;
        }

        private void BackgroundMusicSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isBackgroundSliderDragging = false;
            if (_backgroundMusicReader is not null)
            {
                // Seeking goes through the reader's CurrentTime when the thumb is released; a
                // release with no track only ends the drag.
                _backgroundMusicReader.CurrentTime = TimeSpan.FromSeconds(BackgroundMusicSlider.Value);
            }
        }

        private void BackgroundMusicSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isBackgroundSliderDragging)
            {
                BackgroundCurrentTimeTextBlock.Text = FormatTimestamp(TimeSpan.FromSeconds(e.NewValue));
            }
        }

        private void BackgroundMusicDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _backgroundMusicDragStartPoint = e.GetPosition(BackgroundMusicDataGrid);
            // The row is found from the element that was pressed; a press outside every row leaves
            // no drag source.
            _backgroundMusicDragSource = FindVisualParent<DataGridRow>(e.OriginalSource as DependencyObject)?.Item as BackgroundMusicEntry;
        }

        private void BackgroundMusicDataGrid_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _backgroundMusicDragSource is null)
            {
                return;
            }

            var delta = e.GetPosition(BackgroundMusicDataGrid) - _backgroundMusicDragStartPoint;
            // A drag starts only after the pointer moves past the system's minimum distance on one
            // axis, so a click or double-click does not start one.
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            try
            {
                // DoDragDrop returns when the drag ends; the source is cleared in both cases, so
                // the next drag needs a fresh press.
                DragDrop.DoDragDrop(BackgroundMusicDataGrid, _backgroundMusicDragSource, DragDropEffects.Move);
            }
            finally
            {
                _backgroundMusicDragSource = null;
            }
        }

        private void BackgroundMusicDataGrid_DragOver(object sender, DragEventArgs e)
        {
            // Only a BackgroundMusicEntry can be moved here; any other data shows the no-drop
            // cursor.
            e.Effects = e.Data.GetData(typeof(BackgroundMusicEntry)) is BackgroundMusicEntry ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>The dragged track takes the place of the row it is dropped on; below the rows it goes last.</summary>
        private void BackgroundMusicDataGrid_Drop(object sender, DragEventArgs e)
        {
            // Data that is not an entry of this list is ignored and left unhandled.
            if (e.Data.GetData(typeof(BackgroundMusicEntry)) is not BackgroundMusicEntry entry || !_backgroundMusicEntries.Contains(entry))
            {
                return;
            }

            e.Handled = true;
            // Example with tracks A, B, C: dropping A on C moves it to index 2 and gives B, C, A,
            // and dropping it below the rows also gives index 2. Dropping a track on itself
            // changes nothing.
            var targetIndex = FindVisualParent<DataGridRow>(e.OriginalSource as DependencyObject)?.Item is BackgroundMusicEntry target
                ? _backgroundMusicEntries.IndexOf(target)
                : _backgroundMusicEntries.Count - 1;
            var currentIndex = _backgroundMusicEntries.IndexOf(entry);
            if (targetIndex < 0 || targetIndex == currentIndex)
            {
                return;
            }

            _backgroundMusicEntries.Move(currentIndex, targetIndex);
            // The moved track stays selected.
            BackgroundMusicDataGrid.SelectedItem = entry;
            SaveBackgroundMusicEntries();
        }

        private void BackgroundMusicDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click on a row plays it at once and replaces any current track; a
            // double-click outside the rows does nothing.
            if (FindVisualParent<DataGridRow>(e.OriginalSource as DependencyObject)?.Item is BackgroundMusicEntry entry)
            {
                PlayBackgroundMusicEntry(entry);
            }
        }

        private void BackgroundMusicDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RemoveBackgroundTrackButton.IsEnabled = BackgroundMusicDataGrid.SelectedItem is BackgroundMusicEntry;
        }

        /// <summary>
        /// _isPollingOnlineRequests keeps overlapping polls from the timer, the live channel and
        /// the first call from running at the same time and importing the same request twice.
        /// </summary>
        private readonly DispatcherTimer _onlineRequestPollingTimer;
        private CancellationTokenSource? _onlineRequestNotificationCancellation;
        private bool _isPollingOnlineRequests;

        private bool AreOnlineRequestsEnabled()
        {
            return _settings.OnlineRequests.HasActiveSession;
        }

        private void OnlineRequestsButton_Click(object sender, RoutedEventArgs e)
        {
            HandleOnlineRequestsButtonClickAsync();
        }

        private async void OnlineRequestPollingTimer_Tick(object? sender, EventArgs e)
        {
            await PollOnlineRequestsAsync();
        }

        /// <summary>
        /// Brings new requests into the queue. Requests already imported are skipped, the sync time
        /// moves to the newest request seen, and a pop-up lists the new ones when wanted. A session
        /// that has run out is cleared instead. The service being out of reach is not an error:
        /// the next tick tries again.
        /// </summary>
        private async Task PollOnlineRequestsAsync()
        {
            // A poll already running, or no active session, makes this call return at once.
            if (_isPollingOnlineRequests || !AreOnlineRequestsEnabled())
            {
                return;
            }

            // An expired session is cleared and saved, then the polling state, button and playback
            // background are refreshed to match the settings.
            if (_onlineRequestSessionCleanupService.ClearIfExpired(_settings))
            {
                _settingsService.Save(_settings);
                UpdateOnlineRequestPollingState();
                UpdateOnlineRequestsButton();
                ApplyConfiguredPlaybackBackground();
                return;
            }

            // The flag is set only after the expiry check, and finally resets it even when the
            // service call throws.
            _isPollingOnlineRequests = true;
            try
            {
                var onlineRequests = _settings.OnlineRequests;
                var requests = await _onlineRequestService.ListRequestsAsync(onlineRequests);
                // Ids imported before are filtered out with ordinal comparison, and the new
                // requests enter the queue in submission order, oldest first.
                var newRequests = requests
                    .Where(request => !onlineRequests.ImportedRequestIds.Contains(request.RequestId, StringComparer.Ordinal))
                    .OrderBy(request => request.SubmittedUtc)
                    .ToList();
                foreach (var request in newRequests)
                {
                    AddOnlineRequestPlaylistEntry(request);
                    // Each id is recorded as its entry is added, so a later poll skips it even if
                    // the service lists it again.
                    onlineRequests.ImportedRequestIds.Add(request.RequestId);
                }

                if (requests.Count > 0)
                {
                    // The sync time moves to the newest submission among all listed requests, not
                    // only the new ones; an empty list leaves it alone and saves nothing.
                    onlineRequests.LastSyncUtc = requests.Max(request => request.SubmittedUtc);
                    _settingsService.Save(_settings);
                }

                if (newRequests.Count > 0 && onlineRequests.ShowRequestPopups)
                {
                    // The pop-up opens without blocking, so polling and playback carry on.
                    new OnlineRequestPopupWindow(newRequests) { Owner = this }.Show();
                }
            }
            catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or TaskCanceledException or System.Text.Json.JsonException)
            {
            }
            finally
            {
                _isPollingOnlineRequests = false;
            }
        }

        /// <summary>
        /// The live channel polls as soon as the service announces a request. When it cannot
        /// connect or drops, the 30-second polling still brings requests in.
        /// </summary>
        private async Task ListenForOnlineRequestNotificationsAsync(CancellationToken cancellationToken)
        {
            // Cancellation from StopOnlineRequestNotifications ends here quietly, and so do
            // connection and message errors, leaving the polling timer to bring requests in.
            try
            {
                // Both callbacks go through the dispatcher, so polling and the tooltip change run
                // on the UI thread whichever thread calls them; the unwrapped task completes when
                // the poll does.
                await _onlineRequestService.ListenForNotificationsAsync(
                    _settings.OnlineRequests,
                    () => Dispatcher.InvokeAsync(PollOnlineRequestsAsync).Task.Unwrap(),
                    connected => Dispatcher.InvokeAsync(() => OnlineRequestsButton.ToolTip = connected
                        ? "New requests arrive at once."
                        : "New requests are checked every 30 seconds.").Task,
                    cancellationToken);
            }
            catch (Exception exception) when (exception is System.Net.WebSockets.WebSocketException or OperationCanceledException or System.Text.Json.JsonException or UriFormatException)
            {
            }
        }

        private void StopOnlineRequestNotifications()
        {
            // Cancel comes before Dispose so the listener sees the cancellation, and the field is
            // nulled so UpdateOnlineRequestPollingState makes a fresh source next time.
            _onlineRequestNotificationCancellation?.Cancel();
            _onlineRequestNotificationCancellation?.Dispose();
            _onlineRequestNotificationCancellation = null;
        }

        /// <summary>
        /// Polling and the live channel run exactly while a session is active; starting them polls
        /// at once.
        /// </summary>
        private void UpdateOnlineRequestPollingState()
        {
            if (!AreOnlineRequestsEnabled())
            {
                _onlineRequestPollingTimer.Stop();
                StopOnlineRequestNotifications();
                return;
            }

            // An enabled timer means the channel is already listening, so a repeated call starts
            // nothing twice.
            if (_onlineRequestPollingTimer.IsEnabled)
            {
                return;
            }

            _onlineRequestPollingTimer.Start();
            // The channel gets its own source, and the first poll runs right away instead of
            // waiting for the first tick.
            _onlineRequestNotificationCancellation = new CancellationTokenSource();
            _ = ListenForOnlineRequestNotificationsAsync(_onlineRequestNotificationCancellation.Token);
            _ = PollOnlineRequestsAsync();
        }

        private void UpdateOnlineRequestsButton()
        {
            // The session code is shown while a session is active.
            OnlineRequestsButton.Content = AreOnlineRequestsEnabled()
                ? $"Online Requests: On ({_settings.OnlineRequests.SessionCode})"
                : "Online Requests: Off";
        }

        private sealed record PlaylistQueueSourceItem(PlaylistEntry Entry, int Position);
        private sealed record PlaylistQueueRoundItem(PlaylistEntry Entry, int Round, int SingerOrder, int OriginalPosition);

        private void AttachPlaylistRowEventSetters(Style rowStyle)
        {
            // Handlers go on the row style, so every row the DataGrid generates gets right-click
            // and double-click handling.
            rowStyle.Setters.Add(new EventSetter(
                UIElement.PreviewMouseRightButtonDownEvent,
                new MouseButtonEventHandler(PlaylistDataGridRow_PreviewMouseRightButtonDown)));
            rowStyle.Setters.Add(new EventSetter(
                System.Windows.Controls.Control.MouseDoubleClickEvent,
                new MouseButtonEventHandler(PlaylistDataGridRow_MouseDoubleClick)));
        }

        private async void HandleOnlineRequestsButtonClickAsync()
        {
            // With no session the button opens setup; with one it turns requests off.
            if (!AreOnlineRequestsEnabled())
            {
                OpenOnlineRequestsSetup();
                return;
            }

            // The button is disabled and polling and the live channel stopped before the await, so
            // no poll runs during the shutdown and a second click cannot start another.
            OnlineRequestsButton.IsEnabled = false;
            _onlineRequestPollingTimer.Stop();
            StopOnlineRequestNotifications();

            try
            {
                await DisableOnlineRequestSessionAsync();
                _settingsService.Save(_settings);
                // The background picture is worked out again from the saved settings, then sent to
                // the preview and, if open, to the display.
                _backgroundImagePath = ResolveBackgroundImagePath(_settings.PlaybackBackgroundImagePath);
                UpdatePreviewBackgroundImage();

                _mediaWindow?.SetCompletionBackground(_backgroundImagePath);
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    this,
                    exception.Message,
                    "Disable Online Requests Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Polling state and the button follow the settings whatever happened: if disabling
                // failed and the session is still active, the stopped timer and channel start
                // again.
                UpdateOnlineRequestPollingState();
                UpdateOnlineRequestsButton();
                OnlineRequestsButton.IsEnabled = true;
            }
        }
    }
}
