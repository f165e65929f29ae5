/*
 * Loads saved settings into the main window's controls and writes each later control change back
 * through the settings service. It also handles the playlist actions that depend on those
 * settings: import, export, clearing, removing played entries and marking tracks bad. It edits the
 * key and tempo of the selected playlist entry, and pushes each change to the media window when
 * that entry is the one loaded there. Code that writes to a control sets one of the _suppress
 * flags first and clears it afterwards, so that the control's change handler does not treat its
 * own echo as user input. The _settings object is shared by every handler, and each change is
 * saved right after it is made.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using ZalsaTia.Professional.Models;
using ZalsaTia.Professional.Services;

namespace ZalsaTia.Professional;

public partial class MainWindow : Window
{
    /// <summary>
    /// Tempo changes run from -50 percent up to this value; NormalizeTempoChange clamps to that
    /// range, so 150 becomes 100 and -80 becomes -50.
    /// </summary>
    private const int MaximumTempoChangePercent = 100;
    /// <summary>A minute covers any intro; the track's own length caps the cue as well.</summary>
    private const int MaximumAutoQueueSeconds = 60;
    /// <summary>
    /// Set only while code writes the key text box, so PlaybackKeyTextBox_TextChanged skips that
    /// write instead of applying it again to the selected entry.
    /// </summary>
    private bool _suppressPlaybackKeyChange;
    /// <summary>
    /// Same role as the key flag, for the tempo text box and PlaybackTempoTextBox_TextChanged.
    /// </summary>
    private bool _suppressPlaybackTempoChange;
    /// <summary>
    /// Set around SetAutoQueueSecondsText so that AutoQueueSecondsTextBox_TextChanged does not save
    /// a value the code itself put into the box.
    /// </summary>
    private bool _suppressAutoQueueSecondsChange;
    /// <summary>
    /// Lets SetMasterVolumeControls move the slider without MasterVolumeSlider_ValueChanged saving
    /// the setting and publishing remote state.
    /// </summary>
    private bool _suppressMasterVolumeChange;
    /// <summary>
    /// Guards the background music slider while SetBackgroundMusicVolumeControls fills it from the
    /// settings.
    /// </summary>
    private bool _suppressBackgroundMusicVolumeChange;
    /// <summary>
    /// Mute state for the monitor output; it lives only in this field, so the saved master percent
    /// stays intact and unmuting restores it.
    /// </summary>
    private bool _isMonitorMuted;

    /// <summary>
    /// Reads the settings and pushes them into the controls through the same methods that keep
    /// them in line later; change handlers that fire meanwhile see _isInitializing. An online
    /// request session that ran out while the program was closed is cleared here.
    /// </summary>
    private void LoadSettings()
    {
        _settings = _settingsService.Load();
        if (!string.IsNullOrWhiteSpace(_settings.LastUsedDatabasePath))
        {
            // The stored database path is applied before the later steps here, which read
            // favorites, comments and singer names through the library index.
            _libraryIndexService.SetDatabasePath(_settings.LastUsedDatabasePath);
        }

        // The host token is not in the settings file; it is kept protected for this user.
        _settings.OnlineRequests.HostToken = new OnlineRequestCredentialStore().Load();
        // The settings are written back only when an expired session was actually cleared, so an
        // ordinary start does not save.
        if (_onlineRequestSessionCleanupService.ClearIfExpired(_settings))
        {
            _settingsService.Save(_settings);
        }

        // The resolved path is kept in _backgroundImagePath, which ActivatePlaybackDisplay later
        // hands to the media window as its completion background.
        _backgroundImagePath = ResolveBackgroundImagePath(_settings.PlaybackBackgroundImagePath);
        UpdatePreviewBackgroundImage();
        // A missing display name is passed as an empty string rather than null.
        SelectPlaybackDisplay(_settings.PlaybackDisplayDeviceName ?? string.Empty);
        // The volume setters also push the levels to the media window and the background music
        // reader, so the loaded volumes take effect at once.
        SetMasterVolumeControls();
        SetBackgroundMusicVolumeControls();
        SetPlaylistColumnVisibilityControls();
        ApplyPlaylistColumnDisplayIndexes();
        LoadStoredSingerNames();
        UpdatePlaybackModeMenu();
        // Handlers that do not check _isInitializing compare the box with the setting first; the
        // values set here already match, so those handlers return without saving.
        AutoRemoveCompletedCheckBox.IsChecked = _settings.AutoRemoveCompletedPlaylistEntries;
        StoreSingerNamesCheckBox.IsChecked = _settings.StoreSingerNames;
        FairPlaylistRotationCheckBox.IsChecked = _settings.UseFairPlaylistRotation;
        UpdateFairPlaylistRotationLabel();
        NextSingerOverlayCheckBox.IsChecked = _settings.ShowNextSingerOverlay;
        AutoQueueCheckBox.IsChecked = _settings.KaraokeAutoQueueEnabled;
        // A stored value outside 0 to 60 is shown clamped, but the setting itself is not rewritten
        // until the user edits the box.
        SetAutoQueueSecondsText(Math.Clamp(_settings.KaraokeAutoQueueSeconds, 0, MaximumAutoQueueSeconds));
        // Runs after the auto-queue check box is set, because the seconds box is enabled from that
        // check box.
        UpdateAutoQueueSecondsState();
        BackgroundPlaylistAutoplayCheckBox.IsChecked = _settings.BackgroundPlaylistAutoplayEnabled;
        LoadBackgroundMusicEntries();
        UpdateOnlineRequestPollingState();
        UpdateOnlineRequestsButton();
    }

    private void BadTracksMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // The message lists one file path per line, or a single sentence when no track is marked
        // bad.
        var badTracks = _libraryIndexService.GetBadTracks();
        MessageBox.Show(
            this,
            badTracks.Count == 0
                ? "No tracks are marked bad."
                : $"These tracks are marked bad and left out of searches. The list is also kept in {AppPaths.BadTracksListPath}.\n\n"
                  + string.Join("\n", badTracks.Select(track => track.FilePath)),
            "Bad Tracks",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Only local files with a path can be marked, because the library index keys bad tracks by
    /// file path; requests and online entries in the selection are ignored.
    /// </summary>
    private void SetSelectedPlaylistTrackBad(bool isBad)
    {
        List<PlaylistEntry> selectedEntries = GetSelectedPlaylistEntries()
            .Where(entry => entry.SourceType == PlaylistSourceType.LocalFile
                && !string.IsNullOrWhiteSpace(entry.FilePath))
            .ToList();
        // With nothing eligible selected, the method returns before touching the index or the
        // playlist.
        if (selectedEntries.Count == 0)
        {
            return;
        }

        try
        {
            // If SetBad throws part of the way through, the earlier entries stay changed, nothing
            // is removed from the playlist and the error is shown.
            foreach (PlaylistEntry entry in selectedEntries)
            {
                _libraryIndexService.SetBad(entry.FilePath, isBad);
            }

            // Marking a track bad also takes the selected entries off the playlist; clearing the
            // mark leaves the playlist as it is.
            if (isBad)
            {
                RemovePlaylistEntries(selectedEntries);
            }

            // An open search is run again so that its results reflect the new bad marks; the task
            // is not awaited.
            if (!string.IsNullOrWhiteSpace(LibrarySearchTextBox.Text))
            {
                _ = RefreshLibrarySearchResultsAsync(LibrarySearchTextBox.Text);
            }

            UpdatePlaylistButtons();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Bad Track Update Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Trims the name and upper-cases it with invariant rules, so " anna " becomes "ANNA"; every
    /// imported entry's singer name passes through this.
    /// </summary>
    private static string ToTitleCaseSingerName(string singerName)
    {
        return singerName.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// The menu and the media window are brought in line even when the mode is unchanged; only a
    /// real change is written to the settings.
    /// </summary>
    private void ApplyKaraokeScalingMode(string scalingMode)
    {
        string normalizedMode = NormalizeKaraokeScalingMode(scalingMode);
        if (string.Equals(_settings.KaraokeScalingMode, normalizedMode, StringComparison.Ordinal))
        {
            UpdatePlaybackModeMenu();
            _mediaWindow?.SetKaraokeScalingMode(normalizedMode);
            return;
        }

        _settings.KaraokeScalingMode = normalizedMode;
        _settingsService.Save(_settings);
        UpdatePlaybackModeMenu();
        _mediaWindow?.SetKaraokeScalingMode(normalizedMode);
    }

    private void UpdatePlaybackModeMenu()
    {
        // Exactly one of the two menu items ends up checked, because the stored mode is normalized
        // first.
        string normalizedMode = NormalizeKaraokeScalingMode(_settings.KaraokeScalingMode);
        SmoothPlaybackModeMenuItem.IsChecked = string.Equals(normalizedMode, SmoothScalingMode, StringComparison.Ordinal);
        SharpPlaybackModeMenuItem.IsChecked = string.Equals(normalizedMode, SharpScalingMode, StringComparison.Ordinal);
    }

    /// <summary>
    /// Only a case-insensitive match with the sharp mode gives sharp; any other text, null or empty
    /// gives smooth. For example "SHARP" gives the sharp constant and "blurry" gives smooth.
    /// </summary>
    private static string NormalizeKaraokeScalingMode(string scalingMode)
    {
        return string.Equals(scalingMode, SharpScalingMode, StringComparison.OrdinalIgnoreCase)
            ? SharpScalingMode
            : SmoothScalingMode;
    }

    private void ClearGridButton_Click(object sender, RoutedEventArgs e)
    {
        // The playlist is cleared only when the dialog returns true; closing or cancelling it
        // returns false or null and keeps the playlist.
        if (new ConfirmationDialogWindow(
            "Clear Playlist",
            "Clear Entire Playlist?",
            "This will remove all singer queue entries from the playlist. This action cannot be undone.",
            "Clear")
        {
            Owner = this
        }.ShowDialog() != true)
        {
            return;
        }

        ClearPlaylist();
    }

    private void ImportPlaylistButton_Click(object sender, RoutedEventArgs e)
    {
        // Import replaces the list, so it is refused while an entry is loaded or playback is
        // running.
        if (_loadedPlaylistEntry != null || _isPlaybackActive)
        {
            MessageBox.Show(
                this,
                "Stop the current karaoke track before importing a playlist.",
                "Playlist Import",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        OpenFileDialog dialog = new()
        {
            Title = "Import ZalsaTia playlist",
            Filter = "ZalsaTia playlist|*.vkjplaylist|JSON playlist|*.json|All files|*.*"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        List<PlaylistEntry> importedEntries;
        // Only file, access, JSON and data-format errors are reported here; any other exception is
        // not caught by this handler.
        try
        {
            importedEntries = _playlistService.Import(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            MessageBox.Show(
                this,
                "The playlist could not be imported.\n\n" + ex.Message,
                "Playlist Import Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        // An empty file does not clear the current playlist.
        if (importedEntries.Count == 0)
        {
            MessageBox.Show(
                this,
                "The selected playlist does not contain any entries.",
                "Playlist Import",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Confirmation is asked only when there is something to lose; into an empty playlist the
        // import goes straight in. The message uses "entry" for one and "entries" otherwise.
        if (_playlistEntries.Count > 0
            && new ConfirmationDialogWindow(
                "Import Playlist",
                "Replace Current Playlist?",
                $"Importing this file will replace the current playlist with {importedEntries.Count} entr{(importedEntries.Count == 1 ? "y" : "ies")}. This action cannot be undone.",
                "Replace")
            {
                Owner = this
            }.ShowDialog() != true)
        {
            return;
        }

        // Every imported entry is normalized by PreparePlaylistEntry before it joins the list, so
        // out-of-range keys and tempos are clamped and comments are synced with the library index.
        _playlistEntries.Clear();
        foreach (PlaylistEntry entry in importedEntries)
        {
            PreparePlaylistEntry(entry);
            _playlistEntries.Add(entry);
        }

        // After the loop the names are remembered, the list renumbered and saved, and then the
        // first entry is selected; index 0 exists because an empty import returned earlier.
        RememberSingerNames(_playlistEntries.Select(entry => entry.SingerName));
        RenumberPlaylist();
        SavePlaylist();
        PlaylistDataGrid.SelectedItem = _playlistEntries[0];
        PlaylistDataGrid.ScrollIntoView(_playlistEntries[0]);
        // Runs after the selection changes so that the key and tempo boxes show the first entry's
        // values.
        UpdatePlaybackKeyEditor();
        UpdatePlaylistButtons();

        // Local files without a known duration get it filled in by background tasks that are not
        // awaited, after the playlist has already been saved.
        foreach (PlaylistEntry entry in _playlistEntries.Where(entry => entry.SourceType == PlaylistSourceType.LocalFile && entry.DurationSeconds <= 0))
        {
            _ = PopulatePlaylistDurationAsync(entry);
        }
    }

    private void ExportPlaylistButton_Click(object sender, RoutedEventArgs e)
    {
        // An empty playlist is not exported; the button is also disabled in that state by
        // UpdatePlaybackKeyEditor.
        if (_playlistEntries.Count == 0)
        {
            return;
        }

        SaveFileDialog dialog = new()
        {
            Title = "Export ZalsaTia playlist",
            Filter = "ZalsaTia playlist|*.vkjplaylist|JSON playlist|*.json",
            DefaultExt = ".vkjplaylist",
            AddExtension = true,
            FileName = $"ZalsaTia-Playlist-{DateTime.Now:yyyy-MM-dd-HHmm}.vkjplaylist"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            _playlistService.Export(dialog.FileName, _playlistEntries);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(
                this,
                "The playlist could not be exported.\n\n" + ex.Message,
                "Playlist Export Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Besides emptying and saving the list, the loaded entry and the playback flags are reset, so
    /// the transport reflects that nothing is loaded while the media window's open state is kept.
    /// </summary>
    private void ClearPlaylist()
    {
        _playlistEntries.Clear();
        SavePlaylist();
        UpdateNextSingerOverlay();
        PlaylistDataGrid.SelectedItem = null;
        SelectedFileTextBlock.Text = "No file selected";
        _loadedPlaylistEntry = null;
        _isPlaybackActive = false;
        _hasPlaybackStartedForLoadedEntry = false;
        UpdatePlaybackKeyEditor();
        UpdatePlaylistButtons();
        UpdateTransportState(_mediaWindow?.IsLoaded == true, _isPlaybackActive);
    }

    private void RemoveCompletedButton_Click(object sender, RoutedEventArgs e)
    {
        RemoveCompletedPlaylistEntries();
    }

    /// <summary>
    /// Removes every entry marked as played and then reorders the queue, saves it and updates the
    /// selection.
    /// </summary>
    private void RemoveCompletedPlaylistEntries()
    {
        List<PlaylistEntry> completedEntries = _playlistEntries
            .Where(entry => entry.HasBeenPlayed)
            .ToList();
        // With nothing to remove, only the buttons are refreshed and no save is made.
        if (completedEntries.Count == 0)
        {
            UpdatePlaylistButtons();
            return;
        }

        foreach (PlaylistEntry completedEntry in completedEntries)
        {
            // Identity, not equality, decides whether the removed entry is the loaded one; if it
            // is, the reference is dropped so later key and tempo changes are not sent for it.
            if (ReferenceEquals(_loadedPlaylistEntry, completedEntry))
            {
                _loadedPlaylistEntry = null;
            }

            _playlistEntries.Remove(completedEntry);
        }

        // The queue ordering is applied again once the gaps are gone, and before the save, so the
        // stored file matches what is shown.
        ApplyPlaylistQueueOrdering();
        SavePlaylist();
        if (_playlistEntries.Count > 0)
        {
            PlaylistDataGrid.SelectedItem = _playlistEntries[0];
            PlaylistDataGrid.ScrollIntoView(_playlistEntries[0]);
        }
        else
        {
            PlaylistDataGrid.SelectedItem = null;
            SelectedFileTextBlock.Text = "No file selected";
            // The key editor is refreshed only when the list is now empty; otherwise the new
            // selection of the first entry drives it.
            UpdatePlaybackKeyEditor();
        }

        UpdatePlaylistButtons();
    }

    /// <summary>
    /// Brings an entry that came from outside, such as an import, into the shape the playlist
    /// expects.
    /// </summary>
    private void PreparePlaylistEntry(PlaylistEntry entry)
    {
        entry.SingerName = ToTitleCaseSingerName(entry.SingerName);
        // Keys stay within five semitones either way; a stored 8 becomes 5.
        entry.KeyChange = Math.Clamp(entry.KeyChange, -5, 5);
        entry.TempoChangePercent = NormalizeTempoChange(entry.TempoChangePercent);
        if (entry.SourceType == PlaylistSourceType.LocalFile && !string.IsNullOrWhiteSpace(entry.FilePath))
        {
            // Favorite state is taken from the library index rather than from the file, so the
            // current mark is used.
            entry.IsFavorite = _libraryIndexService.IsFavorite(entry.FilePath);
        }
        else if (entry.SourceType == PlaylistSourceType.YouTube)
        {
            entry.TrackTitle = YouTubeHtmlSearchService.NormalizeText(entry.TrackTitle);
        }

        // The comment in the library index wins over the comment carried by the entry; an entry's
        // comment is stored only when the index has none for that track.
        string commentSourceReference = GetTrackCommentSourceReference(entry);
        string storedComment = _libraryIndexService.GetTrackComment(entry.SourceType, commentSourceReference);
        if (storedComment.Length > 0)
        {
            entry.Comment = storedComment;
        }
        else if (!string.IsNullOrWhiteSpace(entry.Comment))
        {
            _libraryIndexService.SetTrackComment(entry.SourceType, commentSourceReference, entry.Comment);
            // The comment is read back after the write, so the entry holds the form the index
            // actually kept.
            entry.Comment = _libraryIndexService.GetTrackComment(entry.SourceType, commentSourceReference);
        }

        entry.SourceDisplay = ResolvePlaylistEntrySourceDisplay(entry.SourceType, entry.SourceReference, entry.FilePath);
    }

    /// <summary>
    /// Local files are identified by their path and all other sources by their source reference;
    /// comments are stored under this key.
    /// </summary>
    private static string GetTrackCommentSourceReference(PlaylistEntry entry)
    {
        return entry.SourceType == PlaylistSourceType.LocalFile
            ? entry.FilePath
            : entry.SourceReference;
    }

    /// <summary>
    /// Two entries share a comment only when their source types match. Local paths are compared
    /// ignoring case, and other references must match exactly.
    /// </summary>
    private static bool IsSameCommentTrack(PlaylistEntry left, PlaylistEntry right)
    {
        if (left.SourceType != right.SourceType)
        {
            return false;
        }

        StringComparison comparison = left.SourceType == PlaylistSourceType.LocalFile
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return string.Equals(
            GetTrackCommentSourceReference(left),
            GetTrackCommentSourceReference(right),
            comparison);
    }

    /// <summary>
    /// The equality check makes this a no-op when LoadSettings sets the box to the stored value, so
    /// no save happens at start-up.
    /// </summary>
    private void AutoRemoveCompletedCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        bool autoRemoveCompleted = AutoRemoveCompletedCheckBox.IsChecked == true;
        if (_settings.AutoRemoveCompletedPlaylistEntries == autoRemoveCompleted)
        {
            return;
        }

        _settings.AutoRemoveCompletedPlaylistEntries = autoRemoveCompleted;
        _settingsService.Save(_settings);
    }

    private void StoreSingerNamesCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        bool shouldStoreSingerNames = StoreSingerNamesCheckBox.IsChecked == true;
        if (_settings.StoreSingerNames == shouldStoreSingerNames)
        {
            return;
        }

        _settings.StoreSingerNames = shouldStoreSingerNames;
        _settingsService.Save(_settings);
        // The list of stored names is reloaded whenever the option is changed; turning it on also
        // records the singers already in the playlist.
        LoadStoredSingerNames();
        if (shouldStoreSingerNames)
        {
            RememberSingerNames(_playlistEntries.Select(entry => entry.SingerName));
        }
    }

    private void FairPlaylistRotationCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        // There is no equality check here, so each real change is saved; turning rotation on also
        // reorders the playlist at once and saves it.
        bool useFairPlaylistRotation = FairPlaylistRotationCheckBox.IsChecked == true;
        _settings.UseFairPlaylistRotation = useFairPlaylistRotation;
        UpdateFairPlaylistRotationLabel();
        if (useFairPlaylistRotation)
        {
            ApplyFairPlaylistRotation();
            SavePlaylist();
        }
        _settingsService.Save(_settings);
    }

    private void NextSingerOverlayCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        bool showNextSingerOverlay = NextSingerOverlayCheckBox.IsChecked == true;
        // When the value is unchanged, the overlay is still refreshed so it matches the setting.
        if (_settings.ShowNextSingerOverlay == showNextSingerOverlay)
        {
            UpdateNextSingerOverlay();
            return;
        }

        _settings.ShowNextSingerOverlay = showNextSingerOverlay;
        _settingsService.Save(_settings);
        // Turning the overlay on opens the playback display so that it can be seen; turning it off
        // only refreshes the overlay.
        if (showNextSingerOverlay)
        {
            EnsureNextSingerDisplayVisible();
        }
        else
        {
            UpdateNextSingerOverlay();
        }
    }

    private void EnsureNextSingerDisplayVisible()
    {
        ActivatePlaybackDisplay();
    }

    /// <summary>
    /// The media window is created if needed and given its background and overlay before it opens
    /// on the chosen display. The transport is then marked as loaded and focus returns to the
    /// control window.
    /// </summary>
    private void ActivatePlaybackDisplay()
    {
        MediaWindow mediaWindow = EnsureMediaWindow();
        mediaWindow.SetCompletionBackground(_backgroundImagePath);
        UpdateNextSingerOverlay();
        mediaWindow.OpenOnPlaybackDisplay(FullscreenCheckBox.IsChecked == true, GetSelectedPlaybackDisplayDeviceName(), false);
        UpdateTransportState(true, mediaWindow.IsPlaying);
        ActivateControlWindow();
    }

    /// <summary>
    /// Key editing is off for YouTube entries and tempo editing is off for anything
    /// SupportsTempoChange rejects; the boxes then show 0.
    /// </summary>
    private void UpdatePlaybackKeyEditor()
    {
        PlaylistEntry? selectedEntry = PlaylistDataGrid.SelectedItem as PlaylistEntry;
        bool keyControlsEnabled = selectedEntry != null && selectedEntry.SourceType != PlaylistSourceType.YouTube;
        bool tempoControlsEnabled = selectedEntry != null && SupportsTempoChange(selectedEntry);
        int keyChange = keyControlsEnabled ? selectedEntry!.KeyChange : 0;
        int tempoChange = tempoControlsEnabled ? selectedEntry!.TempoChangePercent : 0;
        // Each text write is wrapped in its suppress flag, so showing the selection's values does
        // not write them back to the entry.
        _suppressPlaybackKeyChange = true;
        // The format gives "+3" for 3, "-2" for -2 and "0" for zero.
        PlaybackKeyTextBox.Text = keyChange.ToString("+0;-0;0");
        _suppressPlaybackKeyChange = false;
        _suppressPlaybackTempoChange = true;
        PlaybackTempoTextBox.Text = tempoChange.ToString("+0;-0;0");
        _suppressPlaybackTempoChange = false;
        PlaybackKeyTextBox.IsEnabled = keyControlsEnabled;
        IncreasePlaybackKeyButton.IsEnabled = keyControlsEnabled;
        DecreasePlaybackKeyButton.IsEnabled = keyControlsEnabled;
        PlaybackTempoTextBox.IsEnabled = tempoControlsEnabled;
        IncreasePlaybackTempoButton.IsEnabled = tempoControlsEnabled;
        DecreasePlaybackTempoButton.IsEnabled = tempoControlsEnabled;
        // Clear and export depend on the playlist count, not on the selection.
        ClearGridButton.IsEnabled = _playlistEntries.Count > 0;
        ExportPlaylistButton.IsEnabled = _playlistEntries.Count > 0;
    }

    private void SetMasterVolumeControls()
    {
        // The slider and label are set under the suppress flag, so loading does not save the value
        // or publish remote state.
        _suppressMasterVolumeChange = true;
        MasterVolumeSlider.Value = _settings.MasterVolumePercent;
        MasterVolumeValueTextBlock.Text = $"{_settings.MasterVolumePercent}%";
        _suppressMasterVolumeChange = false;
        UpdateMonitorMuteButton();
        ApplyMasterVolume();
    }

    private void SetBackgroundMusicVolumeControls()
    {
        _suppressBackgroundMusicVolumeChange = true;
        BackgroundMusicVolumeSlider.Value = _settings.BackgroundMusicVolumePercent;
        BackgroundMusicVolumeValueTextBlock.Text = $"{_settings.BackgroundMusicVolumePercent}%";
        _suppressBackgroundMusicVolumeChange = false;
        ApplyBackgroundMusicVolume();
    }

    private void ApplyPlaylistColumnDisplayIndexes()
    {
        Dictionary<string, int> savedDisplayIndexes = _settings.PlaylistColumnDisplayIndexes;
        if (savedDisplayIndexes.Count == 0)
        {
            return;
        }

        // Only saved keys that match a known column are applied, and each index is clamped into
        // the column range.
        Dictionary<string, DataGridColumn> columnsByKey = GetPlaylistColumnsByKey();
        List<(DataGridColumn Column, int DisplayIndex)> orderedColumns = new();
        foreach ((string columnKey, DataGridColumn column) in columnsByKey)
        {
            if (savedDisplayIndexes.TryGetValue(columnKey, out int displayIndex))
            {
                orderedColumns.Add((column, Math.Clamp(displayIndex, 0, PlaylistDataGrid.Columns.Count - 1)));
            }
        }

        // Indexes are assigned from the lowest up, so each column lands after the ones already
        // placed. For example, saved Track 1 and Singer 2 place Track first and then Singer.
        foreach ((DataGridColumn column, int displayIndex) in orderedColumns.OrderBy(item => item.DisplayIndex))
        {
            column.DisplayIndex = displayIndex;
        }
    }

    /// <summary>
    /// Every column's current position is stored under its key, replacing the earlier values for
    /// those keys.
    /// </summary>
    private void SavePlaylistColumnDisplayIndexes()
    {
        foreach ((string columnKey, DataGridColumn column) in GetPlaylistColumnsByKey())
        {
            _settings.PlaylistColumnDisplayIndexes[columnKey] = column.DisplayIndex;
        }

        _settingsService.Save(_settings);
    }

    private Dictionary<string, DataGridColumn> GetPlaylistColumnsByKey()
    {
        // Keys are matched ignoring case, so a saved "track" still finds the Track column.
        return new Dictionary<string, DataGridColumn>(StringComparer.OrdinalIgnoreCase)
        {
            ["Index"] = PlaylistIndexColumn,
            ["Favorite"] = PlaylistFavoriteColumn,
            ["Singer"] = PlaylistSingerColumn,
            ["Source"] = PlaylistSourceColumn,
            ["Track"] = PlaylistTrackColumn,
            ["Comment"] = PlaylistCommentColumn,
            ["Duration"] = PlaylistDurationColumn,
            ["Key"] = PlaylistKeyColumn,
            ["Tempo"] = PlaylistTempoColumn
        };
    }

    /// <summary>
    /// Only these five columns can be hidden through the settings.
    /// </summary>
    private void SetPlaylistColumnVisibilityControls()
    {
        SetPlaylistColumnVisibilityControl(PlaylistCommentColumnCheckBox, "Comment", PlaylistCommentColumn);
        SetPlaylistColumnVisibilityControl(PlaylistDurationColumnCheckBox, "Duration", PlaylistDurationColumn);
        SetPlaylistColumnVisibilityControl(PlaylistKeyColumnCheckBox, "Key", PlaylistKeyColumn);
        SetPlaylistColumnVisibilityControl(PlaylistSourceColumnCheckBox, "Source", PlaylistSourceColumn);
        SetPlaylistColumnVisibilityControl(PlaylistTempoColumnCheckBox, "Tempo", PlaylistTempoColumn);
    }

    private void SetPlaylistColumnVisibilityControl(CheckBox checkBox, string columnKey, DataGridColumn column)
    {
        // A column is visible unless its key is in the hidden list, compared ignoring case.
        bool isVisible = !_settings.HiddenPlaylistColumns.Contains(columnKey, StringComparer.OrdinalIgnoreCase);
        checkBox.IsChecked = isVisible;
        column.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The five boxes are read again together and the hidden list rebuilt from them.
    /// </summary>
    private void PlaylistColumnVisibilityCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        // The hidden list is replaced outright, so any key in it other than these five is dropped.
        // Leaving Comment and Tempo unchecked gives exactly those two keys.
        _settings.HiddenPlaylistColumns = new (CheckBox Box, string Key)[]
            {
                (PlaylistCommentColumnCheckBox, "Comment"),
                (PlaylistDurationColumnCheckBox, "Duration"),
                (PlaylistKeyColumnCheckBox, "Key"),
                (PlaylistSourceColumnCheckBox, "Source"),
                (PlaylistTempoColumnCheckBox, "Tempo")
            }
            .Where(item => item.Box.IsChecked != true)
            .Select(item => item.Key)
            .ToList();
        // The columns are shown or hidden again from the new list before it is saved.
        SetPlaylistColumnVisibilityControls();
        _settingsService.Save(_settings);
    }

    private void MasterVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressMasterVolumeChange)
        {
            return;
        }

        // The slider's double value is rounded to a whole percent before it is stored and shown.
        _settings.MasterVolumePercent = (int)Math.Round(e.NewValue);
        MasterVolumeValueTextBlock.Text = $"{_settings.MasterVolumePercent}%";
        ApplyMasterVolume();
        _settingsService.Save(_settings);
        PublishRemoteState(false);
    }

    private void MonitorMuteButton_Click(object sender, RoutedEventArgs e)
    {
        // The mute flag is flipped without touching the saved percent.
        _isMonitorMuted = !_isMonitorMuted;
        UpdateMonitorMuteButton();
        ApplyMasterVolume();
    }

    private void ApplyMasterVolume()
    {
        // The media window gets 0 while muted and the saved percent otherwise. The preview player
        // is set to zero each time, so it stays silent.
        _mediaWindow?.SetMasterVolume(GetEffectiveMasterVolumePercent());
        _previewVideoPlayer.Volume = 0;
    }

    private int GetEffectiveMasterVolumePercent()
    {
        return _isMonitorMuted ? 0 : _settings.MasterVolumePercent;
    }

    private void UpdateMonitorMuteButton()
    {
        if (MonitorMuteButton == null)
        {
            return;
        }

        MonitorMuteButton.Content = _isMonitorMuted ? "🔇" : "🔊";
        MonitorMuteButton.ToolTip = _isMonitorMuted ? "Unmute karaoke monitor audio" : "Mute karaoke monitor audio";
        MonitorMuteButton.Background = new SolidColorBrush(_isMonitorMuted
            ? Color.FromRgb(122, 46, 46)
            : Color.FromRgb(38, 49, 64));
    }

    private void ApplyBackgroundMusicVolume()
    {
        // The level is set on the reader only while music is loaded, not auto-paused and no fade
        // is running.
        if (_backgroundMusicReader != null && !_backgroundMusicAutoPaused && _backgroundFadeCancellation == null)
        {
            _backgroundMusicReader.Volume = GetBackgroundMusicVolumeScalar();
        }
    }

    /// <summary>
    /// A click that leaves the setting unchanged only re-syncs whether the seconds box is enabled.
    /// </summary>
    private void AutoQueueCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_settings.KaraokeAutoQueueEnabled == (AutoQueueCheckBox.IsChecked == true))
        {
            UpdateAutoQueueSecondsState();
            return;
        }

        _settings.KaraokeAutoQueueEnabled = AutoQueueCheckBox.IsChecked == true;
        UpdateAutoQueueSecondsState();
        _settingsService.Save(_settings);
    }

    private void AutoQueueSecondsTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressAutoQueueSecondsChange)
        {
            return;
        }

        // Text that does not parse, such as an empty box, is not saved while typing; LostFocus
        // sorts it out later.
        if (!int.TryParse(AutoQueueSecondsTextBox.Text, out int value))
        {
            return;
        }

        // Values are clamped to 0 to 60 before saving, so typing 90 stores 60 while the box still
        // shows 90 until focus leaves.
        int normalizedValue = Math.Clamp(value, 0, MaximumAutoQueueSeconds);
        if (_settings.KaraokeAutoQueueSeconds != normalizedValue)
        {
            _settings.KaraokeAutoQueueSeconds = normalizedValue;
            _settingsService.Save(_settings);
        }
    }

    private void AutoQueueSecondsTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Typed text that DigitsOnlyRegex does not match is swallowed before it reaches the box.
        e.Handled = !DigitsOnlyRegex.IsMatch(e.Text);
    }

    private void AutoQueueSecondsTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Pastes without text, or whose text is blank or fails the regex, are cancelled.
        if (!e.SourceDataObject.GetDataPresent(DataFormats.Text))
        {
            e.CancelCommand();
            return;
        }

        string text = e.SourceDataObject.GetData(DataFormats.Text) as string ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text) || !DigitsOnlyRegex.IsMatch(text))
        {
            e.CancelCommand();
        }
    }

    private void AutoQueueSecondsTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // The box is rewritten to the value actually used, so the earlier 90 now shows as 60. An
        // unparsable box falls back to the stored setting, clamped.
        int normalizedValue = GetEffectiveAutoQueueSeconds();
        if (_settings.KaraokeAutoQueueSeconds != normalizedValue)
        {
            _settings.KaraokeAutoQueueSeconds = normalizedValue;
            _settingsService.Save(_settings);
        }

        SetAutoQueueSecondsText(normalizedValue);
    }

    private int GetEffectiveAutoQueueSeconds()
    {
        return int.TryParse(AutoQueueSecondsTextBox.Text, out int seconds)
            ? Math.Clamp(seconds, 0, MaximumAutoQueueSeconds)
            : Math.Clamp(_settings.KaraokeAutoQueueSeconds, 0, MaximumAutoQueueSeconds);
    }

    private void SetAutoQueueSecondsText(int seconds)
    {
        // The flag keeps the TextChanged handler from saving this programmatic write.
        _suppressAutoQueueSecondsChange = true;
        AutoQueueSecondsTextBox.Text = seconds.ToString(CultureInfo.InvariantCulture);
        _suppressAutoQueueSecondsChange = false;
    }

    private void UpdateAutoQueueSecondsState()
    {
        AutoQueueSecondsTextBox.IsEnabled = AutoQueueCheckBox.IsChecked == true;
    }

    /// <summary>
    /// Partial input, such as an empty box or a lone sign, waits until it reads as a number.
    /// </summary>
    private void PlaybackKeyTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Signed text such as "+3" or "-2" parses; each parsed value is applied at once.
        if (!_suppressPlaybackKeyChange && int.TryParse(PlaybackKeyTextBox.Text, out int keyChange))
        {
            ApplyPlaybackKeyChange(keyChange, fromTextBox: true);
        }
    }

    private void IncreasePlaybackKeyButton_Click(object sender, RoutedEventArgs e)
    {
        // The buttons step from the value shown in the box, clamped; at +5, pressing increase
        // gives 6, which clamps back to 5 and changes nothing.
        ApplyPlaybackKeyChange(ParsePlaybackKeyTextBoxValue() + 1);
    }

    private void DecreasePlaybackKeyButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyPlaybackKeyChange(ParsePlaybackKeyTextBoxValue() - 1);
    }

    private void PlaybackTempoTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // As with the key box, only text that parses is applied.
        if (!_suppressPlaybackTempoChange && int.TryParse(PlaybackTempoTextBox.Text, out int tempoChangePercent))
        {
            ApplyPlaybackTempoChange(tempoChangePercent, fromTextBox: true);
        }
    }

    private void IncreasePlaybackTempoButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyPlaybackTempoChange(ParsePlaybackTempoTextBoxValue() + 1);
    }

    private void DecreasePlaybackTempoButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyPlaybackTempoChange(ParsePlaybackTempoTextBoxValue() - 1);
    }

    /// <summary>
    /// Tempo changes need the NAudio chain, which the core's capabilities give karaoke zips and
    /// MP3s. A request may still become such a file, so it keeps its tempo.
    /// </summary>
    private static bool SupportsTempoChange(PlaylistEntry entry)
    {
        return entry.SourceType == PlaylistSourceType.Request
            || (entry.SourceType == PlaylistSourceType.LocalFile && SupportsTempoChange(entry.FilePath));
    }

    private static bool SupportsTempoChange(string filePath)
    {
        // The answer comes only from the file extension's capability policy.
        return Core.Media.CapabilityPolicy.ForFileExtension(Path.GetExtension(filePath)).SupportsTempoChange;
    }

    private static int NormalizeTempoChange(int tempoChangePercent)
    {
        return Math.Clamp(tempoChangePercent, -50, MaximumTempoChangePercent);
    }

    private void SetPlaybackTempoText(int value)
    {
        _suppressPlaybackTempoChange = true;
        // The caret is moved to the end after each rewrite so typing continues after the new text.
        PlaybackTempoTextBox.Text = NormalizeTempoChange(value).ToString("+0;-0;0");
        PlaybackTempoTextBox.SelectionStart = PlaybackTempoTextBox.Text.Length;
        _suppressPlaybackTempoChange = false;
    }

    /// <summary>
    /// Works on the selected entry, which need not be the one loaded for playback.
    /// </summary>
    private void ApplyPlaybackKeyChange(int keyChange, bool fromTextBox = false)
    {
        PlaylistEntry? selectedEntry = PlaylistDataGrid.SelectedItem as PlaylistEntry;
        // With no selection or a YouTube entry, the box is reset to 0 and nothing is saved.
        if (selectedEntry == null)
        {
            SetPlaybackKeyText(0);
            return;
        }

        if (selectedEntry.SourceType == PlaylistSourceType.YouTube)
        {
            SetPlaybackKeyText(0);
            return;
        }

        int normalizedKeyChange = Math.Clamp(keyChange, -5, 5);
        // The playlist is saved only when the clamped value differs from the entry's.
        if (selectedEntry.KeyChange != normalizedKeyChange)
        {
            selectedEntry.KeyChange = normalizedKeyChange;
            SavePlaylist();
        }

        // The media window is told only when the selected entry is the loaded one and it supports
        // a live key change; otherwise the stored value takes effect the next time the entry is
        // loaded.
        if (_mediaWindow?.IsLoaded == true && ReferenceEquals(_loadedPlaylistEntry, selectedEntry))
        {
            if (_mediaWindow.SupportsLiveKeyChange)
            {
                _mediaWindow.SetKeyChange(normalizedKeyChange);
            }
        }

        // When the box already shows the clamped value, it is not rewritten; typing "+7" is
        // applied as 5 and the box becomes "+5".
        if (!fromTextBox || ParsePlaybackKeyTextBoxValue() != normalizedKeyChange)
        {
            SetPlaybackKeyText(normalizedKeyChange);
        }
    }

    private void ApplyPlaybackTempoChange(int tempoChangePercent, bool fromTextBox = false)
    {
        PlaylistEntry? selectedEntry = PlaylistDataGrid.SelectedItem as PlaylistEntry;
        if (selectedEntry == null)
        {
            SetPlaybackTempoText(0);
            return;
        }

        // Entries whose type or file cannot change tempo have the box reset to 0 and keep their
        // stored value.
        if (!SupportsTempoChange(selectedEntry))
        {
            SetPlaybackTempoText(0);
            return;
        }

        int normalizedTempoChangePercent = NormalizeTempoChange(tempoChangePercent);
        if (selectedEntry.TempoChangePercent != normalizedTempoChangePercent)
        {
            selectedEntry.TempoChangePercent = normalizedTempoChangePercent;
            SavePlaylist();
        }

        if (_mediaWindow?.IsLoaded == true && ReferenceEquals(_loadedPlaylistEntry, selectedEntry))
        {
            if (_mediaWindow.SupportsLiveTempoChange)
            {
                _mediaWindow.SetTempoChange(normalizedTempoChangePercent);
            }
        }

        if (!fromTextBox || ParsePlaybackTempoTextBoxValue() != normalizedTempoChangePercent)
        {
            SetPlaybackTempoText(normalizedTempoChangePercent);
        }

        // For the loaded entry, the time labels are redrawn from the media window's position and
        // duration once the new tempo is in place.
        if (_mediaWindow?.IsLoaded == true && ReferenceEquals(_loadedPlaylistEntry, selectedEntry))
        {
            UpdateSliderTimeLabels(_mediaWindow.GetCurrentPosition(), _mediaWindow.GetDuration());
        }
    }

    /// <summary>
    /// Unparsable text counts as 0 and parsed values are clamped to ±5, so the step buttons always
    /// start from a valid key.
    /// </summary>
    private int ParsePlaybackKeyTextBoxValue()
    {
        if (!int.TryParse(PlaybackKeyTextBox.Text, out int parsedValue))
        {
            return 0;
        }

        return Math.Clamp(parsedValue, -5, 5);
    }

    /// <summary>
    /// Same as the key parser, with the tempo range of -50 to 100.
    /// </summary>
    private int ParsePlaybackTempoTextBoxValue()
    {
        if (!int.TryParse(PlaybackTempoTextBox.Text, out int parsedValue))
        {
            return 0;
        }

        return NormalizeTempoChange(parsedValue);
    }

    private void SetPlaybackKeyText(int value)
    {
        // The value is clamped again here, so callers may pass any integer.
        _suppressPlaybackKeyChange = true;
        PlaybackKeyTextBox.Text = Math.Clamp(value, -5, 5).ToString("+0;-0;0");
        PlaybackKeyTextBox.SelectionStart = PlaybackKeyTextBox.Text.Length;
        _suppressPlaybackKeyChange = false;
    }
}
