using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Wpf;

namespace ZalsaTia.Professional;

/// <summary>Named controls of the main window and the wiring of their events.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// These controls are created in code and only declared here. ConnectMainWindowElements
    /// attaches their handlers and places the menu, the popup child and the columns. Fields
    /// declared readonly cannot be swapped for another control after construction.
    /// </summary>
    private readonly MenuItem BrowseMenuItem = new();
    private readonly MenuItem ExitMenuItem = new();
    private readonly MenuItem WebRemoteMenuItem = new();
    private readonly MenuItem OnlineRequestsSetupMenuItem = new();
    private readonly MenuItem YouTubeSignInMenuItem = new();
    private readonly MenuItem YouTubeSignOutMenuItem = new();
    private readonly MenuItem SoundOutputDeviceMenuItem = new();
    private readonly MenuItem BrowseBackgroundMenuItem = new();
    private readonly MenuItem DefaultBackgroundMenuItem = new();
    internal MenuItem SmoothPlaybackModeMenuItem = new();
    internal MenuItem SharpPlaybackModeMenuItem = new();
    private readonly MenuItem DatabaseMenuItem = new();
    private readonly MenuItem BadTracksMenuItem = new();
    private readonly MenuItem FileRenamerMenuItem = new();
    private readonly MenuItem ViewHelpMenuItem = new();
    private readonly MenuItem LicenseDetailsMenuItem = new();
    internal MenuItem CheckForUpdatesMenuItem = new();
    private readonly MenuItem AboutMenuItem = new();

    internal Canvas WaveformLeftCanvas = new();
    internal Path WaveformLeftPath = new();
    internal Line WaveformKaraokePositionLine = new();
    internal Canvas WaveformRightCanvas = new();
    internal Path WaveformRightPath = new();
    internal Line WaveformBackgroundPositionLine = new();

    internal TextBox LibrarySearchTextBox = new();
    internal TextBlock LibrarySearchWatermarkTextBlock = new();
    internal Popup LibrarySearchPopup = new();
    internal ListBox LibrarySearchListBox = new();
    private readonly Button OpenYouTubeWindowButton = new();
    private readonly Button BrowseButton = new();
    internal TextBox SelectedFileTextBlock = new();

    internal Border VuMeterLeftBar = new();
    internal Canvas VuMeterLeftCanvas = new();
    internal Rectangle VuMeterLeftFillRectangle = new();
    internal Rectangle VuMeterLeftRedRectangle = new();
    internal Border VuMeterRightBar = new();
    internal Canvas VuMeterRightCanvas = new();
    internal Rectangle VuMeterRightFillRectangle = new();
    internal Rectangle VuMeterRightRedRectangle = new();

    internal TextBlock PlaylistQueueModeTextBlock = new();
    internal CheckBox FairPlaylistRotationCheckBox = new();
    internal CheckBox PlaylistCommentColumnCheckBox = new();
    internal CheckBox PlaylistDurationColumnCheckBox = new();
    internal CheckBox PlaylistKeyColumnCheckBox = new();
    internal CheckBox PlaylistSourceColumnCheckBox = new();
    internal CheckBox PlaylistTempoColumnCheckBox = new();
    internal TextBlock PlaylistRemainingTimeTextBlock = new();
    internal Button OnlineRequestsButton = new();

    internal DataGrid PlaylistDataGrid = new();
    private readonly ContextMenu PlaylistContextMenu = new();
    internal MenuItem RequestLibrarySearchMenuItem = new();
    internal MenuItem RequestYouTubeSearchMenuItem = new();
    internal MenuItem RequestChooseFileMenuItem = new();
    internal MenuItem RejectRequestMenuItem = new();
    internal Separator RequestContextMenuSeparator = new();
    internal MenuItem PlayNextMenuItem = new();
    internal MenuItem MarkFavoriteMenuItem = new();
    internal MenuItem UnmarkFavoriteMenuItem = new();
    internal MenuItem MarkBadMenuItem = new();
    internal Separator StandardContextMenuSeparator = new();
    internal MenuItem MarkPlayedMenuItem = new();
    internal MenuItem MarkNotPlayedMenuItem = new();
    internal MenuItem EditPlaylistEntryMenuItem = new();
    internal MenuItem EditCommentMenuItem = new();
    internal MenuItem RemovePlaylistEntryMenuItem = new();
    internal DataGridTextColumn PlaylistIndexColumn = new();
    internal DataGridTemplateColumn PlaylistFavoriteColumn = new();
    internal DataGridTextColumn PlaylistSingerColumn = new();
    internal DataGridTextColumn PlaylistSourceColumn = new();
    internal DataGridTextColumn PlaylistTrackColumn = new();
    internal DataGridTextColumn PlaylistCommentColumn = new();
    internal DataGridTextColumn PlaylistDurationColumn = new();
    internal DataGridTextColumn PlaylistKeyColumn = new();
    internal DataGridTextColumn PlaylistTempoColumn = new();
    internal Border PlaylistDropIndicator = new();
    internal Border PlaylistColumnDropIndicator = new();

    internal Button MoveUpButton = new();
    internal Button MoveDownButton = new();
    internal Button RemoveEntryButton = new();
    internal Button RemoveCompletedButton = new();
    internal CheckBox AutoRemoveCompletedCheckBox = new();
    internal CheckBox StoreSingerNamesCheckBox = new();
    internal Button ClearStoredSingersButton = new();
    internal Button ImportPlaylistButton = new();
    internal Button ExportPlaylistButton = new();
    internal Button ClearGridButton = new();

    internal Slider MasterVolumeSlider = new();
    internal TextBlock MasterVolumeValueTextBlock = new();
    internal Button MonitorMuteButton = new();

    internal Image PreviewBackgroundImage = new();
    internal Border PreviewNextSingerOverlayPanel = new();
    internal TextBlock PreviewNextSingerNameTextBlock = new();
    internal TextBlock PreviewNextSingerTrackTextBlock = new();
    internal MediaElement PreviewVideoView = new();
    internal WebView2 PreviewYouTubeView = new();
    internal Viewbox PreviewKaraokeViewbox = new();
    internal Image PreviewKaraokeImage = new();
    internal Grid PreviewAudioOnlyView = new();
    internal TextBlock PreviewAudioTrackTextBlock = new();

    internal Slider PlaybackSlider = new();
    internal TextBlock CurrentTimeTextBlock = new();
    internal TextBlock DurationTextBlock = new();
    internal Button PlayPauseButton = new();
    internal Button StopButton = new();
    internal CheckBox NextSingerOverlayCheckBox = new();
    internal TextBox PlaybackKeyTextBox = new();
    internal Button IncreasePlaybackKeyButton = new();
    internal Button DecreasePlaybackKeyButton = new();
    internal TextBox PlaybackTempoTextBox = new();
    internal Button IncreasePlaybackTempoButton = new();
    internal Button DecreasePlaybackTempoButton = new();
    internal CheckBox AutoQueueCheckBox = new();
    internal TextBox AutoQueueSecondsTextBox = new();
    internal ComboBox PlaybackDisplayComboBox = new();
    internal CheckBox DisplayActiveCheckBox = new();
    internal CheckBox FullscreenCheckBox = new();

    internal Slider BackgroundMusicVolumeSlider = new();
    internal TextBlock BackgroundMusicVolumeValueTextBlock = new();
    internal Button AddBackgroundTrackButton = new();
    internal Button BackgroundPlayPauseButton = new();
    internal Button BackgroundStopButton = new();
    internal Button RemoveBackgroundTrackButton = new();
    internal CheckBox BackgroundPlaylistAutoplayCheckBox = new();
    internal Slider BackgroundMusicSlider = new();
    internal TextBlock BackgroundCurrentTimeTextBlock = new();
    internal TextBlock BackgroundDurationTextBlock = new();
    internal DataGrid BackgroundMusicDataGrid = new();

    /// <summary>Assembles the playlist grid's context menu, columns and search popup, and attaches every control's event handlers.</summary>
    private void ConnectMainWindowElements()
    {
        // The Browse menu item and the Browse button share one handler, so both open the same file
        // choice. Changing that handler changes both.
        BrowseMenuItem.Click += BrowseButton_Click;
        ExitMenuItem.Click += ExitMenuItem_Click;
        WebRemoteMenuItem.Click += WebRemoteMenuItem_Click;
        OnlineRequestsSetupMenuItem.Click += OnlineRequestsSetupMenuItem_Click;
        YouTubeSignInMenuItem.Click += YouTubeSignInMenuItem_Click;
        YouTubeSignOutMenuItem.Click += YouTubeSignOutMenuItem_Click;
        SoundOutputDeviceMenuItem.Click += SoundOutputDeviceMenuItem_Click;
        // The background Browse menu item reuses the handler named for a button. No such button is
        // declared among these fields.
        BrowseBackgroundMenuItem.Click += BrowseBackgroundButton_Click;
        DefaultBackgroundMenuItem.Click += DefaultBackgroundMenuItem_Click;
        SmoothPlaybackModeMenuItem.Click += SmoothPlaybackModeMenuItem_Click;
        SharpPlaybackModeMenuItem.Click += SharpPlaybackModeMenuItem_Click;
        DatabaseMenuItem.Click += DatabaseMenuItem_Click;
        BadTracksMenuItem.Click += BadTracksMenuItem_Click;
        FileRenamerMenuItem.Click += FileRenamerMenuItem_Click;
        ViewHelpMenuItem.Click += ViewHelpMenuItem_Click;
        LicenseDetailsMenuItem.Click += LicenseDetailsMenuItem_Click;
        CheckForUpdatesMenuItem.Click += CheckForUpdatesMenuItem_Click;
        AboutMenuItem.Click += AboutMenuItem_Click;

        // Both waveform canvases share one SizeChanged handler. The handler must use the sender to
        // know which side to redraw.
        WaveformLeftCanvas.SizeChanged += WaveformCanvas_SizeChanged;
        WaveformRightCanvas.SizeChanged += WaveformCanvas_SizeChanged;

        LibrarySearchTextBox.TextChanged += LibrarySearchTextBox_TextChanged;
        LibrarySearchTextBox.PreviewKeyDown += LibrarySearchTextBox_PreviewKeyDown;
        // One handler takes GotFocus and LostFocus from the text box and LostFocus from the list
        // box. Moving focus from the box into its own result list raises LostFocus on the box, so
        // the handler has to look at where focus went rather than at which event fired.
        LibrarySearchTextBox.GotFocus += LibrarySearchControl_FocusChanged;
        LibrarySearchTextBox.LostFocus += LibrarySearchControl_FocusChanged;

        // The list box lives only inside the popup. It is never placed directly in the window, so
        // showing or hiding the popup shows or hides the results.
        LibrarySearchPopup.Child = LibrarySearchListBox;
        LibrarySearchListBox.MouseDoubleClick += LibrarySearchListBox_MouseDoubleClick;
        LibrarySearchListBox.PreviewMouseLeftButtonUp += LibrarySearchListBox_PreviewMouseLeftButtonUp;
        LibrarySearchListBox.PreviewKeyDown += LibrarySearchListBox_PreviewKeyDown;
        LibrarySearchListBox.LostFocus += LibrarySearchControl_FocusChanged;

        OpenYouTubeWindowButton.Click += OpenYouTubeWindowButton_Click;
        BrowseButton.Click += BrowseButton_Click;

        // Each check box sends Checked and Unchecked to one _Changed handler. That handler must
        // read IsChecked, because neither event alone says which state was reached.
        FairPlaylistRotationCheckBox.Checked += FairPlaylistRotationCheckBox_Changed;
        FairPlaylistRotationCheckBox.Unchecked += FairPlaylistRotationCheckBox_Changed;
        // All five optional-column check boxes share one handler. It has to tell them apart by
        // sender, or by re-reading every box, to show or hide the matching column.
        PlaylistCommentColumnCheckBox.Checked += PlaylistColumnVisibilityCheckBox_Changed;
        PlaylistCommentColumnCheckBox.Unchecked += PlaylistColumnVisibilityCheckBox_Changed;
        PlaylistDurationColumnCheckBox.Checked += PlaylistColumnVisibilityCheckBox_Changed;
        PlaylistDurationColumnCheckBox.Unchecked += PlaylistColumnVisibilityCheckBox_Changed;
        PlaylistKeyColumnCheckBox.Checked += PlaylistColumnVisibilityCheckBox_Changed;
        PlaylistKeyColumnCheckBox.Unchecked += PlaylistColumnVisibilityCheckBox_Changed;
        PlaylistSourceColumnCheckBox.Checked += PlaylistColumnVisibilityCheckBox_Changed;
        PlaylistSourceColumnCheckBox.Unchecked += PlaylistColumnVisibilityCheckBox_Changed;
        PlaylistTempoColumnCheckBox.Checked += PlaylistColumnVisibilityCheckBox_Changed;
        PlaylistTempoColumnCheckBox.Unchecked += PlaylistColumnVisibilityCheckBox_Changed;

        OnlineRequestsButton.Click += OnlineRequestsButton_Click;

        // A press on PreviewMouseLeftButtonDown followed by MouseMove is how a row drag begins.
        // DragOver, DragLeave and Drop then handle the target side. The preview event fires before
        // the grid changes its own selection for the press.
        PlaylistDataGrid.PreviewMouseLeftButtonDown += PlaylistDataGrid_PreviewMouseLeftButtonDown;
        PlaylistDataGrid.MouseMove += PlaylistDataGrid_MouseMove;
        PlaylistDataGrid.DragOver += PlaylistDataGrid_DragOver;
        // Only the playlist grid handles DragLeave, which lets it clear its drop indicator when
        // the pointer leaves. The background grid has no such indicator and no DragLeave handler.
        PlaylistDataGrid.DragLeave += PlaylistDataGrid_DragLeave;
        PlaylistDataGrid.Drop += PlaylistDataGrid_Drop;
        PlaylistDataGrid.PreviewKeyDown += PlaylistDataGrid_PreviewKeyDown;
        PlaylistDataGrid.SelectionChanged += PlaylistDataGrid_SelectionChanged;
        // Started, Delta and Completed follow a column header drag from start to finish.
        // ColumnReordered fires after the drop has been applied, so the new order can be read
        // there.
        PlaylistDataGrid.ColumnHeaderDragStarted += PlaylistDataGrid_ColumnHeaderDragStarted;
        PlaylistDataGrid.ColumnHeaderDragDelta += PlaylistDataGrid_ColumnHeaderDragDelta;
        PlaylistDataGrid.ColumnHeaderDragCompleted += PlaylistDataGrid_ColumnHeaderDragCompleted;
        PlaylistDataGrid.ColumnReordered += PlaylistDataGrid_ColumnReordered;

        PlaylistContextMenu.Opened += PlaylistContextMenu_Opened;
        RequestLibrarySearchMenuItem.Click += RequestLibrarySearchMenuItem_Click;
        RequestYouTubeSearchMenuItem.Click += RequestYouTubeSearchMenuItem_Click;
        RequestChooseFileMenuItem.Click += RequestChooseFileMenuItem_Click;
        RejectRequestMenuItem.Click += RejectRequestMenuItem_Click;
        PlayNextMenuItem.Click += PlayNextMenuItem_Click;
        MarkFavoriteMenuItem.Click += MarkFavoriteMenuItem_Click;
        UnmarkFavoriteMenuItem.Click += UnmarkFavoriteMenuItem_Click;
        MarkBadMenuItem.Click += MarkBadMenuItem_Click;
        MarkPlayedMenuItem.Click += MarkPlayedMenuItem_Click;
        MarkNotPlayedMenuItem.Click += MarkNotPlayedMenuItem_Click;
        EditPlaylistEntryMenuItem.Click += EditPlaylistEntryMenuItem_Click;
        EditCommentMenuItem.Click += EditCommentMenuItem_Click;
        // Removing from the context menu and from the Remove button run the same handler. That
        // handler has to work no matter which control raised it.
        RemovePlaylistEntryMenuItem.Click += RemoveEntryButton_Click;

        // Menu items appear in the order they are added. The request items come first and are
        // split from the standard items by RequestContextMenuSeparator. The Opened handler can
        // then hide one group together with its separator.
        PlaylistContextMenu.Items.Add(RequestLibrarySearchMenuItem);
        PlaylistContextMenu.Items.Add(RequestYouTubeSearchMenuItem);
        PlaylistContextMenu.Items.Add(RequestChooseFileMenuItem);
        PlaylistContextMenu.Items.Add(RejectRequestMenuItem);
        PlaylistContextMenu.Items.Add(RequestContextMenuSeparator);
        PlaylistContextMenu.Items.Add(PlayNextMenuItem);
        PlaylistContextMenu.Items.Add(MarkFavoriteMenuItem);
        PlaylistContextMenu.Items.Add(UnmarkFavoriteMenuItem);
        PlaylistContextMenu.Items.Add(MarkBadMenuItem);
        PlaylistContextMenu.Items.Add(StandardContextMenuSeparator);
        PlaylistContextMenu.Items.Add(MarkPlayedMenuItem);
        PlaylistContextMenu.Items.Add(MarkNotPlayedMenuItem);
        PlaylistContextMenu.Items.Add(EditPlaylistEntryMenuItem);
        PlaylistContextMenu.Items.Add(EditCommentMenuItem);
        PlaylistContextMenu.Items.Add(RemovePlaylistEntryMenuItem);
        PlaylistDataGrid.ContextMenu = PlaylistContextMenu;

        // Adding columns in this order sets their initial display order: index, favorite, singer,
        // source, track, then the optional columns. Column reordering by header drag changes only
        // the display order, not this list.
        PlaylistDataGrid.Columns.Add(PlaylistIndexColumn);
        PlaylistDataGrid.Columns.Add(PlaylistFavoriteColumn);
        PlaylistDataGrid.Columns.Add(PlaylistSingerColumn);
        PlaylistDataGrid.Columns.Add(PlaylistSourceColumn);
        PlaylistDataGrid.Columns.Add(PlaylistTrackColumn);
        PlaylistDataGrid.Columns.Add(PlaylistCommentColumn);
        PlaylistDataGrid.Columns.Add(PlaylistDurationColumn);
        PlaylistDataGrid.Columns.Add(PlaylistKeyColumn);
        PlaylistDataGrid.Columns.Add(PlaylistTempoColumn);

        MoveUpButton.Click += MoveUpButton_Click;
        MoveDownButton.Click += MoveDownButton_Click;
        RemoveEntryButton.Click += RemoveEntryButton_Click;
        RemoveCompletedButton.Click += RemoveCompletedButton_Click;
        AutoRemoveCompletedCheckBox.Checked += AutoRemoveCompletedCheckBox_Changed;
        AutoRemoveCompletedCheckBox.Unchecked += AutoRemoveCompletedCheckBox_Changed;
        StoreSingerNamesCheckBox.Checked += StoreSingerNamesCheckBox_Changed;
        StoreSingerNamesCheckBox.Unchecked += StoreSingerNamesCheckBox_Changed;
        ClearStoredSingersButton.Click += ClearStoredSingersButton_Click;
        ImportPlaylistButton.Click += ImportPlaylistButton_Click;
        ExportPlaylistButton.Click += ExportPlaylistButton_Click;
        ClearGridButton.Click += ClearGridButton_Click;

        MasterVolumeSlider.ValueChanged += MasterVolumeSlider_ValueChanged;
        MonitorMuteButton.Click += MonitorMuteButton_Click;

        PlaybackSlider.ValueChanged += PlaybackSlider_ValueChanged;
        // The Preview down and up events frame a press on the playback slider. ValueChanged fires
        // both for those user moves and for any value set in code, so its handler cannot assume
        // the user moved the thumb.
        PlaybackSlider.PreviewMouseLeftButtonDown += PlaybackSlider_PreviewMouseLeftButtonDown;
        PlaybackSlider.PreviewMouseLeftButtonUp += PlaybackSlider_PreviewMouseLeftButtonUp;
        PlayPauseButton.Click += PlayPauseButton_Click;
        StopButton.Click += StopButton_Click;
        NextSingerOverlayCheckBox.Checked += NextSingerOverlayCheckBox_Changed;
        NextSingerOverlayCheckBox.Unchecked += NextSingerOverlayCheckBox_Changed;
        // The key and tempo boxes react to every text change, including partial or empty input
        // while the user is typing. The up and down buttons change the same values through
        // separate handlers.
        PlaybackKeyTextBox.TextChanged += PlaybackKeyTextBox_TextChanged;
        IncreasePlaybackKeyButton.Click += IncreasePlaybackKeyButton_Click;
        DecreasePlaybackKeyButton.Click += DecreasePlaybackKeyButton_Click;
        PlaybackTempoTextBox.TextChanged += PlaybackTempoTextBox_TextChanged;
        IncreasePlaybackTempoButton.Click += IncreasePlaybackTempoButton_Click;
        DecreasePlaybackTempoButton.Click += DecreasePlaybackTempoButton_Click;
        AutoQueueCheckBox.Checked += AutoQueueCheckBox_Changed;
        AutoQueueCheckBox.Unchecked += AutoQueueCheckBox_Changed;
        // PreviewTextInput fires before the typed text enters the box, so characters can be
        // refused there. Pasted text does not pass through it. TextChanged and LostFocus still see
        // whatever the box ends up holding, including an empty string.
        AutoQueueSecondsTextBox.PreviewTextInput += AutoQueueSecondsTextBox_PreviewTextInput;
        AutoQueueSecondsTextBox.TextChanged += AutoQueueSecondsTextBox_TextChanged;
        AutoQueueSecondsTextBox.LostFocus += AutoQueueSecondsTextBox_LostFocus;
        // DropDownOpened fires each time the list is opened, before any selection.
        // SelectionChanged then handles the choice itself.
        PlaybackDisplayComboBox.DropDownOpened += PlaybackDisplayComboBox_DropDownOpened;
        PlaybackDisplayComboBox.SelectionChanged += PlaybackDisplayComboBox_SelectionChanged;
        DisplayActiveCheckBox.Checked += DisplayActiveCheckBox_Changed;
        DisplayActiveCheckBox.Unchecked += DisplayActiveCheckBox_Changed;
        FullscreenCheckBox.Checked += FullscreenCheckBox_Changed;
        FullscreenCheckBox.Unchecked += FullscreenCheckBox_Changed;

        BackgroundMusicVolumeSlider.ValueChanged += BackgroundMusicVolumeSlider_ValueChanged;
        AddBackgroundTrackButton.Click += AddBackgroundTrackButton_Click;
        BackgroundPlayPauseButton.Click += BackgroundPlayPauseButton_Click;
        BackgroundStopButton.Click += BackgroundStopButton_Click;
        RemoveBackgroundTrackButton.Click += RemoveBackgroundTrackButton_Click;
        BackgroundPlaylistAutoplayCheckBox.Checked += BackgroundPlaylistAutoplayCheckBox_Changed;
        BackgroundPlaylistAutoplayCheckBox.Unchecked += BackgroundPlaylistAutoplayCheckBox_Changed;
        BackgroundMusicSlider.ValueChanged += BackgroundMusicSlider_ValueChanged;
        // Same pattern as the playback slider: the down and up events frame a press, and
        // ValueChanged fires for every change to the value.
        BackgroundMusicSlider.PreviewMouseLeftButtonDown += BackgroundMusicSlider_PreviewMouseLeftButtonDown;
        BackgroundMusicSlider.PreviewMouseLeftButtonUp += BackgroundMusicSlider_PreviewMouseLeftButtonUp;

        // The background grid uses the same press-and-move drag start as the playlist grid.
        // Double-click and selection change have their own handlers.
        BackgroundMusicDataGrid.PreviewMouseLeftButtonDown += BackgroundMusicDataGrid_PreviewMouseLeftButtonDown;
        BackgroundMusicDataGrid.MouseMove += BackgroundMusicDataGrid_MouseMove;
        BackgroundMusicDataGrid.DragOver += BackgroundMusicDataGrid_DragOver;
        BackgroundMusicDataGrid.Drop += BackgroundMusicDataGrid_Drop;
        BackgroundMusicDataGrid.MouseDoubleClick += BackgroundMusicDataGrid_MouseDoubleClick;
        BackgroundMusicDataGrid.SelectionChanged += BackgroundMusicDataGrid_SelectionChanged;
    }
}
