/*
 * Previews and applies batch renames of karaoke ZIP and MP4 files in one chosen folder. Choosing a
 * folder stores its full path, guesses the delimiter and source format from the file names, and
 * builds the preview through KaraokeZipRenameService.BuildPreview. A settings change rebuilds that
 * preview, while cell edits and the swap menu item recalculate only the affected row and the
 * counts. Applying asks for confirmation, runs the service on a background task over the rows that
 * can be renamed, reports progress on the UI thread, writes a log of skipped items and then
 * rebuilds the preview from disk.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZalsaTia.Professional.Models;
using ZalsaTia.Professional.Services;

namespace ZalsaTia.Professional;

public partial class FileRenamerWindow : Window
{
    /// <summary>
    /// Selection value for the source entry that matches none of the fixed conventions;
    /// UpdateCustomFormatVisibility shows the custom position controls only while it is selected.
    /// </summary>
    private const string OtherFormat = "custom";
    private readonly KaraokeZipRenameService _renameService = new();
    /// <summary>
    /// Bound to the preview grid in the constructor, so clearing or adding items here updates the
    /// grid directly; these rows are also the input to ApplyRename.
    /// </summary>
    private readonly ObservableCollection<FileRenamePreviewItem> _previewItems = [];
    /// <summary>
    /// Source choices: the eight fixed conventions, with and without a tag, plus OtherFormat for
    /// names that fit none of them.
    /// </summary>
    private readonly List<FileRenameFormatOption> _sourceFormats =
    [
        new() { Value = LibraryNamingConvention.ArtistTitle, DisplayName = "Artist - Title" },
        new() { Value = LibraryNamingConvention.TitleArtist, DisplayName = "Title - Artist" },
        new() { Value = LibraryNamingConvention.SongIdArtistTitle, DisplayName = "Song ID - Artist - Title" },
        new() { Value = LibraryNamingConvention.SongIdTitleArtist, DisplayName = "Song ID - Title - Artist" },
        new() { Value = LibraryNamingConvention.ArtistTitleTag, DisplayName = "Artist - Title - Tag" },
        new() { Value = LibraryNamingConvention.TitleArtistTag, DisplayName = "Title - Artist - Tag" },
        new() { Value = LibraryNamingConvention.SongIdArtistTitleTag, DisplayName = "Song ID - Artist - Title - Tag" },
        new() { Value = LibraryNamingConvention.SongIdTitleArtistTag, DisplayName = "Song ID - Title - Artist - Tag" },
        new() { Value = OtherFormat, DisplayName = "Other format" }
    ];
    /// <summary>
    /// Target choices list only the four conventions without a tag; whether a tag is written is
    /// controlled separately by IncludeTagCheckBox and TargetTagTextBox.
    /// </summary>
    private readonly List<FileRenameFormatOption> _targetFormats =
    [
        new() { Value = LibraryNamingConvention.ArtistTitle, DisplayName = "Artist - Title" },
        new() { Value = LibraryNamingConvention.TitleArtist, DisplayName = "Title - Artist" },
        new() { Value = LibraryNamingConvention.SongIdArtistTitle, DisplayName = "Song ID - Artist - Title" },
        new() { Value = LibraryNamingConvention.SongIdTitleArtist, DisplayName = "Song ID - Title - Artist" }
    ];
    /// <summary>
    /// The first entry has a null value, shown as "None", which reaches BuildPreview as a null song
    /// ID position.
    /// </summary>
    private readonly List<PositionOption> _songIdPositions =
    [
        new(null, "None"),
        new(1, "1"),
        new(2, "2"),
        new(3, "3"),
        new(4, "4")
    ];
    /// <summary>
    /// Shared by the artist and title combo boxes; unlike the song ID list it has no null entry.
    /// </summary>
    private readonly List<PositionOption> _positions =
    [
        new(1, "1"),
        new(2, "2"),
        new(3, "3"),
        new(4, "4")
    ];

    /// <summary>
    /// True while the constructor sets defaults, so SourceSettings_Changed ignores the events those
    /// assignments raise.
    /// </summary>
    private bool _isInitializing = true;
    /// <summary>
    /// Set by SetBusyState while a rename runs; cell edits and the swap menu item check it.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Full path of the chosen folder, or null until one is chosen; RefreshPreview shows a prompt
    /// instead of rows while it is null, blank or missing on disk.
    /// </summary>
    private string? _selectedFolderPath;

    public FileRenamerWindow()
    {
        InitializeComponent();
        // Item sources are assigned before the selected values below, so selecting by value has
        // items to match.
        PreviewDataGrid.ItemsSource = _previewItems;
        SourceFormatComboBox.ItemsSource = _sourceFormats;
        TargetFormatComboBox.ItemsSource = _targetFormats;
        CustomSongIdPositionComboBox.ItemsSource = _songIdPositions;
        CustomArtistPositionComboBox.ItemsSource = _positions;
        CustomTitlePositionComboBox.ItemsSource = _positions;

        SourceFormatComboBox.SelectedValue = LibraryNamingConvention.ArtistTitle;
        TargetFormatComboBox.SelectedValue = LibraryNamingConvention.ArtistTitle;
        DelimiterTextBox.Text = " - ";
        IncludeTagCheckBox.IsChecked = false;
        TargetTagTextBox.Text = string.Empty;
        CustomSongIdPositionComboBox.SelectedValue = null;
        CustomArtistPositionComboBox.SelectedValue = 1;
        CustomTitlePositionComboBox.SelectedValue = 2;
        // Cleared only after every default is set; the single visibility call then matches the
        // default source, Artist - Title, which hides the custom grid.
        _isInitializing = false;
        UpdateCustomFormatVisibility();
    }

    private void SelectFolderButton_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select the folder containing karaoke ZIP and MP4 files"
        };

        // Cancelling or an empty path leaves the previous folder and preview unchanged.
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath))
        {
            return;
        }

        _selectedFolderPath = Path.GetFullPath(dialog.SelectedPath);
        SelectedFolderTextBox.Text = _selectedFolderPath;

        // These names are used only to guess the delimiter and source format. BuildPreview scans
        // the folder again itself, with the same options.
        var files = Directory
            .EnumerateFiles(_selectedFolderPath, "*.*", KaraokeZipRenameService.FolderScanOptions)
            .Where(path =>
            {
                // Extensions compare without case, so "SONG.ZIP" and "clip.Mp4" are both kept.
                var extension = Path.GetExtension(path);
                return extension.Equals(".zip", StringComparison.OrdinalIgnoreCase)
                    || extension.Equals(".mp4", StringComparison.OrdinalIgnoreCase);
            })
            .Select(path => Path.GetFileNameWithoutExtension(path) ?? string.Empty)
            .ToList();

        // With no matching files the preview is emptied here and RefreshPreview is skipped, so the
        // delimiter and source format keep their previous values.
        if (files.Count == 0)
        {
            _previewItems.Clear();
            PreviewSummaryTextBlock.Text = "No ZIP or MP4 files found in the selected folder.";
            StatusTextBlock.Text = "No ZIP or MP4 files found.";
            return;
        }

        // The delimiter is detected first because source format detection takes it as input.
        var detectedDelimiter = KaraokeZipRenameService.DetectDelimiter(files);
        DelimiterTextBox.Text = detectedDelimiter;
        SourceFormatComboBox.SelectedValue = KaraokeZipRenameService.DetectSourceFormat(files, detectedDelimiter);
        // Builds the preview from both detected values even if neither assignment changed a
        // control.
        RefreshPreview();
    }

    private void SourceSettings_Changed(object sender, RoutedEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        // Rebuilds the whole preview from disk, which discards cell edits and swaps made in the
        // grid.
        UpdateCustomFormatVisibility();
        RefreshPreview();
    }

    private async void ApplyChangesButton_Click(object sender, RoutedEventArgs e)
    {
        // ToList takes a snapshot, so the background task works on a fixed list while
        // RefreshPreview later clears the collection.
        var readyItems = _previewItems.Where(item => item.CanRename).ToList();
        if (readyItems.Count == 0)
        {
            StatusTextBlock.Text = "No files are ready to rename.";
            return;
        }

        var confirmationDialog = new ConfirmationDialogWindow(
            "Apply Rename Changes",
            "Rename Files",
            $"Rename {readyItems.Count} file(s)? ZIP files will also rename their internal MP3/CDG base names.",
            "Rename")
        {
            Owner = this
        };

        // ShowDialog returns bool?; anything but true, including closing the dialog, cancels.
        if (confirmationDialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            SetBusyState(true);
            RenameProgressBar.Minimum = 0;
            // With 3 ready items the bar runs from 0 to 3; the floor of 1 keeps the range valid.
            RenameProgressBar.Maximum = Math.Max(1, readyItems.Count);
            RenameProgressBar.Value = 0;

            // Progress created on the UI thread posts each report back to it, so this callback can
            // touch controls while ApplyRename runs on a pool thread. Value is clamped, so a
            // report of 5 processed of 4 total shows a full bar.
            var progress = new Progress<KaraokeZipRenameService.FileRenameProgress>(report =>
            {
                RenameProgressBar.Maximum = Math.Max(1, report.TotalItems);
                RenameProgressBar.Value = Math.Min(report.ProcessedItems, RenameProgressBar.Maximum);
                StatusTextBlock.Text = $"Renaming {report.ProcessedItems} of {report.TotalItems}: {Path.GetFileName(report.CurrentFilePath)}";
            });
            // Awaiting resumes on the UI thread, so the status and message box updates below run
            // there.
            var results = await Task.Run(() => _renameService.ApplyRename(readyItems, progress));
            var successCount = results.Count(result => result.Success);
            var failureCount = results.Count(result => !result.Success);
            // Rows exist only after RefreshPreview found a folder, so the folder path is set
            // whenever this is reached.
            KaraokeZipRenameService.WriteSkippedItemsLog(_selectedFolderPath!, results);
            StatusTextBlock.Text = failureCount == 0
                ? $"Rename complete. Updated {successCount} file(s)."
                : $"Rename complete. Updated {successCount} file(s), skipped {failureCount}.";

            if (failureCount > 0)
            {
                // One line per skipped file: its file name, a colon and the service's error
                // message.
                var summary = string.Join(Environment.NewLine, results
                    .Where(result => !result.Success)
                    .Select(result => $"{Path.GetFileName(result.FilePath)}: {result.ErrorMessage}"));
                MessageBox.Show(
                    this,
                    $"Some files were skipped:{Environment.NewLine}{Environment.NewLine}{summary}",
                    "Rename Completed With Skips",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // Scans the folder again so the grid shows the files under their current names.
            RefreshPreview();
        }
        catch (Exception ex)
        {
            // Catches exceptions from ApplyRename or the log write; the preview is not rebuilt on
            // this path.
            MessageBox.Show(this, ex.Message, "Rename Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            StatusTextBlock.Text = "Rename failed.";
        }
        finally
        {
            // Runs after success, skips or an exception, so the controls are re-enabled in every
            // case.
            SetBusyState(false);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void RefreshPreview()
    {
        // Cleared first, so even the early return below leaves no stale rows.
        _previewItems.Clear();

        if (string.IsNullOrWhiteSpace(_selectedFolderPath) || !Directory.Exists(_selectedFolderPath))
        {
            PreviewSummaryTextBlock.Text = "Select a folder to build a rename preview.";
            StatusTextBlock.Text = "Ready.";
            return;
        }

        // Unmatched selections fall back to Artist - Title and missing positions to artist 1 and
        // title 2, matching the constructor defaults; a null song ID position is passed as null.
        foreach (var item in _renameService.BuildPreview(
                     _selectedFolderPath,
                     SourceFormatComboBox.SelectedValue as string ?? LibraryNamingConvention.ArtistTitle,
                     TargetFormatComboBox.SelectedValue as string ?? LibraryNamingConvention.ArtistTitle,
                     DelimiterTextBox.Text,
                     IncludeTagCheckBox.IsChecked == true,
                     TargetTagTextBox.Text,
                     CustomSongIdPositionComboBox.SelectedValue as int?,
                     CustomArtistPositionComboBox.SelectedValue as int? ?? 1,
                     CustomTitlePositionComboBox.SelectedValue as int? ?? 2))
        {
            _previewItems.Add(item);
        }

        // Counts only rows the service marked CanRename, e.g. 10 files with 7 ready gives "Found
        // 10 file(s). 7 ready to rename."
        var readyCount = _previewItems.Count(item => item.CanRename);
        PreviewSummaryTextBlock.Text = $"Found {_previewItems.Count} file(s). {readyCount} ready to rename.";
        StatusTextBlock.Text = readyCount == 0
            ? "No files are currently ready to rename."
            : $"{readyCount} file(s) ready to rename.";
    }

    private void PreviewDataGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Only committed edits on preview rows are handled; cancelled edits and edits during a
        // rename are ignored.
        if (_isBusy || e.EditAction != DataGridEditAction.Commit || e.Row.Item is not FileRenamePreviewItem item)
        {
            return;
        }

        // Deferred at Background priority so it runs after the grid finishes its own commit; the
        // editing TextBox text is read at that point.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (e.EditingElement is TextBox textBox)
            {
                var text = textBox.Text;
                // Columns are matched by header text; edits in columns with other headers only
                // trigger the recalculation.
                switch (e.Column.Header as string)
                {
                    case "Artist":
                        item.Artist = text;
                        break;
                    case "Title":
                        item.Title = text;
                        break;
                    case "Song ID":
                        item.SongId = text;
                        break;
                    case "Tag":
                        item.Tag = text;
                        break;
                }
            }

            // Recalculates this row against the current target settings without rescanning the
            // folder, so the edit lasts until the next full rebuild.
            RecalculatePreviewItem(item);
            UpdatePreviewCounts();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Swaps artist and title on the selected row, e.g. artist "Hello" and title "Adele" become
    /// artist "Adele" and title "Hello", then recomputes that row.
    /// </summary>
    private void SwapArtistTitleMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy || PreviewDataGrid.SelectedItem is not FileRenamePreviewItem item)
        {
            return;
        }

        (item.Artist, item.Title) = (item.Title, item.Artist);
        RecalculatePreviewItem(item);
        UpdatePreviewCounts();
    }

    private void RecalculatePreviewItem(FileRenamePreviewItem item)
    {
        // Uses only the target settings; the source format and delimiter play no part because the
        // item already holds the split artist, title, song ID and tag.
        _renameService.RecalculatePreviewItem(
            item,
            TargetFormatComboBox.SelectedValue as string ?? LibraryNamingConvention.ArtistTitle,
            IncludeTagCheckBox.IsChecked == true,
            TargetTagTextBox.Text);
    }

    private void UpdatePreviewCounts()
    {
        // Recomputed after single-row changes, since an edit can move a row into or out of the
        // ready set.
        var readyCount = _previewItems.Count(item => item.CanRename);
        PreviewSummaryTextBlock.Text = $"Found {_previewItems.Count} file(s). {readyCount} ready to rename.";
        StatusTextBlock.Text = readyCount == 0
            ? "No files are currently ready to rename."
            : $"{readyCount} file(s) ready to rename.";
    }

    private void UpdateCustomFormatVisibility()
    {
        // Ordinal comparison with OtherFormat; a null selection hides the grid.
        CustomFormatGrid.Visibility = string.Equals(
            SourceFormatComboBox.SelectedValue as string,
            OtherFormat,
            StringComparison.Ordinal)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// The grid is not disabled here. Grid edits and the swap menu item are blocked through _isBusy
    /// instead.
    /// </summary>
    private void SetBusyState(bool isBusy)
    {
        _isBusy = isBusy;
        SelectFolderButton.IsEnabled = !isBusy;
        ApplyChangesButton.IsEnabled = !isBusy;
        CloseButton.IsEnabled = !isBusy;
        SourceFormatComboBox.IsEnabled = !isBusy;
        TargetFormatComboBox.IsEnabled = !isBusy;
        DelimiterTextBox.IsEnabled = !isBusy;
        IncludeTagCheckBox.IsEnabled = !isBusy;
        TargetTagTextBox.IsEnabled = !isBusy;
        CustomSongIdPositionComboBox.IsEnabled = !isBusy;
        CustomArtistPositionComboBox.IsEnabled = !isBusy;
        CustomTitlePositionComboBox.IsEnabled = !isBusy;
    }

    /// <summary>
    /// Display entry for the position combo boxes; a null Value is the "None" choice.
    /// </summary>
    private sealed record PositionOption(int? Value, string DisplayName);
}
