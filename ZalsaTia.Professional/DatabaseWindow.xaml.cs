/*
 * Manages the karaoke track databases: it lets the user pick, create or open a SQLite database
 * file, attach library folders to it, and scan, remove, clear or compact the indexed tracks
 * through LibraryIndexService. The selector combo box holds the current database, and most actions
 * read it through GetSelectedDatabaseProfile. A successful switch points the index service at the
 * new path, initializes it, records it in AppSettings and saves through SettingsService. Long
 * operations run on Task.Run while _isBusy and UpdateButtonState disable the controls, and
 * progress reports drive the progress bar and status text. _suppressDatabaseSelectionChanged
 * guards selection changes made in code, and _lastSelectedDatabasePath lets a failed switch roll
 * back.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using ZalsaTia.Professional.Models;
using ZalsaTia.Professional.Services;

namespace ZalsaTia.Professional;

public partial class DatabaseWindow : Window
{
    private readonly LibraryIndexService _libraryIndexService;
    private readonly SettingsService _settingsService;
    private readonly AppSettings _settings;
    /// <summary>
    /// Profiles shown in the selector. PersistSettings copies this collection into
    /// _settings.Databases, so it is the list that actually gets saved.
    /// </summary>
    private readonly ObservableCollection<DatabaseProfile> _databaseProfiles = [];
    /// <summary>
    /// Folders of the currently selected database only. LoadFoldersForSelectedDatabase refills it
    /// on each switch, and PersistFolders writes it back onto the selected profile.
    /// </summary>
    private readonly ObservableCollection<LibraryFolderEntry> _libraryFolders = [];
    /// <summary>
    /// Value and label pairs for the naming combo box. The chosen value is applied only to folders
    /// added afterwards; folders already listed keep their own convention.
    /// </summary>
    private readonly List<NamingConventionOption> _namingConventionOptions =
    [
        new(LibraryNamingConvention.ArtistTitle, "Artist - Title"),
        new(LibraryNamingConvention.TitleArtist, "Title - Artist"),
        new(LibraryNamingConvention.SongIdArtistTitle, "Song ID - Artist - Title"),
        new(LibraryNamingConvention.SongIdTitleArtist, "Song ID - Title - Artist")
    ];
    /// <summary>
    /// True while a scan, removal or cleanup is running. UpdateButtonState then disables every
    /// control it manages, the selector included, so no second operation or database switch can
    /// start mid-run.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Set around selection changes made in code so DatabaseSelectorComboBox_SelectionChanged
    /// returns at once instead of switching databases a second time.
    /// </summary>
    private bool _suppressDatabaseSelectionChanged;
    /// <summary>
    /// Path of the last database the window selected. RestorePreviousDatabaseSelection points the
    /// service and the combo box back at it after a failed switch.
    /// </summary>
    private string? _lastSelectedDatabasePath;

    public DatabaseWindow(AppSettings settings, SettingsService settingsService, LibraryIndexService libraryIndexService)
    {
        InitializeComponent();
        _settings = settings;
        _settingsService = settingsService;
        _libraryIndexService = libraryIndexService;

        // The app data and databases folders are created before any database path is used. The
        // profiles are then copied into the observable collection before it is bound as
        // ItemsSource.
        Directory.CreateDirectory(AppPaths.AppDataFolderPath);
        Directory.CreateDirectory(AppPaths.DatabasesFolderPath);
        _settings.EnsureDatabases(AppPaths.DefaultDatabasePath);
        foreach (var profile in _settings.Databases)
        {
            _databaseProfiles.Add(profile);
        }

        DatabaseSelectorComboBox.ItemsSource = _databaseProfiles;
        LibraryFoldersListBox.ItemsSource = _libraryFolders;
        NamingConventionComboBox.ItemsSource = _namingConventionOptions;
        // New folders default to Artist - Title until the user picks another convention.
        NamingConventionComboBox.SelectedValue = LibraryNamingConvention.ArtistTitle;
        // Runs after the bindings so an item can be selected. It sets the selection with events
        // suppressed and performs the switch itself through TrySelectDatabaseOnStartup.
        SelectLastUsedDatabase();
        UpdateTrackCountDisplay();
        UpdateButtonState();
    }

    /// <summary>
    /// Set to true by any action that changes a database or its folder list. CloseButton_Click
    /// returns it as the dialog result.
    /// </summary>
    public bool DatabaseChanged { get; private set; }

    private async void AddFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // Adding a folder needs a selected profile, because the folder is stored on that profile.
        if (GetSelectedDatabaseProfile() == null)
        {
            UpdateStatus("Create or open a database first.");
            return;
        }

        using System.Windows.Forms.FolderBrowserDialog dialog = new()
        {
            Description = "Select a karaoke library folder"
        };

        // A cancelled dialog or an empty path ends the handler without changing anything.
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath))
        {
            return;
        }

        // Converted to a full path so it can be compared with stored entries, which
        // NormalizeFolderEntry also keeps as full paths.
        var selectedPath = Path.GetFullPath(dialog.SelectedPath);
        // Duplicates are matched case-insensitively. "D:\Songs" is treated as already present when
        // "d:\songs" is listed, and the handler returns without scanning.
        if (_libraryFolders.Any(folder => string.Equals(folder.FolderPath, selectedPath, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // The naming convention is read from the combo box at the time of adding and passed
        // through LibraryNamingConvention.Normalize.
        var newFolder = new LibraryFolderEntry
        {
            FolderPath = selectedPath,
            NamingConvention = LibraryNamingConvention.Normalize(NamingConventionComboBox.SelectedValue as string)
        };

        _libraryFolders.Add(newFolder);
        // The folder is saved to settings before it is scanned, so it stays listed even if the
        // scan that follows fails.
        PersistFolders();
        DatabaseChanged = true;
        UpdateButtonState();

        // Only the new folder is scanned. Folders already listed are not re-indexed.
        await RunSingleFolderScanAsync(newFolder);
    }

    private async void RemoveFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (LibraryFoldersListBox.SelectedItem is not LibraryFolderEntry selectedFolder)
        {
            return;
        }

        var selectedDatabase = GetSelectedDatabaseProfile();
        if (selectedDatabase == null)
        {
            return;
        }

        // Tracks are removed from the index first. The folder leaves the list and the settings
        // only after RemoveFolder returns, so if removal throws, the folder stays listed and
        // saved.
        try
        {
            _isBusy = true;
            UpdateButtonState();
            ScanProgressBar.Minimum = 0;
            ScanProgressBar.Maximum = 1;
            ScanProgressBar.Value = 0;
            UpdateStatus($"Removing indexed tracks for folder: {selectedFolder.FolderPath}");

            // A Progress created here posts its callbacks back to the UI thread, so the lambda may
            // touch controls while RemoveFolder runs on a worker thread. With TotalFiles 0 the bar
            // gets Maximum 1 and Value 0, and the status says no tracks were found.
            var progress = new Progress<LibraryScanProgress>(report =>
            {
                ScanProgressBar.Maximum = Math.Max(1, report.TotalFiles);
                ScanProgressBar.Value = Math.Min(report.ProcessedFiles, ScanProgressBar.Maximum);
                StatusTextBlock.Text = report.TotalFiles == 0
                    ? "No indexed tracks found for the selected folder."
                    : $"Removing {report.ProcessedFiles} of {report.TotalFiles}: {report.CurrentFile}";
            });

            // RemoveFolder returns the number of deleted tracks, and the status message reports
            // it.
            var removedTrackCount = await Task.Run(() => _libraryIndexService.RemoveFolder(selectedFolder.FolderPath, progress));
            _libraryFolders.Remove(selectedFolder);
            PersistFolders();
            DatabaseChanged = true;
            UpdateTrackCountDisplay();
            UpdateStatus($"Removed folder and deleted {removedTrackCount} indexed track(s): {selectedFolder.FolderPath}");
            UpdateButtonState();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, ex.Message, "Remove Folder Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            UpdateStatus("Folder removal failed.");
        }
        finally
        {
            _isBusy = false;
            UpdateButtonState();
        }
    }

    private async void RescanButton_Click(object sender, RoutedEventArgs e)
    {
        if (GetSelectedDatabaseProfile() == null)
        {
            UpdateStatus("Create or open a database first.");
            return;
        }

        // A scan needs at least one listed folder and a selected one. These checks repeat the
        // conditions UpdateButtonState uses to enable the button.
        if (_libraryFolders.Count == 0)
        {
            UpdateStatus("Add at least one folder before scanning.");
            return;
        }

        var selectedFolder = GetSelectedFolderEntry();
        if (selectedFolder == null)
        {
            UpdateStatus("Select a folder to rescan.");
            return;
        }

        // The shared scan path is used with a one-element collection. It filters out missing
        // folders and de-duplicates before scanning.
        await RunScanAsync([selectedFolder]);
    }

    private void ClearDatabaseButton_Click(object sender, RoutedEventArgs e)
    {
        if (GetSelectedDatabaseProfile() == null)
        {
            UpdateStatus("Create or open a database first.");
            return;
        }

        // Only the indexed tracks are cleared after confirmation. The profile's folder list is
        // left in place so a rescan can rebuild the index.
        var result = System.Windows.MessageBox.Show(
            this,
            "Clear the indexed track database? Folder paths will remain, but all indexed tracks will be removed until you rescan.",
            "Clear Database",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // Unlike cleanup, this runs on the UI thread. The saved folder list is left as it is.
        try
        {
            _libraryIndexService.ClearDatabase();
            DatabaseChanged = true;
            ResetProgressBar();
            UpdateTrackCountDisplay();
            UpdateStatus("Database cleared.");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, ex.Message, "Clear Database Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            UpdateStatus("Clear failed.");
        }
    }

    /// <summary>
    /// The database path is changed on the index service before the switch is known to succeed. If
    /// initialization fails, the combo box and the service both go back to the previous entry.
    /// </summary>
    private void DatabaseSelectorComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressDatabaseSelectionChanged)
        {
            return;
        }

        // A cleared selection empties the folder list but changes neither settings nor the service
        // path.
        if (DatabaseSelectorComboBox.SelectedItem is not DatabaseProfile selectedDatabase)
        {
            _libraryFolders.Clear();
            UpdateButtonState();
            return;
        }

        try
        {
            // The service is pointed at the path and initialized before the settings record the
            // choice. If EnsureInitialized throws, the settings are untouched and the catch rolls
            // the selection back.
            _libraryIndexService.SetDatabasePath(selectedDatabase.DatabasePath);
            _libraryIndexService.EnsureInitialized();
            _settings.SetSelectedDatabase(selectedDatabase.DatabasePath);
            LoadFoldersForSelectedDatabase();
            PersistSettings();
            // The fallback path is updated only once the switch has fully succeeded.
            _lastSelectedDatabasePath = selectedDatabase.DatabasePath;
            UpdateTrackCountDisplay();
            UpdateStatus($"Selected database: {selectedDatabase.DatabasePath}");
            UpdateButtonState();
        }
        catch (Exception ex)
        {
            ShowDatabaseAccessError("Unable to select the database.", ex);
            RestorePreviousDatabaseSelection();
        }
    }

    private void DatabaseSelectorComboBox_DropDownOpened(object? sender, EventArgs e)
    {
    }

    private void CreateDatabaseButton_Click(object sender, RoutedEventArgs e)
    {
        // The dialog only picks a path inside the databases folder. SelectDatabase then points the
        // index service at it and initializes it.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Create karaoke database",
            Filter = "SQLite database|*.db|All files|*.*",
            DefaultExt = ".db",
            AddExtension = true,
            InitialDirectory = AppPaths.DatabasesFolderPath,
            FileName = "karaoke.db"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var databasePath = Path.GetFullPath(dialog.FileName);
            SelectDatabase(databasePath, "Created database");
        }
        catch (Exception ex)
        {
            ShowDatabaseAccessError("Unable to create the database.", ex);
            // SelectDatabase may already have changed the service path before it threw, so the
            // previous selection is restored here.
            RestorePreviousDatabaseSelection();
        }
    }

    private void OpenDatabaseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Open existing karaoke database",
            Filter = "SQLite database|*.db|All files|*.*",
            InitialDirectory = AppPaths.DatabasesFolderPath,
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var selectedDatabasePath = Path.GetFullPath(dialog.FileName);
            // The path may be replaced by a writable copy under the databases folder. In that case
            // every later change goes to the copy and the chosen file stays as it was.
            var databasePath = PrepareExistingDatabasePath(selectedDatabasePath);
            SelectDatabase(databasePath, "Opened database");
        }
        catch (Exception ex)
        {
            ShowDatabaseAccessError("Unable to open the database.", ex);
            RestorePreviousDatabaseSelection();
        }
    }

    private async void CleanupDatabaseButton_Click(object sender, RoutedEventArgs e)
    {
        if (GetSelectedDatabaseProfile() == null)
        {
            UpdateStatus("Create or open a database first.");
            return;
        }

        var confirmation = System.Windows.MessageBox.Show(
            this,
            "Cleanup will remove exact filename duplicates and compact the database. This may take a while. Continue?",
            "Cleanup Database",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            _isBusy = true;
            UpdateButtonState();
            UpdateStatus("Cleaning and compacting database. This may take a while...");
            // CleanupDatabase reports no progress, so the bar is reset and only the status text
            // shows that work is running.
            ResetProgressBar();

            // The service method runs on a worker thread. Its return value is the number of
            // duplicates it removed.
            var removedCount = await Task.Run(_libraryIndexService.CleanupDatabase);

            DatabaseChanged = true;
            UpdateTrackCountDisplay();
            UpdateStatus($"Cleanup complete. Removed {removedCount} exact filename duplicate(s) and compacted the database.");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, ex.Message, "Database Cleanup Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            UpdateStatus("Cleanup failed.");
        }
        finally
        {
            _isBusy = false;
            UpdateButtonState();
        }
    }

    private void LibraryFoldersListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateButtonState();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the modal window and hands DatabaseChanged back to the code
        // that opened it.
        DialogResult = DatabaseChanged;
    }

    private async Task RunScanAsync(IEnumerable<LibraryFolderEntry> foldersToScan)
    {
        try
        {
            _isBusy = true;
            UpdateButtonState();

            // Folders missing on disk are dropped silently. The rest are normalized, and entries
            // whose paths differ only in case collapse to the first one, keeping that entry's
            // naming convention.
            var folders = foldersToScan
                .Where(folder => Directory.Exists(folder.FolderPath))
                .Select(NormalizeFolderEntry)
                .GroupBy(folder => folder.FolderPath, StringComparer.OrdinalIgnoreCase)
                .Select(folderGroup => folderGroup.First())
                .ToList();

            // If every folder was filtered out, nothing is scanned and _isBusy is still cleared by
            // the finally block.
            if (folders.Count == 0)
            {
                ResetProgressBar();
                UpdateStatus("No valid folders selected for scanning.");
                return;
            }

            // A counting pass runs first so the bar has a maximum before scanning starts. Math.Max
            // keeps the maximum at least 1 when no files are found, and the progress reports may
            // change it later.
            var totalFiles = await Task.Run(() => _libraryIndexService.CountTracksForFolders(folders));
            ScanProgressBar.Minimum = 0;
            ScanProgressBar.Maximum = Math.Max(1, totalFiles);
            ScanProgressBar.Value = 0;
            UpdateStatus(totalFiles == 0 ? "No supported karaoke files found in the selected folders." : "Scanning library...");

            var progress = new Progress<LibraryScanProgress>(report =>
            {
                ScanProgressBar.Maximum = Math.Max(1, report.TotalFiles);
                // Math.Min keeps the value inside the range. If 5 of 3 files are reported, the bar
                // shows 3 of 3.
                ScanProgressBar.Value = Math.Min(report.ProcessedFiles, ScanProgressBar.Maximum);
                StatusTextBlock.Text = report.TotalFiles == 0
                    ? "No supported karaoke files found."
                    : $"Scanning {report.ProcessedFiles} of {report.TotalFiles}: {report.CurrentFile}";
            });

            // RefreshFolders returns the count of indexed tracks, which the completion message
            // shows.
            var indexedTrackCount = await Task.Run(() => _libraryIndexService.RefreshFolders(folders, progress));
            DatabaseChanged = true;
            UpdateTrackCountDisplay();
            UpdateStatus($"Scan complete. Indexed {indexedTrackCount} track(s).");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, ex.Message, "Database Scan Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            UpdateStatus("Scan failed.");
        }
        finally
        {
            _isBusy = false;
            UpdateButtonState();
        }
    }

    /// <summary>
    /// Scans one just-added folder along the same steps as RunScanAsync. A folder missing on disk
    /// is reported in the status instead of being dropped silently.
    /// </summary>
    private async Task RunSingleFolderScanAsync(LibraryFolderEntry folderToScan)
    {
        try
        {
            _isBusy = true;
            UpdateButtonState();

            var normalizedFolder = NormalizeFolderEntry(folderToScan);
            if (!Directory.Exists(normalizedFolder.FolderPath))
            {
                ResetProgressBar();
                UpdateStatus("Selected folder no longer exists.");
                return;
            }

            // Counting and scanning both run on worker threads, and the UI-thread parts in between
            // only set up the bar and the status.
            var totalFiles = await Task.Run(() => _libraryIndexService.CountTracksForFolders(new[] { normalizedFolder }));
            ScanProgressBar.Minimum = 0;
            ScanProgressBar.Maximum = Math.Max(1, totalFiles);
            ScanProgressBar.Value = 0;
            UpdateStatus(totalFiles == 0 ? "No supported karaoke files found in the added folder." : $"Scanning added folder: {normalizedFolder.FolderPath}");

            var progress = new Progress<LibraryScanProgress>(report =>
            {
                ScanProgressBar.Maximum = Math.Max(1, report.TotalFiles);
                ScanProgressBar.Value = Math.Min(report.ProcessedFiles, ScanProgressBar.Maximum);
                StatusTextBlock.Text = report.TotalFiles == 0
                    ? "No supported karaoke files found."
                    : $"Scanning added folder {report.ProcessedFiles} of {report.TotalFiles}: {report.CurrentFile}";
            });

            var indexedTrackCount = await Task.Run(() => _libraryIndexService.RefreshFolders(new[] { normalizedFolder }, progress));
            DatabaseChanged = true;
            UpdateTrackCountDisplay();
            UpdateStatus($"Added folder scan complete. Indexed {indexedTrackCount} track(s).");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, ex.Message, "Database Scan Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            UpdateStatus("Added folder scan failed.");
        }
        finally
        {
            _isBusy = false;
            UpdateButtonState();
        }
    }

    /// <summary>
    /// Does nothing when no database is selected. Otherwise it replaces the profile's folder list
    /// with a normalized copy, de-duplicated by case-insensitive path, and saves all settings.
    /// </summary>
    private void PersistFolders()
    {
        var selectedDatabase = GetSelectedDatabaseProfile();
        if (selectedDatabase == null)
        {
            return;
        }

        selectedDatabase.LibraryFolders = _libraryFolders
            .Select(NormalizeFolderEntry)
            .GroupBy(folder => folder.FolderPath, StringComparer.OrdinalIgnoreCase)
            .Select(folderGroup => folderGroup.First())
            .ToList();

        PersistSettings();
    }

    private void PersistSettings()
    {
        // Replaces the saved list with a snapshot of the combo box's profiles, so a profile that
        // SelectDatabase just added is written out too.
        _settings.Databases = [.. _databaseProfiles];
        _settingsService.Save(_settings);
    }

    private void UpdateStatus(string message)
    {
        StatusTextBlock.Text = message;
    }

    private void UpdateTrackCountDisplay()
    {
        try
        {
            // With no selected profile the count is 0 and the service is not queried. Any
            // exception from the query shows "unavailable" instead of being raised. N0 groups
            // digits by the current culture, so 12345 shows as "12,345" under an English culture.
            var trackCount = GetSelectedDatabaseProfile() is null ? 0 : _libraryIndexService.GetTrackCount();
            TrackCountTextBlock.Text = $"Tracks in database: {trackCount:N0}";
        }
        catch
        {
            TrackCountTextBlock.Text = "Tracks in database: unavailable";
        }
    }

    private void ResetProgressBar()
    {
        ScanProgressBar.Minimum = 0;
        ScanProgressBar.Maximum = 1;
        ScanProgressBar.Value = 0;
    }

    private void UpdateButtonState()
    {
        var hasSelectedDatabase = GetSelectedDatabaseProfile() != null;
        var hasSelectedFolder = LibraryFoldersListBox.SelectedItem is LibraryFolderEntry;
        // The selector and the create and open buttons depend only on _isBusy. Folder and
        // maintenance actions also need a selected database, and Remove and Rescan also need a
        // selected folder.
        DatabaseSelectorComboBox.IsEnabled = !_isBusy;
        CreateDatabaseButton.IsEnabled = !_isBusy;
        OpenDatabaseButton.IsEnabled = !_isBusy;
        NamingConventionComboBox.IsEnabled = !_isBusy && hasSelectedDatabase;
        AddFolderButton.IsEnabled = !_isBusy && hasSelectedDatabase;
        RemoveFolderButton.IsEnabled = !_isBusy && hasSelectedDatabase && hasSelectedFolder;
        RescanButton.IsEnabled = !_isBusy && hasSelectedDatabase && hasSelectedFolder;
        CleanupDatabaseButton.IsEnabled = !_isBusy && hasSelectedDatabase;
        ClearDatabaseButton.IsEnabled = !_isBusy && hasSelectedDatabase;
        LibraryFoldersListBox.IsEnabled = !_isBusy && hasSelectedDatabase;
    }

    private LibraryFolderEntry? GetSelectedFolderEntry()
    {
        return LibraryFoldersListBox.SelectedItem as LibraryFolderEntry;
    }

    private DatabaseProfile? GetSelectedDatabaseProfile()
    {
        return DatabaseSelectorComboBox.SelectedItem as DatabaseProfile;
    }

    /// <summary>
    /// The saved selection is matched to a listed profile by case-insensitive path. If settings
    /// name a database that is not listed, nothing is selected and the first profile is not tried.
    /// </summary>
    private void SelectLastUsedDatabase()
    {
        var selectedDatabase = _settings.GetSelectedDatabaseProfile();
        if (selectedDatabase != null)
        {
            var matchingDatabase = _databaseProfiles.FirstOrDefault(profile =>
                string.Equals(profile.DatabasePath, selectedDatabase.DatabasePath, StringComparison.OrdinalIgnoreCase));
            if (matchingDatabase != null)
            {
                // Events are suppressed while the item is set, and TrySelectDatabaseOnStartup then
                // does the switch, showing its own startup error if it fails.
                _suppressDatabaseSelectionChanged = true;
                DatabaseSelectorComboBox.SelectedItem = matchingDatabase;
                _suppressDatabaseSelectionChanged = false;
                // The fallback path is recorded before the startup attempt, so it is set even when
                // opening this database fails.
                _lastSelectedDatabasePath = matchingDatabase.DatabasePath;
                TrySelectDatabaseOnStartup(matchingDatabase.DatabasePath);
            }

            return;
        }

        // The first profile is used only when settings have no selected database at all.
        if (_databaseProfiles.Count > 0)
        {
            _suppressDatabaseSelectionChanged = true;
            DatabaseSelectorComboBox.SelectedIndex = 0;
            _suppressDatabaseSelectionChanged = false;
            if (DatabaseSelectorComboBox.SelectedItem is DatabaseProfile fallbackDatabase)
            {
                _lastSelectedDatabasePath = fallbackDatabase.DatabasePath;
                TrySelectDatabaseOnStartup(fallbackDatabase.DatabasePath);
            }
        }
    }

    private void LoadFoldersForSelectedDatabase()
    {
        // The list is cleared first, so a missing selection leaves it empty. Blank paths are
        // skipped before normalizing, and case-insensitive duplicates keep their first entry.
        _libraryFolders.Clear();
        var selectedDatabase = GetSelectedDatabaseProfile();
        if (selectedDatabase == null)
        {
            return;
        }

        foreach (var folder in selectedDatabase.LibraryFolders
                     .Where(folder => !string.IsNullOrWhiteSpace(folder.FolderPath))
                     .Select(NormalizeFolderEntry)
                     .GroupBy(folder => folder.FolderPath, StringComparer.OrdinalIgnoreCase)
                     .Select(folderGroup => folderGroup.First()))
        {
            _libraryFolders.Add(folder);
        }
    }

    /// <summary>
    /// Returns a new entry and leaves the original unchanged. Path.GetFullPath resolves a relative
    /// path against the process's current directory.
    /// </summary>
    private static LibraryFolderEntry NormalizeFolderEntry(LibraryFolderEntry folder)
    {
        return new LibraryFolderEntry
        {
            FolderPath = Path.GetFullPath(folder.FolderPath),
            NamingConvention = LibraryNamingConvention.Normalize(folder.NamingConvention)
        };
    }

    private void SelectDatabase(string databasePath, string statusPrefix)
    {
        // Setting the path and initializing run before the profile list or settings change, so a
        // path that fails to initialize throws before any of them are modified.
        _libraryIndexService.SetDatabasePath(databasePath);
        _libraryIndexService.EnsureInitialized();
        var selectedDatabase = _settings.GetOrAddDatabaseProfile(databasePath);

        // GetOrAddDatabaseProfile may return a profile already listed. It is added to the combo
        // box only when no listed profile has the same path, ignoring case.
        if (!_databaseProfiles.Any(profile => string.Equals(profile.DatabasePath, selectedDatabase.DatabasePath, StringComparison.OrdinalIgnoreCase)))
        {
            _databaseProfiles.Add(selectedDatabase);
        }

        _settings.SetSelectedDatabase(selectedDatabase.DatabasePath);
        PersistSettings();
        _lastSelectedDatabasePath = selectedDatabase.DatabasePath;

        _suppressDatabaseSelectionChanged = true;
        // The instance found in _databaseProfiles is selected, so the combo box always gets an
        // item from its own source. Events are suppressed because the switch has already been done
        // above.
        DatabaseSelectorComboBox.SelectedItem = _databaseProfiles.First(profile => string.Equals(profile.DatabasePath, selectedDatabase.DatabasePath, StringComparison.OrdinalIgnoreCase));
        _suppressDatabaseSelectionChanged = false;

        LoadFoldersForSelectedDatabase();
        DatabaseChanged = true;
        UpdateTrackCountDisplay();
        UpdateStatus($"{statusPrefix}: {selectedDatabase.DatabasePath}");
        UpdateButtonState();
    }

    private string PrepareExistingDatabasePath(string databasePath)
    {
        var normalizedPath = Path.GetFullPath(databasePath);
        // Only a database that fails the write probe is copied. A writable file is used in place.
        if (!CanWriteToDatabase(normalizedPath, out _))
        {
            var copyPath = BuildManagedDatabaseCopyPath(normalizedPath);
            Directory.CreateDirectory(Path.GetDirectoryName(copyPath)!);
            // The copy's name depends only on the original path, so reopening the same protected
            // file overwrites the earlier copy with a fresh one.
            File.Copy(normalizedPath, copyPath, overwrite: true);
            // The copy is probed again. If it also fails, an IOException carries the probe's
            // message to the caller's error dialog.
            if (!CanWriteToDatabase(copyPath, out var copyError))
            {
                throw new IOException($"The selected database is not writable, and the AppData copy could not be prepared. {copyError}");
            }

            System.Windows.MessageBox.Show(
                this,
                "The selected database is in a protected location and cannot be updated without administrator rights. A writable copy has been created here:\n\n" + copyPath,
                "Database Copied",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return copyPath;
        }

        return normalizedPath;
    }

    /// <summary>
    /// Three probes run in turn: the file must open for read and write, a temporary file must be
    /// creatable and deletable in its folder, and a SQLite connection must open. Any exception
    /// yields false with its message. FileShare.ReadWrite lets the check pass while other handles
    /// hold the file open.
    /// </summary>
    private static bool CanWriteToDatabase(string databasePath, out string? errorMessage)
    {
        try
        {
            using (var stream = new FileStream(databasePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                var directory = Path.GetDirectoryName(databasePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                    // SQLite creates journal files next to the database, so the folder itself must
                    // be writable as well as the file. The GUID makes each test file name unique.
                    var tempPath = Path.Combine(directory, $".kj-db-write-test-{Guid.NewGuid():N}.tmp");
                    File.WriteAllText(tempPath, "test");
                    File.Delete(tempPath);
                }

                var connectionString = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
                using (var sqliteProbe = new Microsoft.Data.Sqlite.SqliteConnection(connectionString))
                {
                    sqliteProbe.Open();
                    errorMessage = null;
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    private static string BuildManagedDatabaseCopyPath(string originalDatabasePath)
    {
        // The copy is named from the first 8 hex digits of a SHA-256 hash of the UTF-8 full path.
        // For example, a protected "karaoke.db" becomes "karaoke-" followed by those 8 lowercase
        // hex digits and then ".db", inside the databases folder, so files with the same name in
        // different folders get different copies.
        var fileName = Path.GetFileNameWithoutExtension(originalDatabasePath);
        var extension = Path.GetExtension(originalDatabasePath);
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(originalDatabasePath)))
            .Substring(0, 8)
            .ToLowerInvariant();

        return Path.Combine(AppPaths.DatabasesFolderPath, $"{fileName}-{hash}{extension}");
    }

    /// <summary>
    /// Events are suppressed so that restoring the old selection does not switch databases again;
    /// the index service is pointed back at the old path here instead. If the old path is no longer
    /// listed, the selection becomes empty.
    /// </summary>
    private void RestorePreviousDatabaseSelection()
    {
        _suppressDatabaseSelectionChanged = true;
        try
        {
            if (string.IsNullOrWhiteSpace(_lastSelectedDatabasePath))
            {
                // With no earlier database recorded, the selection is cleared and the service path
                // is left as it is.
                DatabaseSelectorComboBox.SelectedItem = null;
                return;
            }

            _libraryIndexService.SetDatabasePath(_lastSelectedDatabasePath);
            // If no listed profile matches the old path, this is null and the combo box ends up
            // with no selection.
            var previousDatabase = _databaseProfiles.FirstOrDefault(profile => string.Equals(profile.DatabasePath, _lastSelectedDatabasePath, StringComparison.OrdinalIgnoreCase));
            DatabaseSelectorComboBox.SelectedItem = previousDatabase;
        }
        finally
        {
            _suppressDatabaseSelectionChanged = false;
            UpdateButtonState();
        }
    }

    /// <summary>
    /// Performs the switch for the startup selection. A failure shows an error but leaves the
    /// profile selected in the combo box, and since folders load only after initialization
    /// succeeds, the folder list stays empty.
    /// </summary>
    private void TrySelectDatabaseOnStartup(string databasePath)
    {
        try
        {
            _libraryIndexService.SetDatabasePath(databasePath);
            _libraryIndexService.EnsureInitialized();
            // The selection and settings are saved before the folders load, so by this point the
            // service has opened this database.
            _settings.SetSelectedDatabase(databasePath);
            PersistSettings();
            LoadFoldersForSelectedDatabase();
            UpdateTrackCountDisplay();
            UpdateStatus($"Selected database: {databasePath}");
        }
        catch (Exception ex)
        {
            UpdateStatus("Unable to open the selected database.");
            UpdateTrackCountDisplay();
            System.Windows.MessageBox.Show(this, $"The last used database could not be opened.\n\n{ex.Message}", "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            UpdateButtonState();
        }
    }

    private void ShowDatabaseAccessError(string prefix, Exception exception)
    {
        // The same prefix appears in the message box and the status text, and the exception
        // message is shown below it in the box.
        System.Windows.MessageBox.Show(this, $"{prefix}\n\n{exception.Message}", "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
        UpdateStatus(prefix);
    }

    /// <summary>
    /// Value is the convention string paired with the label shown in the naming combo box.
    /// </summary>
    private sealed record NamingConventionOption(string Value, string DisplayName);
}
