/*
 * Lists tracks from the library index, refilters them as the user types, and queues the chosen
 * track through a callback supplied by the opener. Each text change asks the index service to
 * search again and refills the collection bound to the grid. Double-click, Enter and the add
 * button all lead to one method. That method asks for a singer in a dialog, passes the result to
 * the callback and closes the window. A status line shows an empty-library hint, a whole-library
 * summary or a match count.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using ZalsaTia.Professional.Models;
using ZalsaTia.Professional.Services;

namespace ZalsaTia.Professional
{
    public partial class LibraryWindow : Window
    {
        /// <summary>
        /// Receives the file path, singer name, key change and tempo percent, in that order, when a
        /// track is queued.
        /// </summary>
        private readonly Action<string, string, int, int> _addPlaylistEntry;
        private readonly Func<IReadOnlyList<string>> _getKnownSingers;
        /// <summary>
        /// Bound to the grid in the constructor, so clearing and refilling it updates the list
        /// without resetting ItemsSource.
        /// </summary>
        private readonly ObservableCollection<LibraryTrack> _libraryTracks = new();
        private readonly LibraryIndexService _libraryIndexService;
        private readonly AppSettings _settings;

        public LibraryWindow(
            AppSettings settings,
            LibraryIndexService libraryIndexService,
            Action<string, string, int, int> addPlaylistEntry,
            Func<IReadOnlyList<string>> getKnownSingers)
        {
            InitializeComponent();
            _settings = settings;
            _libraryIndexService = libraryIndexService;
            _addPlaylistEntry = addPlaylistEntry;
            _getKnownSingers = getKnownSingers;
            LibraryDataGrid.ItemsSource = _libraryTracks;

            // Runs with no search text, so the status line starts with the whole-library summary.
            LoadLibraryResults();
        }

        private void LibrarySearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            LoadLibraryResults(LibrarySearchTextBox.Text);
        }

        private void LibraryDataGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Allows queueing only while a track row is selected.
            AddToQueueButton.IsEnabled = LibraryDataGrid.SelectedItem is LibraryTrack;
        }

        private void LibraryDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (LibraryDataGrid.SelectedItem is LibraryTrack)
            {
                AddSelectedTrackToQueue();
            }
        }

        private void LibraryDataGrid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Enter on a selected track is handled here; other keys reach the grid unchanged.
            if (e.Key != Key.Enter || LibraryDataGrid.SelectedItem is not LibraryTrack)
            {
                return;
            }

            // Marking the event handled keeps the grid's own Enter handling from also running.
            e.Handled = true;
            AddSelectedTrackToQueue();
        }

        private void AddToQueueButton_Click(object sender, RoutedEventArgs e)
        {
            AddSelectedTrackToQueue();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void AddSelectedTrackToQueue()
        {
            if (LibraryDataGrid.SelectedItem is not LibraryTrack selectedTrack)
            {
                return;
            }

            // The dialog starts with an empty name and zero key and tempo change. The tempo field
            // appears only for .zip or .mp3 files.
            SingerNameWindow singerDialog = new(
                _getKnownSingers(),
                "Add Singer",
                $"Add singer for {selectedTrack.FileName}",
                "",
                0,
                0,
                showSingerNameField: true,
                showTempoChangeField: SupportsTempoChange(selectedTrack.FilePath))
            {
                Owner = this
            };

            // If the dialog is cancelled, nothing is queued and the library window stays open.
            if (singerDialog.ShowDialog() != true)
            {
                return;
            }

            _addPlaylistEntry(selectedTrack.FilePath, singerDialog.SingerName, singerDialog.KeyChange, singerDialog.TempoChangePercent);
            Close();
        }

        private static bool SupportsTempoChange(string filePath)
        {
            string extension = Path.GetExtension(filePath);
            // The match ignores case, so "SONG.MP3" qualifies; the extension returned includes the
            // leading dot.
            return string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".mp3", StringComparison.OrdinalIgnoreCase);
        }

        private void LoadLibraryResults(string? searchText = null)
        {
            // Clearing first means the grid shows only the latest search's results.
            _libraryTracks.Clear();

            foreach (LibraryTrack track in _libraryIndexService.Search(searchText, 500))
            {
                _libraryTracks.Add(track);
            }

            // Refilling can drop the selection, so the button state is worked out again here.
            AddToQueueButton.IsEnabled = LibraryDataGrid.SelectedItem is LibraryTrack;
            UpdateLibraryStatus(searchText);
        }

        private void UpdateLibraryStatus(string? searchText)
        {
            // Counts the whole index, not the current filter.
            int trackCount = _libraryIndexService.GetTrackCount();

            if (trackCount == 0)
            {
                LibraryStatusTextBlock.Text = "Library is empty. Add folders in Edit > Database and run a scan.";
                return;
            }

            if (string.IsNullOrWhiteSpace(searchText))
            {
                // Uses 0 when no database profile is selected.
                int folderCount = _settings.GetSelectedDatabaseProfile()?.LibraryFolders.Count ?? 0;
                LibraryStatusTextBlock.Text = $"Library contains {trackCount} indexed tracks across {folderCount} folder(s).";
                return;
            }

            // Example: 12 matches out of 3000 indexed tracks reads "Showing 12 matching track(s)
            // from 3000 indexed tracks."
            LibraryStatusTextBlock.Text = $"Showing {_libraryTracks.Count} matching track(s) from {trackCount} indexed tracks.";
        }
    }
}
