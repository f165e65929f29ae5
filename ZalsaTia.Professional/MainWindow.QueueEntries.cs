/*
 * Manages the playback display picker, the preview background image and the singer queue held in
 * _playlistEntries. Entries come from local files, YouTube results and online requests, and all of
 * them pass through InsertPlaylistEntry. That method checks for duplicates, may fill a pending
 * request slot, and places new entries ahead of played ones. The move, remove, played-state and
 * edit handlers share _playlistEntries, _loadedPlaylistEntry and the grid selection. Each handler
 * that changes the queue reorders or renumbers it, calls SavePlaylist, restores the selection and
 * refreshes the buttons through UpdatePlaylistButtons.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using NAudio.Wave;
using QRCoder;
using SoundTouch;
using ZalsaTia.Professional.Models;
using ZalsaTia.Professional.Services;
using WinForms = System.Windows.Forms;

namespace ZalsaTia.Professional;

public partial class MainWindow : Window
{
    /// <summary>
    /// Looks up the preferred device by a case-insensitive name match, and a blank name never
    /// matches. If nothing matches, it falls back to the second display, or to the only one. The
    /// choice is written back to settings, so a missing preferred name is replaced by the display
    /// actually used.
    /// </summary>
    private void SelectPlaybackDisplay(string preferredDeviceName)
    {
        var selectedDisplay = _playbackDisplays.FirstOrDefault(display =>
            !string.IsNullOrWhiteSpace(preferredDeviceName) &&
            string.Equals(display.DeviceName, preferredDeviceName, StringComparison.OrdinalIgnoreCase));

        if (selectedDisplay is null)
        {
            // Prefer the first secondary display (index 1) as the default.
            selectedDisplay = _playbackDisplays.Count > 1
                ? _playbackDisplays[1]
                : _playbackDisplays.FirstOrDefault();
        }

        // Happens only when _playlistEntries has no displays; the combo box and the stored setting
        // are then left unchanged.
        if (selectedDisplay is null)
        {
            return;
        }

        PlaybackDisplayComboBox.SelectedItem = selectedDisplay;
        _settings.PlaybackDisplayDeviceName = selectedDisplay.DeviceName;
    }

    /// <summary>
    /// Clears the list first so repeated calls do not stack duplicate options; it sets no
    /// selection, which SelectPlaybackDisplay does separately.
    /// </summary>
    private void LoadPlaybackDisplays()
    {
        _playbackDisplays.Clear();
        foreach (var display in _displayCatalog.GetDisplays())
        {
            _playbackDisplays.Add(new PlaybackDisplayOption { DeviceName = display.DeviceName, DisplayName = display.DisplayName });
        }
    }

    /// <summary>
    /// Falls back to the stored setting when the combo box has no selection or holds something
    /// other than a PlaybackDisplayOption.
    /// </summary>
    private string GetSelectedPlaybackDisplayDeviceName()
    {
        return (PlaybackDisplayComboBox.SelectedItem as PlaybackDisplayOption)?.DeviceName
               ?? _settings.PlaybackDisplayDeviceName;
    }
    /// <summary>
    /// Path of the image shown behind the preview, or null when there is none;
    /// UpdatePreviewBackgroundImage reads it and checks again that the file exists.
    /// </summary>
    private string? _backgroundImagePath;

    /// <summary>
    /// A configured path wins only if it is non-blank and the file exists; otherwise the default
    /// image is used if it exists, and otherwise null. For example, a configured path to a deleted
    /// file falls through to the default.
    /// </summary>
    private static string? ResolveBackgroundImagePath(string? configuredPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath) && File.Exists(configuredPath))
        {
            return configuredPath;
        }

        return File.Exists(AppPaths.DefaultBackgroundImagePath) ? AppPaths.DefaultBackgroundImagePath : null;
    }
    /// <summary>
    /// Hides the image when the path is blank or the file is gone; otherwise it decodes the file
    /// into a frozen bitmap and shows it only when no other preview view is visible.
    /// </summary>
    private void UpdatePreviewBackgroundImage()
    {
        if (string.IsNullOrWhiteSpace(_backgroundImagePath) || !File.Exists(_backgroundImagePath))
        {
            PreviewBackgroundImage.Source = null;
            PreviewBackgroundImage.Visibility = Visibility.Collapsed;
            UpdatePreviewNextSingerOverlayVisibility();
            return;
        }

        // Drops the old bitmap before the new file is decoded.
        PreviewBackgroundImage.Source = null;

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad makes EndInit read the whole image, so the stream can be closed when the using
        // block ends. The share flags let other code rewrite or delete the file while it is open.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        using (var stream = new FileStream(_backgroundImagePath, FileMode.Open, FileAccess.Read,
                   FileShare.ReadWrite | FileShare.Delete))
        {
            bitmap.StreamSource = stream;
            bitmap.EndInit();
        }

        // A frozen bitmap is immutable and can be used from threads other than the one that
        // created it.
        bitmap.Freeze();

        PreviewBackgroundImage.Source = bitmap;
        // When video, karaoke or audio-only preview is showing, the source is still replaced but
        // the image's visibility is left as it was.
        if (PreviewVideoView.Visibility != Visibility.Visible &&
            PreviewKaraokeViewbox.Visibility != Visibility.Visible &&
            PreviewAudioOnlyView.Visibility != Visibility.Visible)
        {
            PreviewBackgroundImage.Visibility = Visibility.Visible;
        }

        // The next-singer overlay is refreshed on both the shown and the hidden path.
        UpdatePreviewNextSingerOverlayVisibility();
    }
    /// <summary>
    /// The title is the file name without its extension, so "Artist - Song.mp4" becomes "Artist -
    /// Song". When fromWebRemote is true, duplicates are added without a prompt and any pending
    /// request slot is left alone.
    /// </summary>
    private void AddPlaylistEntry(string filePath, string singerName, int keyChange, int tempoChangePercent, bool fromWebRemote = false)
    {
        var entry = new PlaylistEntry
        {
            SingerName = ToTitleCaseSingerName(singerName),
            TrackTitle = Path.GetFileNameWithoutExtension(filePath),
            FilePath = filePath,
            SourceType = PlaylistSourceType.LocalFile,
            SourceReference = filePath,
            SourceDisplay = ResolvePlaylistEntrySourceDisplay(PlaylistSourceType.LocalFile, filePath, filePath),
            PreviewImageUrl = string.Empty,
            KeyChange = keyChange,
            TempoChangePercent = NormalizeTempoChange(tempoChangePercent),
            DurationSeconds = 0,
            HasBeenPlayed = false,
            IsFavorite = _libraryIndexService.IsFavorite(filePath),
            Comment = _libraryIndexService.GetTrackComment(PlaylistSourceType.LocalFile, filePath)
        };

        InsertPlaylistEntry(entry, allowDuplicatePrompt: true, selectEntry: true,
            allowDuplicateWithoutPrompt: fromWebRemote, resolveRequest: !fromWebRemote);
        // The entry is inserted with DurationSeconds 0, and this call is made afterwards without
        // awaiting it.
        PopulatePlaylistDurationAsync(entry);
    }

    /// <summary>
    /// The Source column: a library file shows its library folder's name, as the core's media
    /// source labels it, and any other file "File".
    /// </summary>
    private string ResolvePlaylistEntrySourceDisplay(PlaylistSourceType sourceType, string sourceReference, string? filePath)
    {
        // The YouTube and Request arms come before the blank-path guard, so those sources never
        // reach the library lookup.
        return sourceType switch
        {
            PlaylistSourceType.YouTube => "YouTube",
            PlaylistSourceType.Request => "Online Request",
            _ when string.IsNullOrWhiteSpace(filePath) => "File",
            _ => Core.Media.PlayableMediaSource.FromFile(filePath, _libraryIndexService.GetLibraryRoot(filePath)).SourceLabel
        };
    }

    /// <summary>
    /// FilePath holds the watch URL, but SourceReference holds the video id, so the duplicate check
    /// compares ids. Key and tempo start at zero, and a duplicate triggers the prompt.
    /// </summary>
    private void AddYouTubePlaylistEntry(YouTubeVideoSearchResult result, string singerName)
    {
        var entry = new PlaylistEntry
        {
            SingerName = ToTitleCaseSingerName(singerName),
            TrackTitle = YouTubeHtmlSearchService.NormalizeText(result.Title),
            FilePath = result.WatchUrl,
            SourceType = PlaylistSourceType.YouTube,
            SourceReference = result.VideoId,
            SourceDisplay = ResolvePlaylistEntrySourceDisplay(PlaylistSourceType.YouTube, result.VideoId, null),
            PreviewImageUrl = result.ThumbnailUrl,
            KeyChange = 0,
            TempoChangePercent = 0,
            DurationSeconds = result.DurationSeconds,
            HasBeenPlayed = false,
            IsFavorite = false,
            Comment = _libraryIndexService.GetTrackComment(PlaylistSourceType.YouTube, result.VideoId)
        };

        InsertPlaylistEntry(entry, allowDuplicatePrompt: true, selectEntry: true, allowDuplicateWithoutPrompt: false);
    }

    /// <summary>
    /// SourceReference gets the "online:" prefix that UpdateOnlineRequestStatusAsync strips off
    /// again. The key is clamped, so a request for +7 becomes +5. The entry is inserted quietly: a
    /// duplicate is dropped without a prompt, the selection is not moved, and no pending request
    /// slot is filled.
    /// </summary>
    private void AddOnlineRequestPlaylistEntry(OnlineSingerRequest request)
    {
        var entry = new PlaylistEntry
        {
            SingerName = ToTitleCaseSingerName(request.RequesterName),
            TrackTitle = request.TrackDisplay,
            FilePath = string.Empty,
            SourceType = PlaylistSourceType.Request,
            SourceReference = $"online:{request.RequestId}",
            SourceDisplay = "Online Request",
            PreviewImageUrl = string.Empty,
            KeyChange = Math.Clamp(request.KeyChange, -5, 5),
            TempoChangePercent = NormalizeTempoChange(request.TempoChangePercent),
            DurationSeconds = 0,
            HasBeenPlayed = false,
            IsFavorite = false,
            Comment = string.Empty
        };

        InsertPlaylistEntry(entry, allowDuplicatePrompt: false, selectEntry: false, allowDuplicateWithoutPrompt: false, resolveRequest: false);
    }

    /// <summary>
    /// Entries without the "online:" prefix are ignored. For "online:abc" the id sent is "abc". The
    /// call cannot be cancelled because it passes CancellationToken.None.
    /// </summary>
    private async Task UpdateOnlineRequestStatusAsync(PlaylistEntry requestEntry, string status)
    {
        if (!requestEntry.SourceReference.StartsWith("online:", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var requestId = requestEntry.SourceReference["online:".Length..];

        try
        {
            await _onlineRequestService.UpdateRequestStatusAsync(_settings.OnlineRequests, requestId, status, CancellationToken.None);
        }
        catch
        {
            // Keep the local queue responsive even if tidying the request entry fails.
        }
    }

    /// <summary>
    /// If allowDuplicateWithoutPrompt is true, the duplicate check is skipped. Otherwise a
    /// duplicate is silently dropped when allowDuplicatePrompt is false, or is added only after the
    /// user confirms. resolveRequest controls whether a pending request slot can be filled by this
    /// entry.
    /// </summary>
    private void InsertPlaylistEntry(PlaylistEntry entry, bool allowDuplicatePrompt = true, bool selectEntry = true, bool allowDuplicateWithoutPrompt = false, bool resolveRequest = true)
    {
        if (!allowDuplicateWithoutPrompt && IsDuplicatePlaylistEntry(entry))
        {
            if (!allowDuplicatePrompt)
            {
                return;
            }

            var promptDialog = new ConfirmationDialogWindow(
                "Duplicate Playlist Entry",
                "Track Already In Playlist",
                $"The track \"{entry.TrackTitle}\" is already in the playlist.\n\nSelect Confirm to add it again, or Cancel to keep the existing queue unchanged.",
                "Add Again")
            {
                Owner = this
            };

            if (promptDialog.ShowDialog() != true)
            {
                // Cancelling also abandons the pending request resolution, so the next added track
                // goes into the queue normally.
                ClearRequestResolution();
                return;
            }
        }

        // The singer is remembered only after the entry has passed the duplicate check.
        RememberSingerName(entry.SingerName);

        // A pending request resolution is replaced in place, so the chosen track takes the
        // request's queue slot instead of being inserted; web remote additions and imported online
        // requests pass resolveRequest false and never consume it.
        if (resolveRequest && _requestResolutionEntry is not null && _playlistEntries.Contains(_requestResolutionEntry))
        {
            // Held in a local so the replaced request entry is still available for the status
            // update after ClearRequestResolution runs.
            var resolvedRequestEntry = _requestResolutionEntry;
            var requestIndex = _playlistEntries.IndexOf(resolvedRequestEntry);
            _playlistEntries[requestIndex] = entry;
            ClearRequestResolution();
            // Fire-and-forget: UpdateOnlineRequestStatusAsync swallows its own exceptions.
            _ = UpdateOnlineRequestStatusAsync(resolvedRequestEntry, "queued");
        }
        else
        {
            // Puts new entries ahead of the first played entry. For [A unplayed, B played, C
            // played] the index is 1; if nothing has been played, the entry goes at the end.
            var insertIndex = _playlistEntries
                .Select((playlistEntry, index) => new { playlistEntry, index })
                .FirstOrDefault(item => item.playlistEntry.HasBeenPlayed)
                ?.index
                ?? _playlistEntries.Count;

            _playlistEntries.Insert(insertIndex, entry);
        }

        // Ordering is applied on both the replace path and the insert path before the queue is
        // saved.
        ApplyPlaylistQueueOrdering();
        SavePlaylist();

        // Online requests pass selectEntry false, so importing them does not move the user's
        // selection.
        if (selectEntry)
        {
            PlaylistDataGrid.SelectedItem = entry;
            PlaylistDataGrid.ScrollIntoView(entry);
        }

        UpdatePlaybackKeyEditor();
    }

    /// <summary>
    /// Two entries are duplicates when they have the same source type and a case-insensitively
    /// equal reference; titles and singers are not compared.
    /// </summary>
    private bool IsDuplicatePlaylistEntry(PlaylistEntry candidate)
    {
        return _playlistEntries.Any(existing =>
            existing.SourceType == candidate.SourceType &&
            string.Equals(existing.SourceReference, candidate.SourceReference, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Moves the single selected entry up by one. Nothing happens at index 0 or when the entry is
    /// no longer in the queue.
    /// </summary>
    private void MoveUpButton_Click(object sender, RoutedEventArgs e)
    {
        if (PlaylistDataGrid.SelectedItem is not PlaylistEntry selectedEntry)
        {
            return;
        }

        var index = _playlistEntries.IndexOf(selectedEntry);
        if (index <= 0)
        {
            return;
        }

        _playlistEntries.Move(index, index - 1);
        RenumberPlaylist();
        SavePlaylist();
        PlaylistDataGrid.SelectedItem = selectedEntry;
        UpdatePlaylistButtons();
    }

    /// <summary>
    /// Nothing happens for the last entry or for an entry no longer in the queue.
    /// </summary>
    private void MoveDownButton_Click(object sender, RoutedEventArgs e)
    {
        if (PlaylistDataGrid.SelectedItem is not PlaylistEntry selectedEntry)
        {
            return;
        }

        var index = _playlistEntries.IndexOf(selectedEntry);
        if (index < 0 || index >= _playlistEntries.Count - 1)
        {
            return;
        }

        _playlistEntries.Move(index, index + 1);
        RenumberPlaylist();
        SavePlaylist();
        PlaylistDataGrid.SelectedItem = selectedEntry;
        UpdatePlaylistButtons();
    }

    private void PlayNextMenuItem_Click(object sender, RoutedEventArgs e)
    {
        MoveSelectedPlaylistEntriesToNextQueuePosition();
    }

    /// <summary>
    /// Does nothing when the selection is empty.
    /// </summary>
    private void MoveSelectedPlaylistEntriesToNextQueuePosition()
    {
        var selectedEntries = GetSelectedPlaylistEntries();
        if (selectedEntries.Count == 0)
        {
            return;
        }

        MovePlaylistEntriesToNextQueuePosition(selectedEntries);
    }

    /// <summary>
    /// Ignores an entry that has already left the queue.
    /// </summary>
    private void MovePlaylistEntryToNextQueuePosition(PlaylistEntry entry)
    {
        if (!_playlistEntries.Contains(entry))
        {
            return;
        }

        MovePlaylistEntriesToNextQueuePosition(new[] { entry });
    }

    /// <summary>
    /// Entries no longer in the queue are dropped. The rest are ordered by their current position,
    /// so the group keeps its relative order. Played entries in the group are marked unplayed so
    /// they return to the queue.
    /// </summary>
    private void MovePlaylistEntriesToNextQueuePosition(IReadOnlyList<PlaylistEntry> entriesToMove)
    {
        var orderedEntriesToMove = entriesToMove
            .Where(entry => _playlistEntries.Contains(entry))
            .OrderBy(entry => _playlistEntries.IndexOf(entry))
            .ToList();
        if (orderedEntriesToMove.Count == 0)
        {
            return;
        }

        var requeued = false;
        foreach (var entry in orderedEntriesToMove.Where(entry => entry.HasBeenPlayed))
        {
            entry.HasBeenPlayed = false;
            requeued = true;
        }

        var targetIndex = GetNextQueueInsertIndex(orderedEntriesToMove);
        // Checks whether the group already sits together from the target onward. With target 1 and
        // entries at 1 and 2, nothing moves; in that case the queue is saved only if some entry
        // was requeued.
        var alreadyAtExpectedIndex = orderedEntriesToMove
            .Select((entry, index) => new { entry, index })
            .All(item => _playlistEntries.IndexOf(item.entry) == targetIndex + item.index);
        if (alreadyAtExpectedIndex)
        {
            if (requeued)
            {
                SavePlaylist();
                UpdatePlaylistButtons();
            }

            RestorePlaylistSelection(orderedEntriesToMove);
            return;
        }

        // All entries are removed before inserting, and the target index is worked out again on
        // the list without them, so entries taken from above the loaded entry land right after it.
        foreach (var entry in orderedEntriesToMove)
        {
            _playlistEntries.Remove(entry);
        }

        targetIndex = GetNextQueueInsertIndex(orderedEntriesToMove);

        // Each entry is inserted at the next index, so the group stays in its original order.
        foreach (var entry in orderedEntriesToMove)
        {
            _playlistEntries.Insert(targetIndex, entry);
            targetIndex++;
        }

        RenumberPlaylist();
        SavePlaylist();
        RestorePlaylistSelection(orderedEntriesToMove);
        UpdatePlaylistButtons();
    }

    /// <summary>
    /// When nothing is playing, moved entries go to the top. If the loaded entry has left the list
    /// or is part of the group, they go to index 1, capped at the count. Otherwise they go right
    /// after the loaded entry: loaded at index 3 of 10 gives 4.
    /// </summary>
    private int GetNextQueueInsertIndex(IReadOnlyCollection<PlaylistEntry> entriesToMove)
    {
        if (!_isPlaybackActive || _loadedPlaylistEntry is null)
        {
            return 0;
        }

        var loadedIndex = _playlistEntries.IndexOf(_loadedPlaylistEntry);
        if (loadedIndex < 0 || entriesToMove.Contains(_loadedPlaylistEntry))
        {
            return Math.Min(1, _playlistEntries.Count);
        }

        return Math.Min(loadedIndex + 1, _playlistEntries.Count);
    }

    private void RemoveEntryButton_Click(object sender, RoutedEventArgs e)
    {
        var selectedEntries = GetSelectedPlaylistEntries();
        if (selectedEntries.Count == 0)
        {
            return;
        }

        RemovePlaylistEntries(selectedEntries);
    }

    /// <summary>
    /// Records the lowest index removed so the selection can land near where the removed entries
    /// were. A removed loaded entry is cleared from _loadedPlaylistEntry. An empty queue resets the
    /// selection and the file label.
    /// </summary>
    private void RemovePlaylistEntries(IReadOnlyList<PlaylistEntry> entriesToRemove)
    {
        var existingEntries = entriesToRemove
            .Where(entry => _playlistEntries.Contains(entry))
            .OrderBy(entry => _playlistEntries.IndexOf(entry))
            .ToList();
        if (existingEntries.Count == 0)
        {
            UpdatePlaylistButtons();
            return;
        }

        // Entries were already filtered to those in the queue, so this is the smallest position
        // among them.
        var selectedIndex = existingEntries
            .Select(entry => _playlistEntries.IndexOf(entry))
            .Where(index => index >= 0)
            .DefaultIfEmpty(0)
            .Min();

        foreach (var entry in existingEntries)
        {
            // Compared by reference, so only that exact object clears the loaded entry.
            if (ReferenceEquals(_loadedPlaylistEntry, entry))
            {
                _loadedPlaylistEntry = null;
            }

            _playlistEntries.Remove(entry);
        }

        ApplyPlaylistQueueOrdering();
        SavePlaylist();

        if (_playlistEntries.Count == 0)
        {
            PlaylistDataGrid.SelectedItem = null;
            SelectedFileTextBlock.Text = "No file selected";
            UpdatePlaybackKeyEditor();
            UpdatePlaylistButtons();
            return;
        }

        // Clamped to the new last index. Removing indices 3 and 4 from five entries leaves three,
        // so index 2 is selected.
        var newIndex = Math.Min(selectedIndex, _playlistEntries.Count - 1);
        PlaylistDataGrid.SelectedItem = _playlistEntries[newIndex];
        UpdatePlaylistButtons();
    }

    /// <summary>
    /// Moving is disabled when several entries are selected, and moving and removing are both
    /// disabled when none is. Remove Completed depends only on whether any entry has been played,
    /// whatever the selection.
    /// </summary>
    private void UpdatePlaylistButtons()
    {
        if (GetSelectedPlaylistEntries().Count > 1)
        {
            MoveUpButton.IsEnabled = false;
            MoveDownButton.IsEnabled = false;
            RemoveEntryButton.IsEnabled = true;
            RemoveCompletedButton.IsEnabled = _playlistEntries.Any(entry => entry.HasBeenPlayed);
            return;
        }

        if (PlaylistDataGrid.SelectedItem is not PlaylistEntry selectedEntry)
        {
            MoveUpButton.IsEnabled = false;
            MoveDownButton.IsEnabled = false;
            RemoveEntryButton.IsEnabled = false;
            RemoveCompletedButton.IsEnabled = _playlistEntries.Any(entry => entry.HasBeenPlayed);
            return;
        }

        var index = _playlistEntries.IndexOf(selectedEntry);
        MoveUpButton.IsEnabled = index > 0;
        MoveDownButton.IsEnabled = index >= 0 && index < _playlistEntries.Count - 1;
        RemoveEntryButton.IsEnabled = true;
        RemoveCompletedButton.IsEnabled = _playlistEntries.Any(entry => entry.HasBeenPlayed);
    }

    /// <summary>
    /// Returns the selected entries in queue order, leaving out grid items that are no longer in
    /// _playlistEntries.
    /// </summary>
    private IReadOnlyList<PlaylistEntry> GetSelectedPlaylistEntries()
    {
        return PlaylistDataGrid.SelectedItems
            .OfType<PlaylistEntry>()
            .Where(entry => _playlistEntries.Contains(entry))
            .OrderBy(entry => _playlistEntries.IndexOf(entry))
            .ToList();
    }

    /// <summary>
    /// Reselects only the entries still in the queue and scrolls to the first one.
    /// </summary>
    private void RestorePlaylistSelection(IReadOnlyList<PlaylistEntry> entries)
    {
        PlaylistDataGrid.SelectedItems.Clear();
        foreach (var entry in entries.Where(entry => _playlistEntries.Contains(entry)))
        {
            PlaylistDataGrid.SelectedItems.Add(entry);
        }

        if (PlaylistDataGrid.SelectedItems.Count > 0)
        {
            PlaylistDataGrid.ScrollIntoView(PlaylistDataGrid.SelectedItems[0]);
        }
    }

    /// <summary>
    /// After marking, the queue is reordered by fair rotation when that setting is on; otherwise it
    /// is sorted by played state.
    /// </summary>
    private void MarkPlayedMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var selectedEntries = GetSelectedPlaylistEntries();
        if (selectedEntries.Count == 0)
        {
            return;
        }

        foreach (var entry in selectedEntries)
        {
            entry.HasBeenPlayed = true;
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
        RestorePlaylistSelection(selectedEntries);
        UpdatePlaylistButtons();
    }

    private void MarkFavoriteMenuItem_Click(object sender, RoutedEventArgs e)
    {
        SetSelectedPlaylistTrackFavorite(true);
    }

    private void UnmarkFavoriteMenuItem_Click(object sender, RoutedEventArgs e)
    {
        SetSelectedPlaylistTrackFavorite(false);
    }

    private void MarkBadMenuItem_Click(object sender, RoutedEventArgs e)
    {
        SetSelectedPlaylistTrackBad(true);
    }
    /// <summary>
    /// Mirrors MarkPlayedMenuItem_Click with the played flag cleared, using the same reordering
    /// choice.
    /// </summary>
    private void MarkNotPlayedMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var selectedEntries = GetSelectedPlaylistEntries();
        if (selectedEntries.Count == 0)
        {
            return;
        }

        foreach (var entry in selectedEntries)
        {
            entry.HasBeenPlayed = false;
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
        RestorePlaylistSelection(selectedEntries);
        UpdatePlaylistButtons();
    }

    /// <summary>
    /// Works only with exactly one entry selected. The key field is editable only for non-YouTube
    /// sources, and tempo only where SupportsTempoChange allows it. A new PlaylistEntry replaces
    /// the old one in the queue instead of changing it in place.
    /// </summary>
    private void EditPlaylistEntryMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var selectedEntries = GetSelectedPlaylistEntries();
        if (selectedEntries.Count != 1)
        {
            return;
        }

        var selectedEntry = selectedEntries[0];
        var dialog = new SingerNameWindow(GetKnownSingers(), "Edit Singer", "Update singer name, key change and tempo", selectedEntry.SingerName, selectedEntry.KeyChange, selectedEntry.TempoChangePercent, selectedEntry.SourceType != PlaylistSourceType.YouTube, SupportsTempoChange(selectedEntry))
        {
            Owner = this
        };

        var result = dialog.ShowDialog();
        if (result != true)
        {
            return;
        }

        // The entry is looked up again after the dialog closes; if it is no longer in the queue,
        // the edit is discarded.
        var entryIndex = _playlistEntries.IndexOf(selectedEntry);
        if (entryIndex < 0)
        {
            return;
        }

        var updatedEntry = new PlaylistEntry
        {
            SingerName = ToTitleCaseSingerName(dialog.SingerName),
            TrackTitle = selectedEntry.TrackTitle,
            FilePath = selectedEntry.FilePath,
            SourceType = selectedEntry.SourceType,
            SourceReference = selectedEntry.SourceReference,
            SourceDisplay = selectedEntry.SourceDisplay,
            PreviewImageUrl = selectedEntry.PreviewImageUrl,
            KeyChange = dialog.KeyChange,
            TempoChangePercent = dialog.TempoChangePercent,
            DurationSeconds = selectedEntry.DurationSeconds,
            HasBeenPlayed = selectedEntry.HasBeenPlayed,
            IsFavorite = selectedEntry.IsFavorite,
            Comment = selectedEntry.Comment
        };

        _playlistEntries[entryIndex] = updatedEntry;
        RememberSingerName(updatedEntry.SingerName);
        RenumberPlaylist();
        SavePlaylist();
        PlaylistDataGrid.SelectedItem = updatedEntry;
        PlaylistDataGrid.ScrollIntoView(updatedEntry);
        UpdatePlaylistButtons();

        // Points the loaded reference at the replacement so later reference checks, such as those
        // in RemovePlaylistEntries and GetNextQueueInsertIndex, still find the loaded entry.
        if (ReferenceEquals(_loadedPlaylistEntry, selectedEntry))
        {
            _loadedPlaylistEntry = updatedEntry;
        }
    }

    /// <summary>
    /// The comment is stored per track through the library index service, not per queue entry, so
    /// every queued copy of the same track is updated.
    /// </summary>
    private void EditCommentMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var selectedEntries = GetSelectedPlaylistEntries();
        if (selectedEntries.Count != 1)
        {
            return;
        }

        var selectedEntry = selectedEntries[0];
        var dialog = new CommentWindow(selectedEntry.TrackTitle, selectedEntry.Comment)
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var sourceReference = GetTrackCommentSourceReference(selectedEntry);
        _libraryIndexService.SetTrackComment(selectedEntry.SourceType, sourceReference, dialog.Comment);
        // Reads the stored value back instead of using dialog.Comment, so the queue shows exactly
        // what the service keeps.
        var comment = _libraryIndexService.GetTrackComment(selectedEntry.SourceType, sourceReference);
        foreach (var entry in _playlistEntries.Where(entry => IsSameCommentTrack(entry, selectedEntry)))
        {
            entry.Comment = comment;
        }

        SavePlaylist();
    }
}
