/*
 * Runs the playlist grid in the main window: it handles row selection, drag-and-drop reordering
 * with a drop line, column header drag feedback, loading and saving, background duration reads,
 * the remaining-time summary, fair singer rotation, stored singer names and the next-singer
 * overlay. All of these share _playlistEntries. Any change to the order goes through
 * RenumberPlaylist, which rewrites each entry's 1-based Index, sorts the view by it and refreshes
 * the overlay. SavePlaylist then stores the list and updates the remaining time and the remote
 * state, so callers renumber before they save.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;
using ZalsaTia.Professional.Models;
using ZalsaTia.Professional.Services;
using Microsoft.Win32;
using NAudio.Wave;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Control = System.Windows.Controls.Control;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBox = System.Windows.Controls.TextBox;

namespace ZalsaTia.Professional;

public partial class MainWindow : Window
{
    /// <summary>
    /// A right-click on a row outside the current selection makes that row the only selection, so
    /// the context menu acts on it. A right-click inside a multi-selection leaves the selection as
    /// it is.
    /// </summary>
    private void PlaylistDataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGridRow row || row.Item is not PlaylistEntry entry)
        {
            return;
        }

        if (!PlaylistDataGrid.SelectedItems.Contains(entry))
        {
            PlaylistDataGrid.SelectedItems.Clear();
            PlaylistDataGrid.SelectedItem = entry;
        }

        row.Focus();
    }

    /// <summary>
    /// Records the grid-relative press point and the entry under it for MouseMove. A press that is
    /// not on a row, such as on a header or on empty space, leaves the source null, and then no
    /// drag can start.
    /// </summary>
    private void PlaylistDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _playlistDragStartPoint = e.GetPosition(PlaylistDataGrid);
        var originalSource = e.OriginalSource as DependencyObject;
        _playlistDragSource = FindVisualParent<DataGridRow>(originalSource)?.Item as PlaylistEntry;
    }

    private void PlaylistDataGrid_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _playlistDragSource is null)
        {
            return;
        }

        var position = e.GetPosition(PlaylistDataGrid);
        var delta = position - _playlistDragStartPoint;
        // A drag starts only once the pointer passes the system threshold on either axis. With
        // thresholds of 4, a move of 3 on both axes is ignored, while a move of 5 on X starts a
        // drag.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Dragging a row that is not selected first makes it the only selection, so the highlight
        // matches the entry being moved.
        if (!PlaylistDataGrid.SelectedItems.Contains(_playlistDragSource))
        {
            PlaylistDataGrid.SelectedItems.Clear();
            PlaylistDataGrid.SelectedItem = _playlistDragSource;
        }

        try
        {
            // DoDragDrop returns only when the drag is dropped or cancelled. The finally block
            // clears the source so later mouse moves cannot start another drag, and it hides the
            // line even on cancel.
            DragDrop.DoDragDrop(PlaylistDataGrid, _playlistDragSource, DragDropEffects.Move);
        }
        finally
        {
            _playlistDragSource = null;
            HidePlaylistDropIndicator();
        }
    }

    /// <summary>
    /// Press position in grid coordinates, which MouseMove compares against the pointer.
    /// </summary>
    private Point _playlistDragStartPoint;
    /// <summary>
    /// Entry under the last left press, or null when no drag may start; it is cleared when a drag
    /// ends.
    /// </summary>
    private PlaylistEntry? _playlistDragSource;
    /// <summary>
    /// Grid-relative X where a column header drag began; DragDelta adds its running change to this
    /// value.
    /// </summary>
    private double _playlistColumnDragStartX;

    /// <summary>
    /// Walks up from an element to the nearest ancestor of the given type; text runs, which are
    /// not visuals, are climbed through the logical tree.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        // An element that is already a T is returned as it is; climbing past the root gives null.
        while (child is not null and not T)
        {
            child = child is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(child)
                : LogicalTreeHelper.GetParent(child);
        }

        return child as T;
    }

    /// <summary>
    /// Where a dragged entry would land: before the row under the pointer, or after it in the
    /// row's lower half; below the last row it goes to the end. Also gives the indicator's top:
    /// under the last row, or the grid's bottom edge while that row is virtualised out of view.
    /// </summary>
    private (int Index, double Top) GetPlaylistDropTarget(DragEventArgs e)
    {
        // Example: the pointer is 25 down inside a 40-high row at index 3. That is the lower half,
        // so the result is index 4, with the top at rowTop + 40.
        if (FindVisualParent<DataGridRow>(e.OriginalSource as DependencyObject) is { Item: PlaylistEntry entry } row &&
            _playlistEntries.IndexOf(entry) is var index and >= 0)
        {
            var rowTop = row.TranslatePoint(new Point(0, 0), PlaylistDataGrid).Y;
            var lowerHalf = e.GetPosition(row).Y > row.ActualHeight / 2;
            return lowerHalf ? (index + 1, rowTop + row.ActualHeight) : (index, rowTop);
        }

        // When the pointer is not over a listed row, such as on the empty space below the rows,
        // the target is the end of the list. The last row has no container when it is not
        // generated, and the grid's height is then used as the top.
        var lastRow = _playlistEntries.Count == 0
            ? null
            : PlaylistDataGrid.ItemContainerGenerator.ContainerFromItem(_playlistEntries[^1]) as DataGridRow;
        var bottom = lastRow is null
            ? PlaylistDataGrid.ActualHeight
            : lastRow.TranslatePoint(new Point(0, lastRow.ActualHeight), PlaylistDataGrid).Y;
        return (_playlistEntries.Count, bottom);
    }

    private void PlaylistDataGrid_DragOver(object sender, DragEventArgs e)
    {
        // Only drags that carry a PlaylistEntry are accepted. Files or any other data get None and
        // no drop line, and marking the event handled stops further processing.
        if (e.Data.GetData(typeof(PlaylistEntry)) is not PlaylistEntry)
        {
            e.Effects = DragDropEffects.None;
            HidePlaylistDropIndicator();
            e.Handled = true;
            return;
        }

        e.Effects = DragDropEffects.Move;
        // The line sits 1 above the target top; the clamp keeps the margin from going negative at
        // the first row.
        PlaylistDropIndicator.Margin = new Thickness(0, Math.Max(0, GetPlaylistDropTarget(e).Top - 1), 0, 0);
        PlaylistDropIndicator.Visibility = Visibility.Visible;
        e.Handled = true;
    }

    /// <summary>
    /// DragOver shows the line again when the pointer comes back over the grid.
    /// </summary>
    private void PlaylistDataGrid_DragLeave(object sender, DragEventArgs e)
    {
        HidePlaylistDropIndicator();
    }

    /// <summary>
    /// Moves the dragged entry to the marked place and keeps it selected.
    /// </summary>
    private void PlaylistDataGrid_Drop(object sender, DragEventArgs e)
    {
        HidePlaylistDropIndicator();
        // A drop whose entry is no longer in the list is ignored, and the event is then not marked
        // handled.
        if (e.Data.GetData(typeof(PlaylistEntry)) is not PlaylistEntry entry || !_playlistEntries.Contains(entry))
        {
            return;
        }

        e.Handled = true;
        var currentIndex = _playlistEntries.IndexOf(entry);
        var targetIndex = GetPlaylistDropTarget(e).Index;
        // Taking the entry out first shifts every later place up by one.
        if (targetIndex > currentIndex)
        {
            targetIndex--;
        }

        // Example: the entry at 2 is dropped in the lower half of its own row. That gives target
        // 3, which is adjusted to 2, so nothing moves and nothing is saved.
        if (targetIndex == currentIndex)
        {
            return;
        }

        // Renumbering follows the move so each Index matches its place before the list is saved.
        // Reselecting keeps the moved entry highlighted.
        _playlistEntries.Move(currentIndex, targetIndex);
        RenumberPlaylist();
        SavePlaylist();
        PlaylistDataGrid.SelectedItem = entry;
        UpdatePlaylistButtons();
    }

    private void HidePlaylistDropIndicator()
    {
        PlaylistDropIndicator.Visibility = Visibility.Collapsed;
    }

    private void PlaylistDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Shows the file path, or the track title when there is no path.
        SelectedFileTextBlock.Text = PlaylistDataGrid.SelectedItem is PlaylistEntry entry
            ? (string.IsNullOrWhiteSpace(entry.FilePath) ? entry.TrackTitle : entry.FilePath)
            : "No file selected";
        UpdatePlaybackKeyEditor();
        UpdatePlaylistButtons();
    }

    /// <summary>
    /// While a column header is dragged, a line follows the pointer over the grid.
    /// </summary>
    private void PlaylistDataGrid_ColumnHeaderDragStarted(object? sender, DragStartedEventArgs e)
    {
        var header = FindVisualParent<DataGridColumnHeader>(e.OriginalSource as DependencyObject);
        // The line starts at the header's left edge in grid coordinates plus the offset within the
        // header where the drag began. With no header found, the edge counts as 0.
        _playlistColumnDragStartX = (header?.TranslatePoint(new Point(0, 0), PlaylistDataGrid).X ?? 0) + e.HorizontalOffset;
        PlaylistColumnDropIndicator.Margin = new Thickness(_playlistColumnDragStartX, 0, 0, 0);
        PlaylistColumnDropIndicator.Visibility = Visibility.Visible;
    }

    private void PlaylistDataGrid_ColumnHeaderDragDelta(object? sender, DragDeltaEventArgs e)
    {
        // HorizontalChange is measured from the start of the drag, so adding it to the start X
        // gives the pointer's current X, clamped at the grid's left edge.
        PlaylistColumnDropIndicator.Margin = new Thickness(Math.Max(0, _playlistColumnDragStartX + e.HorizontalChange), 0, 0, 0);
    }

    private void PlaylistDataGrid_ColumnHeaderDragCompleted(object? sender, DragCompletedEventArgs e)
    {
        PlaylistColumnDropIndicator.Visibility = Visibility.Collapsed;
    }

    private void PlaylistDataGrid_ColumnReordered(object? sender, DataGridColumnEventArgs e)
    {
        // Stores the new column order each time the user moves a column.
        SavePlaylistColumnDisplayIndexes();
    }

    /// <summary>
    /// A single selected request shows the request actions; anything else shows the track
    /// actions. The played, edit and remove items always show.
    /// </summary>
    private void PlaylistContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // The two groups are never visible together: a single selected request swaps the track
        // actions for the request actions.
        var isRequest = GetSingleSelectedRequestEntry() is not null;
        foreach (var item in new Control[] { RequestLibrarySearchMenuItem, RequestYouTubeSearchMenuItem, RequestChooseFileMenuItem, RejectRequestMenuItem, RequestContextMenuSeparator })
        {
            item.Visibility = isRequest ? Visibility.Visible : Visibility.Collapsed;
        }

        foreach (var item in new Control[] { PlayNextMenuItem, MarkFavoriteMenuItem, UnmarkFavoriteMenuItem, MarkBadMenuItem, StandardContextMenuSeparator })
        {
            item.Visibility = isRequest ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void UpdateFairPlaylistRotationLabel()
    {
        PlaylistQueueModeTextBlock.Text = _settings.UseFairPlaylistRotation
            ? "Queue: fair rotation"
            : "Queue: in order";
    }

    /// <summary>
    /// Before a non-request entry is opened, it is moved to the next queue position. A request is
    /// opened where it stands.
    /// </summary>
    private async void PlaylistDataGridRow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGridRow { Item: PlaylistEntry entry } row)
        {
            return;
        }

        row.IsSelected = true;
        if (entry.SourceType != PlaylistSourceType.Request)
        {
            MovePlaylistEntryToNextQueuePosition(entry);
        }

        await OpenSelectedMediaAsync(recordHistory: true);
    }

    private async void PlaylistDataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Marking Enter handled keeps the DataGrid from also running its own Enter handling.
        if (e.Key == Key.Enter && PlaylistDataGrid.SelectedItem is PlaylistEntry)
        {
            e.Handled = true;
            await OpenSelectedMediaAsync(recordHistory: true);
        }
    }

    /// <summary>
    /// Each loaded entry is prepared before it is added. Sorting then puts unplayed entries first,
    /// and the first row is selected.
    /// </summary>
    private void LoadPlaylist()
    {
        foreach (var entry in _playlistService.Load())
        {
            PreparePlaylistEntry(entry);
            _playlistEntries.Add(entry);
        }

        SortPlaylistByPlayedState();

        if (_playlistEntries.Count > 0)
        {
            PlaylistDataGrid.SelectedItem = _playlistEntries[0];
        }

        UpdatePlaylistButtons();
        // Local files with no known duration start a read that is not awaited. Each read waits its
        // turn on a shared semaphore and saves the playlist when it finds a duration.
        foreach (var entry in _playlistEntries.Where(entry => entry.SourceType == PlaylistSourceType.LocalFile && entry.DurationSeconds <= 0))
        {
            _ = PopulatePlaylistDurationAsync(entry);
        }

        UpdatePlaylistRemainingTime();
    }

    /// <summary>
    /// Called after each change, so the remaining time and the remote state follow the stored list.
    /// </summary>
    private void SavePlaylist()
    {
        _playlistService.Save(_playlistEntries);
        UpdatePlaylistRemainingTime();
        PublishRemoteState(false);
    }

    private async Task PopulatePlaylistDurationAsync(PlaylistEntry entry)
    {
        // The checks are repeated here because an entry can gain a duration or lose its file
        // before the read begins.
        if (entry.SourceType != PlaylistSourceType.LocalFile || entry.DurationSeconds > 0 ||
            string.IsNullOrWhiteSpace(entry.FilePath) || !File.Exists(entry.FilePath))
        {
            return;
        }

        // The semaphore bounds how many duration reads run at once; the finally block always gives
        // back the slot.
        await _playlistDurationReadSemaphore.WaitAsync();
        try
        {
            // The file is read on a worker thread so the window stays responsive. The duration is
            // then set and saved once for each entry.
            TimeSpan duration = await Task.Run(() => ReadPlaylistDuration(entry.FilePath));
            // A zero result is not stored: the entry keeps an unknown duration and is counted as
            // unknown in the remaining time.
            if (duration > TimeSpan.Zero)
            {
                entry.DurationSeconds = duration.TotalSeconds;
                SavePlaylist();
            }
        }
        catch
        {
            // The duration stays unknown when the file cannot be read.
        }
        finally
        {
            _playlistDurationReadSemaphore.Release();
        }
    }

    /// <summary>
    /// A karaoke zip is extracted and its MP3 is read. Audio files and file pairs are read with
    /// AudioFileReader, and video with MediaFoundationReader. Any other kind gives zero, and every
    /// reader is disposed.
    /// </summary>
    private static TimeSpan ReadPlaylistDuration(string filePath)
    {
        var media = PlayableMedia.FromPath(filePath);
        if (media.Kind == MediaKind.KaraokeZip)
        {
            using var archive = KaraokeArchiveExtractor.Extract(filePath);
            using var reader = new AudioFileReader(archive.Mp3Path);
            return reader.TotalTime;
        }

        if (media.Kind is MediaKind.Audio or MediaKind.KaraokeFilePair)
        {
            using var reader = new AudioFileReader(media.SourcePath);
            return reader.TotalTime;
        }

        if (media.Kind == MediaKind.Video)
        {
            using var reader = new MediaFoundationReader(media.SourcePath);
            return reader.TotalTime;
        }

        return TimeSpan.Zero;
    }

    private void UpdatePlaylistRemainingTime()
    {
        double seconds = 0;
        int unknownCount = 0;
        // Adds up the unplayed entries only. For the entry loaded in an open media window, only
        // the part after the current position counts.
        foreach (var entry in _playlistEntries.Where(entry => !entry.HasBeenPlayed))
        {
            if (entry.DurationSeconds <= 0)
            {
                unknownCount++;
                continue;
            }

            var entrySeconds = entry.DurationSeconds;
            if (ReferenceEquals(entry, _loadedPlaylistEntry) && _mediaWindow is { IsLoaded: true })
            {
                entrySeconds = Math.Max(0, entrySeconds - _mediaWindow.GetCurrentPosition().TotalSeconds);
            }

            // Example: a 200-second track at a tempo of +25 has a speed of 1.25 and counts as 160
            // seconds; if it is loaded at 50 seconds, it counts as 120. The 0.01 floor keeps a
            // tempo of -100 or lower from dividing by zero or by a negative.
            var speed = Math.Max(0.01, 1 + entry.TempoChangePercent / 100.0);
            seconds += entrySeconds / speed;
        }

        var text = $"Remaining: {FormatTimestamp(TimeSpan.FromSeconds(seconds))}";
        if (unknownCount > 0)
        {
            // Entries with no duration are counted rather than guessed, for example "Remaining: …
            // + 2 unknown".
            text += $" + {unknownCount} unknown";
        }

        PlaylistRemainingTimeTextBlock.Text = text;
    }

    private void RenumberPlaylist()
    {
        // Index becomes the 1-based position, and the view is then sorted by it so the grid shows
        // the list's order.
        for (var i = 0; i < _playlistEntries.Count; i++)
        {
            _playlistEntries[i].Index = i + 1;
        }

        ApplyPlaylistIndexSort();
        UpdateNextSingerOverlay();
    }

    private IReadOnlyList<string> GetKnownSingers()
    {
        // Playlist names come before stored names, so Distinct keeps the playlist's spelling when
        // names differ only in case. Blank names are dropped and the rest are sorted ignoring
        // case.
        var names = _playlistEntries.Select(entry => entry.SingerName);
        if (_settings.StoreSingerNames)
        {
            names = names.Concat(_storedSingerNames);
        }

        return names
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private void SortPlaylistByPlayedState()
    {
        // OrderBy is stable, so unplayed entries come first and played ones last, each group in
        // its current Index order.
        var ordered = _playlistEntries
            .OrderBy(entry => entry.HasBeenPlayed)
            .ThenBy(entry => entry.Index)
            .ToList();

        _playlistEntries.Clear();
        foreach (var entry in ordered)
        {
            _playlistEntries.Add(entry);
        }

        RenumberPlaylist();
    }

    /// <summary>
    /// Fair rotation renumbers by itself; otherwise only the numbers are refreshed.
    /// </summary>
    private void ApplyPlaylistQueueOrdering()
    {
        if (_settings.UseFairPlaylistRotation)
        {
            ApplyFairPlaylistRotation();
            return;
        }

        RenumberPlaylist();
    }

    private void ApplyFairPlaylistRotation()
    {
        // With 0 or 1 entries there is nothing to rotate.
        if (_playlistEntries.Count <= 1)
        {
            RenumberPlaylist();
            return;
        }

        // Clearing and refilling the list drops the selection, so it is saved here and restored at
        // the end.
        var selectedEntries = GetSelectedPlaylistEntries().ToList();
        // The loaded entry is pinned first only while it is still in the list and unplayed.
        var activeEntry = _loadedPlaylistEntry is not null &&
                          _playlistEntries.Contains(_loadedPlaylistEntry) &&
                          !_loadedPlaylistEntry.HasBeenPlayed
            ? _loadedPlaylistEntry
            : null;
        var queueItems = _playlistEntries
            .Select((entry, position) => new PlaylistQueueSourceItem(entry, position))
            .ToList();
        var servedItems = queueItems
            .Where(item => item.Entry.HasBeenPlayed)
            .OrderBy(item => item.Position)
            .ToList();
        var pendingItems = queueItems
            .Where(item => !item.Entry.HasBeenPlayed && !ReferenceEquals(item.Entry, activeEntry))
            .OrderBy(item => item.Position)
            .ToList();
        var pinnedItems = queueItems
            .Where(item => activeEntry is not null && ReferenceEquals(item.Entry, activeEntry))
            .OrderBy(item => item.Position)
            .ToList();
        // Played entries and the pinned entry both count as turns already taken when singers'
        // rounds are worked out.
        var countedItems = servedItems
            .Concat(pinnedItems)
            .OrderBy(item => item.Position)
            .ToList();
        var servedEntries = servedItems.Select(item => item.Entry).ToList();
        var rotatedEntries = BuildFairRotationOrder(pendingItems, countedItems);

        // The final order is the pinned entry, then the rotated pending entries, then the played
        // entries in their current order.
        var ordered = new List<PlaylistEntry>(_playlistEntries.Count);
        if (activeEntry is not null)
        {
            ordered.Add(activeEntry);
        }

        ordered.AddRange(rotatedEntries);
        ordered.AddRange(servedEntries);

        _playlistEntries.Clear();
        foreach (var entry in ordered)
        {
            _playlistEntries.Add(entry);
        }

        RenumberPlaylist();
        RestorePlaylistSelection(selectedEntries);
    }

    /// <summary>
    /// Each pending entry's round is its singer's count of taken turns plus its own place among
    /// that singer's pending entries. Entries are sorted by round, then by the order in which
    /// singers first appear, then by position. Example: A has sung once, and A1, A2 and B1 are
    /// pending. That gives A1 round 2, A2 round 3 and B1 round 1, so the order is B1, A1, A2.
    /// </summary>
    private static IReadOnlyList<PlaylistEntry> BuildFairRotationOrder(
        IReadOnlyList<PlaylistQueueSourceItem> pendingItems,
        IReadOnlyList<PlaylistQueueSourceItem> servedItems)
    {
        var singerOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var servedCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var pendingCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var rounds = new List<PlaylistQueueRoundItem>(pendingItems.Count);

        // Singers with taken turns get their order first, in list order, ahead of singers who
        // appear only as pending.
        foreach (var item in servedItems)
        {
            var singerKey = NormalizeSingerQueueKey(item.Entry.SingerName);
            EnsureSingerOrder(singerOrder, singerKey);
            servedCounts[singerKey] = servedCounts.GetValueOrDefault(singerKey) + 1;
        }

        foreach (var item in pendingItems)
        {
            var singerKey = NormalizeSingerQueueKey(item.Entry.SingerName);
            var order = EnsureSingerOrder(singerOrder, singerKey);
            pendingCounts[singerKey] = pendingCounts.GetValueOrDefault(singerKey) + 1;
            rounds.Add(new PlaylistQueueRoundItem(
                item.Entry,
                servedCounts.GetValueOrDefault(singerKey) + pendingCounts[singerKey],
                order,
                item.Position));
        }

        return rounds
            .OrderBy(item => item.Round)
            .ThenBy(item => item.SingerOrder)
            .ThenBy(item => item.OriginalPosition)
            .Select(item => item.Entry)
            .ToList();
    }

    private void LoadStoredSingerNames()
    {
        // Replaces the in-memory set with what the store holds.
        _storedSingerNames.Clear();
        foreach (var name in _singerNameStore.Load())
        {
            _storedSingerNames.Add(name);
        }

        UpdateClearStoredSingersButton();
    }

    private void RememberSingerName(string singerName)
    {
        if (!_settings.StoreSingerNames || string.IsNullOrWhiteSpace(singerName))
        {
            return;
        }

        // Names are stored in title case. The store is written only when Add reports a new name.
        if (_storedSingerNames.Add(ToTitleCaseSingerName(singerName)))
        {
            _singerNameStore.Save(_storedSingerNames);
            UpdateClearStoredSingersButton();
        }
    }

    private void RememberSingerNames(IEnumerable<string> singerNames)
    {
        if (!_settings.StoreSingerNames)
        {
            return;
        }

        // Same as RememberSingerName, but the store is written once for the whole batch.
        var changed = false;
        foreach (var name in singerNames.Where(name => !string.IsNullOrWhiteSpace(name)))
        {
            changed |= _storedSingerNames.Add(ToTitleCaseSingerName(name));
        }

        if (changed)
        {
            _singerNameStore.Save(_storedSingerNames);
            UpdateClearStoredSingersButton();
        }
    }

    private void ClearStoredSingersButton_Click(object sender, RoutedEventArgs e)
    {
        if (_storedSingerNames.Count == 0)
        {
            return;
        }

        var count = _storedSingerNames.Count;
        // The count only sets the wording of the message, for example "1 stored singer name" or "3
        // stored singer names".
        var dialog = new ConfirmationDialogWindow(
            "Clear Stored Singers",
            "Clear Stored Singer Names?",
            $"This will permanently remove {count} stored singer name{(count == 1 ? string.Empty : "s")} from the cross-session history. Singer names already present in the current playlist will not be changed.",
            "Clear")
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The store is cleared before the in-memory set, so a failed clear leaves both
            // unchanged. Only IO and access errors are caught and shown.
            _singerNameStore.Clear();
            _storedSingerNames.Clear();
            UpdateClearStoredSingersButton();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(
                this,
                $"The stored singer names could not be cleared.\n\n{exception.Message}",
                "Clear Stored Singers Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void UpdateClearStoredSingersButton()
    {
        ClearStoredSingersButton.IsEnabled = _storedSingerNames.Count > 0;
    }

    private static int EnsureSingerOrder(Dictionary<string, int> singerOrder, string singerKey)
    {
        if (singerOrder.TryGetValue(singerKey, out var order))
        {
            return order;
        }

        // Orders are handed out in the order keys are first seen: 0, 1, 2 and so on.
        order = singerOrder.Count;
        singerOrder.Add(singerKey, order);
        return order;
    }

    private static string NormalizeSingerQueueKey(string singerName)
    {
        // Blank names share one key and so rotate as one singer. Trim and upper case make " anna "
        // and "Anna" the same singer.
        return string.IsNullOrWhiteSpace(singerName)
            ? "(unknown)"
            : singerName.Trim().ToUpperInvariant();
    }

    private void ApplyPlaylistIndexSort()
    {
        var view = CollectionViewSource.GetDefaultView(_playlistEntries);
        if (view is null)
        {
            return;
        }

        // DeferRefresh makes the sort change refresh the view once instead of on each edit.
        using (view.DeferRefresh())
        {
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new System.ComponentModel.SortDescription(nameof(PlaylistEntry.Index), System.ComponentModel.ListSortDirection.Ascending));
        }

        // The grid can still be null if this runs before the window's content is created; the view
        // sort has already been applied by then.
        if (PlaylistDataGrid is null)
        {
            return;
        }

        // Column arrows are cleared so that only the index column shows the ascending sort
        // actually in use.
        foreach (var column in PlaylistDataGrid.Columns)
        {
            column.SortDirection = null;
        }

        PlaylistIndexColumn.SortDirection = System.ComponentModel.ListSortDirection.Ascending;
    }

    private void UpdateNextSingerOverlay()
    {
        if (!_settings.ShowNextSingerOverlay)
        {
            _mediaWindow?.SetNextSingerOverlay(null, null, enabled: false);
            SetPreviewNextSingerOverlay(null, null, enabled: false);
            return;
        }

        // The next singer is the unplayed, non-request entry with the lowest Index. When there is
        // none, the overlay gets nulls but stays enabled.
        var nextEntry = _playlistEntries
            .Where(entry => !entry.HasBeenPlayed)
            .Where(entry => entry.SourceType != PlaylistSourceType.Request)
            .OrderBy(entry => entry.Index)
            .FirstOrDefault();

        _mediaWindow?.SetNextSingerOverlay(nextEntry?.SingerName, nextEntry?.TrackTitle, enabled: true);
        SetPreviewNextSingerOverlay(nextEntry?.SingerName, nextEntry?.TrackTitle, enabled: true);
    }

    private void SetPreviewNextSingerOverlay(string? singerName, string? trackTitle, bool enabled)
    {
        PreviewNextSingerNameTextBlock.Text = string.IsNullOrWhiteSpace(singerName) ? string.Empty : singerName.Trim();
        PreviewNextSingerTrackTextBlock.Text = string.IsNullOrWhiteSpace(trackTitle) ? string.Empty : trackTitle.Trim();
        // Tag holds whether the overlay is wanted; a blank singer name turns it off.
        PreviewNextSingerOverlayPanel.Tag = enabled && !string.IsNullOrWhiteSpace(singerName);
        UpdatePreviewNextSingerOverlayVisibility();
    }

    private void UpdatePreviewNextSingerOverlayVisibility()
    {
        var enabled = PreviewNextSingerOverlayPanel.Tag is true;
        var videoMode = PreviewBackgroundImage.Visibility == Visibility.Visible;
        // The overlay shows only when it is wanted and the preview is in its background-image
        // mode.
        PreviewNextSingerOverlayPanel.Visibility = enabled && videoMode ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetSelectedPlaylistTrackFavorite(bool isFavorite)
    {
        // Only local files with a path are in the library index; requests and other sources are
        // skipped.
        var libraryEntries = GetSelectedPlaylistEntries()
            .Where(entry => entry.SourceType == PlaylistSourceType.LocalFile && !string.IsNullOrWhiteSpace(entry.FilePath))
            .ToList();
        if (libraryEntries.Count == 0)
        {
            return;
        }

        try
        {
            // The library is updated before the entry's flag. An error stops the loop, and entries
            // that were already updated stay changed.
            foreach (var entry in libraryEntries)
            {
                _libraryIndexService.SetFavorite(entry.FilePath, isFavorite);
                entry.IsFavorite = isFavorite;
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Favorite Update Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
