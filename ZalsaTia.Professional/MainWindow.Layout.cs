/*
 * Builds the main window's whole visual tree in code, with no XAML. Each named control is a field
 * created with the window; InitializeComponent sets their properties, puts them into panels
 * through the small static helpers below, and makes the result the window's content. Its last step
 * is ConnectMainWindowElements, which fills the playlist grid's context menu and columns, puts the
 * list box into the search popup, and subscribes every event handler. Handlers and other window
 * code reach the controls through these fields, so a control made here must still be in the tree
 * when that code touches it.
 */
using Karaoke.Cdg;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Wpf;
using ZalsaTia.Professional.Models;

namespace ZalsaTia.Professional;

/// <summary>Named controls of the main window and the wiring of their events.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Private readonly menu items are assigned once, here. Smooth, Sharp and Check for Updates are
    /// internal and not readonly, so other code in the assembly can reach them.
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
    /// <summary>
    /// Smooth and Sharp are the only two entries of the Playback Mode submenu under Edit.
    /// </summary>
    internal MenuItem SmoothPlaybackModeMenuItem = new();
    internal MenuItem SharpPlaybackModeMenuItem = new();
    private readonly MenuItem DatabaseMenuItem = new();
    private readonly MenuItem BadTracksMenuItem = new();
    private readonly MenuItem FileRenamerMenuItem = new();
    private readonly MenuItem LibraryMenuItem = new();
    private readonly MenuItem YouTubeApiKeyMenuItem = new();
    private readonly MenuItem ViewHelpMenuItem = new();
    private readonly MenuItem LicenseDetailsMenuItem = new();
    internal MenuItem CheckForUpdatesMenuItem = new();
    private readonly MenuItem AboutMenuItem = new();

    /// <summary>
    /// The left canvas holds the karaoke track's waveform path and position line; SetWaveform adds
    /// the path first, so the line is drawn above it.
    /// </summary>
    internal Canvas WaveformLeftCanvas = new();
    internal Path WaveformLeftPath = new();
    /// <summary>
    /// This line belongs to the left canvas and marks the karaoke track's position.
    /// </summary>
    internal Line WaveformKaraokePositionLine = new();
    internal Canvas WaveformRightCanvas = new();
    internal Path WaveformRightPath = new();
    /// <summary>
    /// This line belongs to the right canvas and marks the background music's position.
    /// </summary>
    internal Line WaveformBackgroundPositionLine = new();

    /// <summary>
    /// The watermark shares the text box's grid cell and ignores hit tests, so clicks on it still
    /// reach the box.
    /// </summary>
    internal TextBox LibrarySearchTextBox = new();
    internal TextBlock LibrarySearchWatermarkTextBlock = new();
    /// <summary>
    /// The popup opens below the search box; its list box becomes its child in
    /// ConnectMainWindowElements.
    /// </summary>
    internal Popup LibrarySearchPopup = new();
    /// <summary>
    /// Items show LibraryTrack.SearchDisplay, and the list's MinWidth is bound to the box's
    /// ActualWidth, so the drop-down is never narrower than the box.
    /// </summary>
    internal ListBox LibrarySearchListBox = new();
    private readonly Button OpenYouTubeWindowButton = new();
    private readonly Button BrowseButton = new();
    /// <summary>
    /// A read-only TextBox with no border and a transparent background: it looks like a label but
    /// its text can still be selected.
    /// </summary>
    internal TextBox SelectedFileTextBlock = new();

    /// <summary>
    /// Each meter is a 14×60 framed canvas with a green fill rectangle and a red rectangle;
    /// SetMeter builds it.
    /// </summary>
    internal Border VuMeterLeftBar = new();
    internal Canvas VuMeterLeftCanvas = new();
    internal Rectangle VuMeterLeftFillRectangle = new();
    internal Rectangle VuMeterLeftRedRectangle = new();
    internal Border VuMeterRightBar = new();
    internal Canvas VuMeterRightCanvas = new();
    internal Rectangle VuMeterRightFillRectangle = new();
    internal Rectangle VuMeterRightRedRectangle = new();

    /// <summary>
    /// Sits first in the wrapping header row above the playlist; its text is not set here.
    /// </summary>
    internal TextBlock PlaylistQueueModeTextBlock = new();
    internal CheckBox FairPlaylistRotationCheckBox = new();
    /// <summary>
    /// Each of these five column boxes sends both Checked and Unchecked to
    /// PlaylistColumnVisibilityCheckBox_Changed.
    /// </summary>
    internal CheckBox PlaylistCommentColumnCheckBox = new();
    internal CheckBox PlaylistDurationColumnCheckBox = new();
    internal CheckBox PlaylistKeyColumnCheckBox = new();
    internal CheckBox PlaylistSourceColumnCheckBox = new();
    internal CheckBox PlaylistTempoColumnCheckBox = new();
    internal TextBlock PlaylistRemainingTimeTextBlock = new();
    internal Button OnlineRequestsButton = new();

    /// <summary>
    /// Read-only, with no sorting and no new-row line, but columns can be reordered, several full
    /// rows can be selected, and drops are allowed.
    /// </summary>
    internal DataGrid PlaylistDataGrid = new();
    /// <summary>
    /// Filled and attached to PlaylistDataGrid in ConnectMainWindowElements, not in
    /// InitializeComponent.
    /// </summary>
    private readonly ContextMenu PlaylistContextMenu = new();
    /// <summary>
    /// The four request items come first in the context menu, followed by
    /// RequestContextMenuSeparator.
    /// </summary>
    internal MenuItem RequestLibrarySearchMenuItem = new();
    internal MenuItem RequestYouTubeSearchMenuItem = new();
    internal MenuItem RequestChooseFileMenuItem = new();
    internal MenuItem RejectRequestMenuItem = new();
    /// <summary>
    /// Divides the request items from Play Next.
    /// </summary>
    internal Separator RequestContextMenuSeparator = new();
    internal MenuItem PlayNextMenuItem = new();
    internal MenuItem MarkFavoriteMenuItem = new();
    internal MenuItem UnmarkFavoriteMenuItem = new();
    internal MenuItem MarkBadMenuItem = new();
    /// <summary>
    /// Divides Mark Bad from Mark Played.
    /// </summary>
    internal Separator StandardContextMenuSeparator = new();
    internal MenuItem MarkPlayedMenuItem = new();
    internal MenuItem MarkNotPlayedMenuItem = new();
    internal MenuItem EditPlaylistEntryMenuItem = new();
    internal MenuItem EditCommentMenuItem = new();
    /// <summary>
    /// Shares RemoveEntryButton_Click with the Remove button under the grid.
    /// </summary>
    internal MenuItem RemovePlaylistEntryMenuItem = new();
    internal DataGridTextColumn PlaylistIndexColumn = new();
    /// <summary>
    /// The template shows a centred star, and BooleanToVisibilityConverter collapses it when
    /// IsFavorite is false.
    /// </summary>
    internal DataGridTemplateColumn PlaylistFavoriteColumn = new();
    internal DataGridTextColumn PlaylistSingerColumn = new();
    internal DataGridTextColumn PlaylistSourceColumn = new();
    /// <summary>
    /// Its width is set to one star in InitializeComponent, so Track takes whatever width the other
    /// columns leave.
    /// </summary>
    internal DataGridTextColumn PlaylistTrackColumn = new();
    internal DataGridTextColumn PlaylistCommentColumn = new();
    internal DataGridTextColumn PlaylistDurationColumn = new();
    /// <summary>
    /// Bound with the format "+0;-0;0", whose sections cover positive, negative and zero values: a
    /// change of 2 shows "+2", -3 shows "-3" and 0 shows "0".
    /// </summary>
    internal DataGridTextColumn PlaylistKeyColumn = new();
    /// <summary>
    /// Uses the same format, which rounds to whole numbers: 2.6 shows "+3", and -0.4 rounds to zero
    /// in the negative section and so shows "0".
    /// </summary>
    internal DataGridTextColumn PlaylistTempoColumn = new();
    /// <summary>
    /// A 2-pixel DodgerBlue line at the top of the grid's cell; both indicators start collapsed and
    /// ignore hit tests, so drag events still reach the grid beneath them.
    /// </summary>
    internal Border PlaylistDropIndicator = new();
    /// <summary>
    /// A 2-pixel vertical line at the cell's left edge, used while a column header is dragged.
    /// </summary>
    internal Border PlaylistColumnDropIndicator = new();

    /// <summary>
    /// These ten controls make up the wrapping button row under the playlist grid.
    /// </summary>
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

    /// <summary>
    /// SetSlider gives it the range 0 to 100 and a width of 200.
    /// </summary>
    internal Slider MasterVolumeSlider = new();
    internal TextBlock MasterVolumeValueTextBlock = new();
    /// <summary>
    /// Its foreground is white; its content is not set in this file.
    /// </summary>
    internal Button MonitorMuteButton = new();

    /// <summary>
    /// UniformToFill fills the 250-pixel-high black preview and crops any overflow.
    /// </summary>
    internal Image PreviewBackgroundImage = new();
    internal Border PreviewNextSingerOverlayPanel = new();
    internal TextBlock PreviewNextSingerNameTextBlock = new();
    internal TextBlock PreviewNextSingerTrackTextBlock = new();
    /// <summary>
    /// Video, YouTube, CD+G, audio-only and overlay layers all start collapsed, so at first only
    /// the background image shows; children added later are drawn on top.
    /// </summary>
    internal MediaElement PreviewVideoView = new();
    internal WebView2 PreviewYouTubeView = new();
    /// <summary>
    /// Scales the CD+G image, which is sized to CdgConstants.VisibleWidth by VisibleHeight, to fit
    /// the preview.
    /// </summary>
    internal Viewbox PreviewKaraokeViewbox = new();
    internal Image PreviewKaraokeImage = new();
    internal Grid PreviewAudioOnlyView = new();
    internal TextBlock PreviewAudioTrackTextBlock = new();

    /// <summary>
    /// IsMoveToPointEnabled is set directly here, because this slider does not go through
    /// SetSlider.
    /// </summary>
    internal Slider PlaybackSlider = new();
    internal TextBlock CurrentTimeTextBlock = new();
    internal TextBlock DurationTextBlock = new();
    internal Button PlayPauseButton = new();
    internal Button StopButton = new();
    internal CheckBox NextSingerOverlayCheckBox = new();
    /// <summary>
    /// 40 pixels wide, between the minus and plus key buttons.
    /// </summary>
    internal TextBox PlaybackKeyTextBox = new();
    internal Button IncreasePlaybackKeyButton = new();
    internal Button DecreasePlaybackKeyButton = new();
    internal TextBox PlaybackTempoTextBox = new();
    internal Button IncreasePlaybackTempoButton = new();
    internal Button DecreasePlaybackTempoButton = new();
    internal CheckBox AutoQueueCheckBox = new();
    /// <summary>
    /// Sits between the "Auto-queue: start at" check box and the "seconds" label.
    /// </summary>
    internal TextBox AutoQueueSecondsTextBox = new();
    /// <summary>
    /// Items show PlaybackDisplayOption.DisplayName; the drop-down also has an opening handler.
    /// </summary>
    internal ComboBox PlaybackDisplayComboBox = new();
    internal CheckBox DisplayActiveCheckBox = new();
    internal CheckBox FullscreenCheckBox = new();

    /// <summary>
    /// SetSlider gives it the range 0 to 100 and a width of 160.
    /// </summary>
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
    /// <summary>
    /// Read-only with single selection and drops allowed; it has a star-width Track column and a
    /// Playing check-box column bound to IsCurrentlyPlaying.
    /// </summary>
    internal DataGrid BackgroundMusicDataGrid = new();

    /// <summary>
    /// The main window has no XAML: this builds its layout from the fields above, in the plainest
    /// form, and then wires every handler through ConnectMainWindowElements. The search popup's
    /// list, the context menu's items and the grid columns are added there, not here.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "ZalsaTia Professional";
        Width = 1440;
        Height = 900;
        MinWidth = 1024;
        MinHeight = 680;
        Resources.Add(typeof(Button), new Style(typeof(Button))
        {
            Setters = { new Setter(MarginProperty, new Thickness(2)), new Setter(PaddingProperty, new Thickness(8, 2, 8, 2)) }
        });
        Resources.Add(typeof(CheckBox), new Style(typeof(CheckBox))
        {
            Setters = { new Setter(MarginProperty, new Thickness(6, 2, 6, 2)), new Setter(VerticalAlignmentProperty, VerticalAlignment.Center) }
        });

        BrowseMenuItem.Header = "_Browse...";
        ExitMenuItem.Header = "E_xit";
        WebRemoteMenuItem.Header = "_Web Remote...";
        OnlineRequestsSetupMenuItem.Header = "_Online Requests...";
        YouTubeSignInMenuItem.Header = "YouTube Sign _In...";
        YouTubeSignOutMenuItem.Header = "YouTube Sign _Out";
        YouTubeApiKeyMenuItem.Header = "YouTube _API Key...";
        SoundOutputDeviceMenuItem.Header = "_Sound Output Device...";
        BrowseBackgroundMenuItem.Header = "_Browse...";
        DefaultBackgroundMenuItem.Header = "_Default";
        SmoothPlaybackModeMenuItem.Header = "_Smooth";
        SharpPlaybackModeMenuItem.Header = "S_harp";
        DatabaseMenuItem.Header = "_Database...";
        LibraryMenuItem.Header = "_Library...";
        BadTracksMenuItem.Header = "Bad _Tracks...";
        FileRenamerMenuItem.Header = "File _Renamer...";
        ViewHelpMenuItem.Header = "_View Help";
        LicenseDetailsMenuItem.Header = "_License Details...";
        CheckForUpdatesMenuItem.Header = "Check for _Updates";
        AboutMenuItem.Header = "_About";
        RequestLibrarySearchMenuItem.Header = "Search _Library";
        RequestYouTubeSearchMenuItem.Header = "Search _YouTube...";
        RequestChooseFileMenuItem.Header = "Choose _File...";
        RejectRequestMenuItem.Header = "_Reject Request";
        PlayNextMenuItem.Header = "Play _Next";
        MarkFavoriteMenuItem.Header = "Mark _Favorite";
        UnmarkFavoriteMenuItem.Header = "_Unmark Favorite";
        MarkBadMenuItem.Header = "Mark _Bad";
        MarkPlayedMenuItem.Header = "Mark _Played";
        MarkNotPlayedMenuItem.Header = "Mark No_t Played";
        EditPlaylistEntryMenuItem.Header = "_Edit Singer, Key and Tempo...";
        EditCommentMenuItem.Header = "Edit _Comment...";
        RemovePlaylistEntryMenuItem.Header = "Re_move";
        var menu = new Menu();
        menu.Items.Add(MenuGroup("_File", BrowseMenuItem, new Separator(), ExitMenuItem));
        menu.Items.Add(MenuGroup(
            "_Edit",
            WebRemoteMenuItem,
            OnlineRequestsSetupMenuItem,
            YouTubeSignInMenuItem,
            YouTubeSignOutMenuItem,
            YouTubeApiKeyMenuItem,
            new Separator(),
            SoundOutputDeviceMenuItem,
            MenuGroup("Playback _Background", BrowseBackgroundMenuItem, DefaultBackgroundMenuItem),
            MenuGroup("Playback _Mode", SmoothPlaybackModeMenuItem, SharpPlaybackModeMenuItem),
            new Separator(),
            DatabaseMenuItem,
            LibraryMenuItem,
            BadTracksMenuItem,
            FileRenamerMenuItem));
        menu.Items.Add(MenuGroup("_Help", ViewHelpMenuItem, LicenseDetailsMenuItem, CheckForUpdatesMenuItem, new Separator(), AboutMenuItem));

        // Search row: the watermark lies over the empty box, and the popup opens under it.
        LibrarySearchTextBox.Padding = new Thickness(2, 4, 2, 4);
        LibrarySearchWatermarkTextBlock.Text = "Search the library...";
        LibrarySearchWatermarkTextBlock.Foreground = Brushes.Gray;
        LibrarySearchWatermarkTextBlock.Margin = new Thickness(6, 0, 0, 0);
        LibrarySearchWatermarkTextBlock.VerticalAlignment = VerticalAlignment.Center;
        LibrarySearchWatermarkTextBlock.IsHitTestVisible = false;
        LibrarySearchPopup.PlacementTarget = LibrarySearchTextBox;
        LibrarySearchPopup.Placement = PlacementMode.Bottom;
        LibrarySearchListBox.DisplayMemberPath = nameof(LibraryTrack.SearchDisplay);
        LibrarySearchListBox.MaxHeight = 360;
        LibrarySearchListBox.SetBinding(MinWidthProperty, new Binding(nameof(ActualWidth)) { Source = LibrarySearchTextBox });
        OpenYouTubeWindowButton.Content = "YouTube...";
        BrowseButton.Content = "Browse...";
        var searchBox = new Grid();
        searchBox.Children.Add(LibrarySearchTextBox);
        searchBox.Children.Add(LibrarySearchWatermarkTextBlock);
        searchBox.Children.Add(LibrarySearchPopup);
        var searchRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        DockPanel.SetDock(BrowseButton, Dock.Right);
        DockPanel.SetDock(OpenYouTubeWindowButton, Dock.Right);
        searchRow.Children.Add(BrowseButton);
        searchRow.Children.Add(OpenYouTubeWindowButton);
        searchRow.Children.Add(searchBox);
        SelectedFileTextBlock.IsReadOnly = true;
        SelectedFileTextBlock.BorderThickness = new Thickness(0);
        SelectedFileTextBlock.Background = Brushes.Transparent;
        SelectedFileTextBlock.Text = "No file selected";

        PlaylistQueueModeTextBlock.Margin = new Thickness(0, 0, 8, 0);
        PlaylistQueueModeTextBlock.VerticalAlignment = VerticalAlignment.Center;
        FairPlaylistRotationCheckBox.Content = "Fair rotation";
        PlaylistCommentColumnCheckBox.Content = "Comment";
        PlaylistDurationColumnCheckBox.Content = "Duration";
        PlaylistKeyColumnCheckBox.Content = "Key";
        PlaylistSourceColumnCheckBox.Content = "Source";
        PlaylistTempoColumnCheckBox.Content = "Tempo";
        PlaylistRemainingTimeTextBlock.Margin = new Thickness(12, 0, 12, 0);
        PlaylistRemainingTimeTextBlock.VerticalAlignment = VerticalAlignment.Center;
        OnlineRequestsButton.Content = "Online Requests";
        var playlistHeader = AddChildren(new WrapPanel(),
            PlaylistQueueModeTextBlock,
            FairPlaylistRotationCheckBox,
            Label("Columns:"),
            PlaylistSourceColumnCheckBox,
            PlaylistCommentColumnCheckBox,
            PlaylistDurationColumnCheckBox,
            PlaylistKeyColumnCheckBox,
            PlaylistTempoColumnCheckBox,
            PlaylistRemainingTimeTextBlock,
            OnlineRequestsButton);

        PlaylistDataGrid.AutoGenerateColumns = false;
        PlaylistDataGrid.IsReadOnly = true;
        PlaylistDataGrid.CanUserAddRows = false;
        PlaylistDataGrid.CanUserSortColumns = false;
        PlaylistDataGrid.CanUserReorderColumns = true;
        PlaylistDataGrid.SelectionMode = DataGridSelectionMode.Extended;
        PlaylistDataGrid.SelectionUnit = DataGridSelectionUnit.FullRow;
        PlaylistDataGrid.HeadersVisibility = DataGridHeadersVisibility.Column;
        PlaylistDataGrid.AllowDrop = true;
        var rowStyle = new Style(typeof(DataGridRow));
        // Sung entries are greyed, so the host sees at a glance who is still waiting.
        rowStyle.Triggers.Add(new DataTrigger
        {
            Binding = new Binding(nameof(PlaylistEntry.HasBeenPlayed)),
            Value = true,
            Setters = { new Setter(ForegroundProperty, Brushes.Gray) }
        });
        AttachPlaylistRowEventSetters(rowStyle);
        PlaylistDataGrid.RowStyle = rowStyle;
        SetColumn(PlaylistIndexColumn, "#", nameof(PlaylistEntry.Index));
        PlaylistFavoriteColumn.Header = "★";
        var favoriteStar = new FrameworkElementFactory(typeof(TextBlock));
        favoriteStar.SetValue(TextBlock.TextProperty, "★");
        favoriteStar.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        favoriteStar.SetBinding(VisibilityProperty, new Binding(nameof(PlaylistEntry.IsFavorite)) { Converter = new BooleanToVisibilityConverter() });
        PlaylistFavoriteColumn.CellTemplate = new DataTemplate { VisualTree = favoriteStar };
        SetColumn(PlaylistSingerColumn, "Singer", nameof(PlaylistEntry.SingerName));
        SetColumn(PlaylistSourceColumn, "Source", nameof(PlaylistEntry.SourceDisplay));
        SetColumn(PlaylistTrackColumn, "Track", nameof(PlaylistEntry.TrackTitle));
        PlaylistTrackColumn.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
        SetColumn(PlaylistCommentColumn, "Comment", nameof(PlaylistEntry.Comment));
        SetColumn(PlaylistDurationColumn, "Duration", nameof(PlaylistEntry.DurationDisplay));
        SetColumn(PlaylistKeyColumn, "Key", nameof(PlaylistEntry.KeyChange), "+0;-0;0");
        SetColumn(PlaylistTempoColumn, "Tempo", nameof(PlaylistEntry.TempoChangePercent), "+0;-0;0");
        // The drop indicators are thin lines over the grid, moved by the drag handlers.
        PlaylistDropIndicator.Height = 2;
        PlaylistDropIndicator.VerticalAlignment = VerticalAlignment.Top;
        PlaylistColumnDropIndicator.Width = 2;
        PlaylistColumnDropIndicator.HorizontalAlignment = HorizontalAlignment.Left;
        foreach (var indicator in new[] { PlaylistDropIndicator, PlaylistColumnDropIndicator })
        {
            indicator.Background = Brushes.DodgerBlue;
            indicator.IsHitTestVisible = false;
            indicator.Visibility = Visibility.Collapsed;
        }

        var playlistHost = AddChildren(new Grid(), PlaylistDataGrid, PlaylistDropIndicator, PlaylistColumnDropIndicator);

        MoveUpButton.Content = "Move Up";
        MoveDownButton.Content = "Move Down";
        RemoveEntryButton.Content = "Remove";
        RemoveCompletedButton.Content = "Remove Completed";
        AutoRemoveCompletedCheckBox.Content = "Remove completed automatically";
        StoreSingerNamesCheckBox.Content = "Remember singers";
        ClearStoredSingersButton.Content = "Clear Stored Singers";
        ImportPlaylistButton.Content = "Import...";
        ExportPlaylistButton.Content = "Export...";
        ClearGridButton.Content = "Clear Playlist";
        var playlistButtons = AddChildren(new WrapPanel(),
            MoveUpButton,
            MoveDownButton,
            RemoveEntryButton,
            RemoveCompletedButton,
            AutoRemoveCompletedCheckBox,
            StoreSingerNamesCheckBox,
            ClearStoredSingersButton,
            ImportPlaylistButton,
            ExportPlaylistButton,
            ClearGridButton);

        var playlistColumn = Rows(new Grid { Margin = new Thickness(8) }, searchRow, SelectedFileTextBlock, playlistHeader, playlistHost, playlistButtons);
        playlistColumn.RowDefinitions[3].Height = new GridLength(1, GridUnitType.Star);

        SetSlider(MasterVolumeSlider, 100, 200);
        // The mute button is painted dark (UpdateMonitorMuteButton), so its glyph is light.
        MonitorMuteButton.Foreground = Brushes.White;
        var volumeRow = AddChildren(new StackPanel { Orientation = Orientation.Horizontal }, Label("Karaoke volume"), MasterVolumeSlider, MasterVolumeValueTextBlock, MonitorMuteButton);

        // Preview layers, as on the playback display: background, CD+G, video, YouTube, the
        // audio-only title and the next-singer overlay.
        PreviewBackgroundImage.Stretch = Stretch.UniformToFill;
        PreviewKaraokeImage.Width = CdgConstants.VisibleWidth;
        PreviewKaraokeImage.Height = CdgConstants.VisibleHeight;
        PreviewKaraokeViewbox.Child = PreviewKaraokeImage;
        PreviewAudioTrackTextBlock.Foreground = Brushes.White;
        PreviewAudioTrackTextBlock.FontSize = 20;
        PreviewAudioTrackTextBlock.TextWrapping = TextWrapping.Wrap;
        PreviewAudioTrackTextBlock.TextAlignment = TextAlignment.Center;
        PreviewAudioTrackTextBlock.VerticalAlignment = VerticalAlignment.Center;
        PreviewAudioOnlyView.Children.Add(PreviewAudioTrackTextBlock);
        PreviewNextSingerNameTextBlock.Foreground = Brushes.White;
        PreviewNextSingerNameTextBlock.FontSize = 20;
        PreviewNextSingerNameTextBlock.FontWeight = FontWeights.Bold;
        PreviewNextSingerTrackTextBlock.Foreground = Brushes.White;
        PreviewNextSingerOverlayPanel.Background = new SolidColorBrush(Color.FromArgb(0xCC, 0, 0, 0));
        PreviewNextSingerOverlayPanel.VerticalAlignment = VerticalAlignment.Bottom;
        PreviewNextSingerOverlayPanel.Padding = new Thickness(8);
        var nextSingerLabel = Label("Next singer");
        nextSingerLabel.Foreground = Brushes.Gold;
        PreviewNextSingerOverlayPanel.Child = AddChildren(new StackPanel(), nextSingerLabel, PreviewNextSingerNameTextBlock, PreviewNextSingerTrackTextBlock);
        foreach (var layer in new UIElement[] { PreviewKaraokeViewbox, PreviewVideoView, PreviewYouTubeView, PreviewAudioOnlyView, PreviewNextSingerOverlayPanel })
        {
            layer.Visibility = Visibility.Collapsed;
        }

        var preview = AddChildren(new Grid { Height = 250, Background = Brushes.Black },
            PreviewBackgroundImage,
            PreviewKaraokeViewbox,
            PreviewVideoView,
            PreviewYouTubeView,
            PreviewAudioOnlyView,
            PreviewNextSingerOverlayPanel);

        PlaybackSlider.IsMoveToPointEnabled = true;
        var playbackTime = TimeRow(CurrentTimeTextBlock, PlaybackSlider, DurationTextBlock);
        PlayPauseButton.Content = "Play";
        StopButton.Content = "Stop";
        NextSingerOverlayCheckBox.Content = "Next singer overlay";
        IncreasePlaybackKeyButton.Content = "+";
        DecreasePlaybackKeyButton.Content = "−";
        IncreasePlaybackTempoButton.Content = "+";
        DecreasePlaybackTempoButton.Content = "−";
        PlaybackKeyTextBox.Width = 40;
        PlaybackTempoTextBox.Width = 40;
        AutoQueueCheckBox.Content = "Auto-queue: start at";
        AutoQueueSecondsTextBox.Width = 40;
        PlaybackDisplayComboBox.Width = 240;
        PlaybackDisplayComboBox.DisplayMemberPath = nameof(PlaybackDisplayOption.DisplayName);
        DisplayActiveCheckBox.Content = "Display on";
        FullscreenCheckBox.Content = "Fullscreen";
        var transport = AddChildren(new StackPanel(),
            playbackTime,
            AddChildren(new WrapPanel(), PlayPauseButton, StopButton, NextSingerOverlayCheckBox),
            AddChildren(new WrapPanel(),
                Label("Key"), DecreasePlaybackKeyButton, PlaybackKeyTextBox, IncreasePlaybackKeyButton,
                Label("Tempo %"), DecreasePlaybackTempoButton, PlaybackTempoTextBox, IncreasePlaybackTempoButton),
            AddChildren(new WrapPanel(), AutoQueueCheckBox, AutoQueueSecondsTextBox, Label("seconds")),
            AddChildren(new WrapPanel(), Label("Display"), PlaybackDisplayComboBox, DisplayActiveCheckBox, FullscreenCheckBox));

        // Meters and waveforms: the meters are the left and right channels of the karaoke track
        // and background music together; the left panel is the karaoke track's waveform, the right
        // one background music's.
        SetMeter(VuMeterLeftBar, VuMeterLeftCanvas, VuMeterLeftFillRectangle, VuMeterLeftRedRectangle);
        SetMeter(VuMeterRightBar, VuMeterRightCanvas, VuMeterRightFillRectangle, VuMeterRightRedRectangle);
        SetWaveform(WaveformLeftCanvas, WaveformLeftPath, WaveformKaraokePositionLine);
        SetWaveform(WaveformRightCanvas, WaveformRightPath, WaveformBackgroundPositionLine);
        var meters = AddChildren(new Grid { Margin = new Thickness(0, 4, 0, 4) }, VuMeterLeftBar, VuMeterRightBar, WaveformLeftCanvas, WaveformRightCanvas);
        meters.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        meters.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        meters.ColumnDefinitions.Add(new ColumnDefinition());
        meters.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(VuMeterRightBar, 1);
        Grid.SetColumn(WaveformLeftCanvas, 2);
        Grid.SetColumn(WaveformRightCanvas, 3);

        SetSlider(BackgroundMusicVolumeSlider, 100, 160);
        AddBackgroundTrackButton.Content = "Add...";
        BackgroundPlayPauseButton.Content = "Play";
        BackgroundStopButton.Content = "Stop";
        RemoveBackgroundTrackButton.Content = "Remove";
        BackgroundPlaylistAutoplayCheckBox.Content = "Play next automatically";
        BackgroundMusicSlider.IsMoveToPointEnabled = true;
        BackgroundMusicDataGrid.AutoGenerateColumns = false;
        BackgroundMusicDataGrid.IsReadOnly = true;
        BackgroundMusicDataGrid.CanUserAddRows = false;
        BackgroundMusicDataGrid.SelectionMode = DataGridSelectionMode.Single;
        BackgroundMusicDataGrid.HeadersVisibility = DataGridHeadersVisibility.Column;
        BackgroundMusicDataGrid.AllowDrop = true;
        BackgroundMusicDataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Track",
            Binding = new Binding(nameof(BackgroundMusicEntry.TrackTitle)),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });
        BackgroundMusicDataGrid.Columns.Add(new DataGridCheckBoxColumn { Header = "Playing", Binding = new Binding(nameof(BackgroundMusicEntry.IsCurrentlyPlaying)) });
        var backgroundMusic = Rows(new Grid(),
            AddChildren(new WrapPanel(), Label("Volume"), BackgroundMusicVolumeSlider, BackgroundMusicVolumeValueTextBlock),
            AddChildren(new WrapPanel(), AddBackgroundTrackButton, BackgroundPlayPauseButton, BackgroundStopButton, RemoveBackgroundTrackButton, BackgroundPlaylistAutoplayCheckBox),
            TimeRow(BackgroundCurrentTimeTextBlock, BackgroundMusicSlider, BackgroundDurationTextBlock),
            BackgroundMusicDataGrid);
        backgroundMusic.RowDefinitions[3].Height = new GridLength(1, GridUnitType.Star);

        var playbackColumn = Rows(new Grid { Margin = new Thickness(8) },
            volumeRow,
            preview,
            new GroupBox { Header = "Playback", Content = transport },
            meters,
            new GroupBox { Header = "Background Music", Content = backgroundMusic });
        playbackColumn.RowDefinitions[4].Height = new GridLength(1, GridUnitType.Star);
        Grid.SetColumn(playbackColumn, 1);

        var columns = AddChildren(new Grid(), playlistColumn, playbackColumn);
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(480) });
        var root = new DockPanel();
        DockPanel.SetDock(menu, Dock.Top);
        root.Children.Add(menu);
        root.Children.Add(columns);
        Content = root;

        ConnectMainWindowElements();
    }

    /// <summary>
    /// Takes Control rather than MenuItem, so separators and nested submenus made by this same
    /// method can mix with plain items.
    /// </summary>
    private static MenuItem MenuGroup(string header, params Control[] items)
    {
        // The items are added in argument order, which is the order they appear in the menu.
        var group = new MenuItem { Header = header };
        foreach (var item in items)
        {
            group.Items.Add(item);
        }

        return group;
    }

    /// <summary>
    /// Each call makes a new TextBlock, because a WPF element can have only one parent and a label
    /// cannot be reused.
    /// </summary>
    private static TextBlock Label(string text) =>
        new() { Text = text, Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Returns the panel as its own type, so callers can go on to use members such as
    /// Grid.ColumnDefinitions. Inside one Grid cell, children added later are drawn over earlier
    /// ones.
    /// </summary>
    private static T AddChildren<T>(T panel, params UIElement[] children) where T : Panel
    {
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }

        return panel;
    }

    /// <summary>Stacks the children in rows of their own height; callers stretch one row.</summary>
    private static Grid Rows(Grid grid, params UIElement[] children)
    {
        // Adds one Auto-height row per child, in argument order. For the playlist column's five
        // children this makes rows 0 to 4, and the caller turns row 3 (the grid host) into a star
        // row.
        for (var row = 0; row < children.Length; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(children[row], row);
            grid.Children.Add(children[row]);
        }

        return grid;
    }

    /// <summary>A slider between its position and length labels.</summary>
    private static DockPanel TimeRow(TextBlock currentTime, Slider slider, TextBlock duration)
    {
        // Both labels start at "0:00" and get a fixed 48-pixel width, so the slider's length does
        // not change as the times change.
        currentTime.Text = "0:00";
        duration.Text = "0:00";
        currentTime.Width = 48;
        duration.Width = 48;
        currentTime.VerticalAlignment = VerticalAlignment.Center;
        duration.VerticalAlignment = VerticalAlignment.Center;
        duration.TextAlignment = TextAlignment.Right;
        // The slider is added last, and DockPanel fills its remaining space with the last child,
        // so it stretches between the two docked labels.
        DockPanel.SetDock(currentTime, Dock.Left);
        DockPanel.SetDock(duration, Dock.Right);
        return AddChildren(new DockPanel(), currentTime, duration, slider);
    }

    /// <summary>
    /// With no format, StringFormat stays null and the bound value is shown as it is.
    /// </summary>
    private static void SetColumn(DataGridTextColumn column, string header, string path, string? format = null)
    {
        column.Header = header;
        column.Binding = new Binding(path) { StringFormat = format };
    }

    private static void SetSlider(Slider slider, double maximum, double width)
    {
        // Every slider made this way starts at 0; IsMoveToPointEnabled makes a click jump straight
        // to that point on the track.
        slider.Minimum = 0;
        slider.Maximum = maximum;
        slider.Width = width;
        slider.IsMoveToPointEnabled = true;
        slider.VerticalAlignment = VerticalAlignment.Center;
    }

    /// <summary>A meter is a framed canvas with a green level and a red peak part.</summary>
    private static void SetMeter(Border bar, Canvas canvas, Rectangle fill, Rectangle red)
    {
        bar.Width = 14;
        bar.Height = 60;
        // The 4-pixel right margin keeps the left and right meters apart in their two Auto
        // columns.
        bar.Margin = new Thickness(0, 0, 4, 0);
        bar.BorderBrush = Brushes.Gray;
        bar.BorderThickness = new Thickness(1);
        fill.Fill = Brushes.LimeGreen;
        red.Fill = Brushes.Red;
        // Clipping hides any part of a rectangle outside the canvas; the red rectangle is added
        // after the fill, so it is drawn above it where they overlap.
        canvas.ClipToBounds = true;
        AddChildren(canvas, fill, red);
        bar.Child = canvas;
    }

    private static void SetWaveform(Canvas canvas, Path path, Line positionLine)
    {
        // Its height of 60 matches the meters; its width comes from the star columns it sits in.
        canvas.Height = 60;
        canvas.Margin = new Thickness(2, 0, 2, 0);
        canvas.Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x26, 0x30));
        canvas.ClipToBounds = true;
        path.Fill = Brushes.SteelBlue;
        positionLine.Stroke = Brushes.OrangeRed;
        positionLine.StrokeThickness = 2;
        AddChildren(canvas, path, positionLine);
    }

    /// <summary>Assembles the playlist grid's context menu, columns and search popup, and attaches every control's event handlers.</summary>
    private void ConnectMainWindowElements()
    {
        // Shares BrowseButton_Click with the Browse button in the search row.
        BrowseMenuItem.Click += BrowseButton_Click;
        ExitMenuItem.Click += ExitMenuItem_Click;
        WebRemoteMenuItem.Click += WebRemoteMenuItem_Click;
        OnlineRequestsSetupMenuItem.Click += OnlineRequestsSetupMenuItem_Click;
        YouTubeSignInMenuItem.Click += YouTubeSignInMenuItem_Click;
        YouTubeSignOutMenuItem.Click += YouTubeSignOutMenuItem_Click;
        SoundOutputDeviceMenuItem.Click += SoundOutputDeviceMenuItem_Click;
        // The background Browse item uses BrowseBackgroundButton_Click.
        BrowseBackgroundMenuItem.Click += BrowseBackgroundButton_Click;
        DefaultBackgroundMenuItem.Click += DefaultBackgroundMenuItem_Click;
        SmoothPlaybackModeMenuItem.Click += SmoothPlaybackModeMenuItem_Click;
        SharpPlaybackModeMenuItem.Click += SharpPlaybackModeMenuItem_Click;
        DatabaseMenuItem.Click += DatabaseMenuItem_Click;
        BadTracksMenuItem.Click += BadTracksMenuItem_Click;
        FileRenamerMenuItem.Click += FileRenamerMenuItem_Click;
        LibraryMenuItem.Click += LibraryMenuItem_Click;
        YouTubeApiKeyMenuItem.Click += YouTubeApiKeyMenuItem_Click;
        ViewHelpMenuItem.Click += ViewHelpMenuItem_Click;
        LicenseDetailsMenuItem.Click += LicenseDetailsMenuItem_Click;
        CheckForUpdatesMenuItem.Click += CheckForUpdatesMenuItem_Click;
        AboutMenuItem.Click += AboutMenuItem_Click;

        // Both waveform canvases share one SizeChanged handler.
        WaveformLeftCanvas.SizeChanged += WaveformCanvas_SizeChanged;
        WaveformRightCanvas.SizeChanged += WaveformCanvas_SizeChanged;

        // Typing, keys, and focus changes in both directions go to the search handlers; the list
        // box's LostFocus goes to the same focus handler.
        LibrarySearchTextBox.TextChanged += LibrarySearchTextBox_TextChanged;
        LibrarySearchTextBox.PreviewKeyDown += LibrarySearchTextBox_PreviewKeyDown;
        LibrarySearchTextBox.GotFocus += LibrarySearchControl_FocusChanged;
        LibrarySearchTextBox.LostFocus += LibrarySearchControl_FocusChanged;

        // The list box becomes the popup's child here, after InitializeComponent has set its
        // display path, height and width binding.
        LibrarySearchPopup.Child = LibrarySearchListBox;
        LibrarySearchListBox.MouseDoubleClick += LibrarySearchListBox_MouseDoubleClick;
        // A single click release and a double click on the list are both handled.
        LibrarySearchListBox.PreviewMouseLeftButtonUp += LibrarySearchListBox_PreviewMouseLeftButtonUp;
        LibrarySearchListBox.PreviewKeyDown += LibrarySearchListBox_PreviewKeyDown;
        LibrarySearchListBox.LostFocus += LibrarySearchControl_FocusChanged;

        OpenYouTubeWindowButton.Click += OpenYouTubeWindowButton_Click;
        BrowseButton.Click += BrowseButton_Click;

        // Each check box sends Checked and Unchecked to one _Changed handler, so both transitions
        // reach the same code.
        FairPlaylistRotationCheckBox.Checked += FairPlaylistRotationCheckBox_Changed;
        FairPlaylistRotationCheckBox.Unchecked += FairPlaylistRotationCheckBox_Changed;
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

        // Mouse down, mouse move, drag over, drag leave and drop form the row-drag path on the
        // playlist grid.
        PlaylistDataGrid.PreviewMouseLeftButtonDown += PlaylistDataGrid_PreviewMouseLeftButtonDown;
        PlaylistDataGrid.MouseMove += PlaylistDataGrid_MouseMove;
        PlaylistDataGrid.DragOver += PlaylistDataGrid_DragOver;
        PlaylistDataGrid.DragLeave += PlaylistDataGrid_DragLeave;
        PlaylistDataGrid.Drop += PlaylistDataGrid_Drop;
        PlaylistDataGrid.PreviewKeyDown += PlaylistDataGrid_PreviewKeyDown;
        PlaylistDataGrid.SelectionChanged += PlaylistDataGrid_SelectionChanged;
        // Header drag start, delta and completion, plus ColumnReordered, handle column moves,
        // which CanUserReorderColumns allows.
        PlaylistDataGrid.ColumnHeaderDragStarted += PlaylistDataGrid_ColumnHeaderDragStarted;
        PlaylistDataGrid.ColumnHeaderDragDelta += PlaylistDataGrid_ColumnHeaderDragDelta;
        PlaylistDataGrid.ColumnHeaderDragCompleted += PlaylistDataGrid_ColumnHeaderDragCompleted;
        PlaylistDataGrid.ColumnReordered += PlaylistDataGrid_ColumnReordered;

        // Opened fires each time the menu opens, before the user picks an item.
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
        // Shares RemoveEntryButton_Click with the Remove button.
        RemovePlaylistEntryMenuItem.Click += RemoveEntryButton_Click;

        // The items go in their display order: the four request items, a separator, four item
        // commands, a separator, then the five remaining commands.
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

        // The order of adding sets the first column order: #, star, Singer, Source, Track,
        // Comment, Duration, Key, Tempo. Users can then drag columns into a new order.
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

        // Value changes and the left button going down and up on the playback slider each have a
        // handler.
        PlaybackSlider.ValueChanged += PlaybackSlider_ValueChanged;
        PlaybackSlider.PreviewMouseLeftButtonDown += PlaybackSlider_PreviewMouseLeftButtonDown;
        PlaybackSlider.PreviewMouseLeftButtonUp += PlaybackSlider_PreviewMouseLeftButtonUp;
        PlayPauseButton.Click += PlayPauseButton_Click;
        StopButton.Click += StopButton_Click;
        NextSingerOverlayCheckBox.Checked += NextSingerOverlayCheckBox_Changed;
        NextSingerOverlayCheckBox.Unchecked += NextSingerOverlayCheckBox_Changed;
        PlaybackKeyTextBox.TextChanged += PlaybackKeyTextBox_TextChanged;
        IncreasePlaybackKeyButton.Click += IncreasePlaybackKeyButton_Click;
        DecreasePlaybackKeyButton.Click += DecreasePlaybackKeyButton_Click;
        PlaybackTempoTextBox.TextChanged += PlaybackTempoTextBox_TextChanged;
        IncreasePlaybackTempoButton.Click += IncreasePlaybackTempoButton_Click;
        DecreasePlaybackTempoButton.Click += DecreasePlaybackTempoButton_Click;
        AutoQueueCheckBox.Checked += AutoQueueCheckBox_Changed;
        AutoQueueCheckBox.Unchecked += AutoQueueCheckBox_Changed;
        // The seconds box handles typed text before it is inserted, each text change, and losing
        // focus.
        AutoQueueSecondsTextBox.PreviewTextInput += AutoQueueSecondsTextBox_PreviewTextInput;
        AutoQueueSecondsTextBox.TextChanged += AutoQueueSecondsTextBox_TextChanged;
        AutoQueueSecondsTextBox.LostFocus += AutoQueueSecondsTextBox_LostFocus;
        // Handles the drop-down opening as well as selection changes.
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
        // Like the playback slider, the background slider handles value changes and the left
        // button going down and up.
        BackgroundMusicSlider.ValueChanged += BackgroundMusicSlider_ValueChanged;
        BackgroundMusicSlider.PreviewMouseLeftButtonDown += BackgroundMusicSlider_PreviewMouseLeftButtonDown;
        BackgroundMusicSlider.PreviewMouseLeftButtonUp += BackgroundMusicSlider_PreviewMouseLeftButtonUp;

        // Mouse down, mouse move, drag over and drop form the drag path on the background music
        // grid; double click and selection changes also have handlers.
        BackgroundMusicDataGrid.PreviewMouseLeftButtonDown += BackgroundMusicDataGrid_PreviewMouseLeftButtonDown;
        BackgroundMusicDataGrid.MouseMove += BackgroundMusicDataGrid_MouseMove;
        BackgroundMusicDataGrid.DragOver += BackgroundMusicDataGrid_DragOver;
        BackgroundMusicDataGrid.Drop += BackgroundMusicDataGrid_Drop;
        BackgroundMusicDataGrid.MouseDoubleClick += BackgroundMusicDataGrid_MouseDoubleClick;
        BackgroundMusicDataGrid.SelectionChanged += BackgroundMusicDataGrid_SelectionChanged;
    }
}
