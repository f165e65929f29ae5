/*
 * Searches YouTube for karaoke videos, previews the selected one in an embedded WebView2 player,
 * and hands the chosen video and a singer name to the caller's callback before closing. Search
 * text that parses as a YouTube video URL becomes one synthetic result. Any other text goes to the
 * HTML search service with "Karaoke" appended, and only titles containing karaoke or lyrics are
 * kept. Selecting a row drives the preview, and double-click, Enter or the add button opens the
 * singer dialog. The session check caches a signed-in flag, which decides whether the session
 * button signs out or opens the sign-in window.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalsaTia.Professional.Models;
using ZalsaTia.Professional.Services;

namespace ZalsaTia.Professional;

public partial class YouTubeSearchWindow : Window
{
    private readonly ObservableCollection<YouTubeVideoSearchResult> _results = new();
    /// <summary>
    /// Receives the selected result and the entered singer name; the window closes right after the
    /// call.
    /// </summary>
    private readonly Action<YouTubeVideoSearchResult, string> _addPlaylistEntry;
    /// <summary>
    /// Called each time the singer dialog opens, so the dialog gets the list as it is at that
    /// moment.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _getKnownSingers;
    private readonly YouTubeHtmlSearchService _youTubeSearchService = new();
    private readonly YouTubeSessionService _youTubeSessionService = new();
    private readonly YouTubePlayerController _previewPlayer;
    private readonly string _initialSearchText;
    private readonly string _initialSingerName;
    /// <summary>
    /// Cached result of the last session check, set to false when the check throws.
    /// </summary>
    private bool _isYouTubeSignedIn;

    public YouTubeSearchWindow(
        Action<YouTubeVideoSearchResult, string> addPlaylistEntry,
        Func<IReadOnlyList<string>> getKnownSingers,
        string initialSearchText = "",
        string initialSingerName = "")
    {
        InitializeComponent();
        _addPlaylistEntry = addPlaylistEntry;
        _getKnownSingers = getKnownSingers;
        _initialSearchText = initialSearchText;
        _initialSingerName = initialSingerName;
        _previewPlayer = new YouTubePlayerController(PreviewWebView, allowFullscreenToggle: true);
        ResultsDataGrid.ItemsSource = _results;
        // Startup work that awaits WebView2 and the session check runs in Loaded, because a
        // constructor cannot await.
        Loaded += YouTubeSearchWindow_Loaded;
    }

    private async void YouTubeSearchWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Initialization failures are swallowed, so the session check and the initial search
            // still run.
            await PreviewWebView.EnsureCoreWebView2Async();
            PreviewWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        }
        catch
        {
        }
        await RefreshYouTubeSessionStateAsync();

        // The initial search runs only when text was supplied, and the caret is placed at the end
        // of that text.
        if (!string.IsNullOrWhiteSpace(_initialSearchText))
        {
            SearchTextBox.Text = _initialSearchText;
            SearchTextBox.CaretIndex = SearchTextBox.Text.Length;
            await SearchAsync();
        }

        SearchTextBox.Focus();
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        await SearchAsync();
    }

    private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        e.Handled = true;
        // SearchAsync reports its own failures in the status text, so the task is discarded
        // without being awaited.
        _ = SearchAsync();
    }

    private void ResultsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        AddToPlaylistButton.IsEnabled = ResultsDataGrid.SelectedItem is YouTubeVideoSearchResult;
        // The preview load is started without waiting, so the add button's state updates at once.
        _ = LoadSelectedPreviewAsync();
    }

    private void ResultsDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ResultsDataGrid.SelectedItem is YouTubeVideoSearchResult)
        {
            AddSelectedVideoToPlaylist();
        }
    }

    private void ResultsDataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || ResultsDataGrid.SelectedItem is not YouTubeVideoSearchResult)
        {
            return;
        }

        e.Handled = true;
        AddSelectedVideoToPlaylist();
    }

    private void AddToPlaylistButton_Click(object sender, RoutedEventArgs e)
    {
        AddSelectedVideoToPlaylist();
    }

    private async void SignInButton_Click(object sender, RoutedEventArgs e)
    {
        // When the cached flag says signed in, the button signs out instead. It stays disabled
        // until clearing the session, resetting the preview and re-checking have all finished.
        if (_isYouTubeSignedIn)
        {
            YouTubeSessionButton.IsEnabled = false;
            StatusTextBlock.Text = "Signing out of YouTube...";
            try
            {
                await _youTubeSessionService.ClearSessionAsync();
                _previewPlayer.Reset();
                // The button label comes from a fresh check rather than being assumed to read
                // signed out.
                await RefreshYouTubeSessionStateAsync();
                StatusTextBlock.Text = "Signed out of YouTube.";
            }
            catch (Exception innerException)
            {
                StatusTextBlock.Text = innerException.Message;
            }
            finally
            {
                YouTubeSessionButton.IsEnabled = true;
            }
            return;
        }

        var signInWindow = new YouTubeSignInWindow
        {
            Owner = this
        };

        // The dialog blocks. Only a true result, which that window gives only after it has
        // detected a sign-in, refreshes the state; Cancel leaves everything as it was.
        var dialogResult = signInWindow.ShowDialog();
        if (dialogResult == true)
        {
            await RefreshYouTubeSessionStateAsync();
            StatusTextBlock.Text = "YouTube sign-in detected.";
            // Reloads the current row's preview once the new session exists.
            if (ResultsDataGrid.SelectedItem is YouTubeVideoSearchResult)
            {
                await LoadSelectedPreviewAsync();
            }
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_Closed(object sender, EventArgs e)
    {
        // The player is reset before it is disposed.
        _previewPlayer.Reset();
        _previewPlayer.Dispose();
    }

    private async Task SearchAsync()
    {
        // The search button is disabled only while a search runs, so Enter does not start a second
        // one that would add its rows to the same list.
        if (!SearchButton.IsEnabled || string.IsNullOrWhiteSpace(SearchTextBox.Text))
        {
            return;
        }

        try
        {
            SearchButton.IsEnabled = false;
            // The list is cleared before either path runs, so rows from an earlier search never
            // mix with new ones.
            _results.Clear();

            // A pasted video URL skips the network search and the title filter. The early return
            // still reaches finally, which re-enables the button.
            if (TryCreateDirectYouTubeResult(SearchTextBox.Text, out var directResult))
            {
                _results.Add(directResult);
                ResultsDataGrid.SelectedItem = directResult;
                StatusTextBlock.Text = "Using pasted YouTube URL directly.";
                return;
            }

            StatusTextBlock.Text = "Searching YouTube...";
            // For example, "Bohemian Rhapsody" becomes "Bohemian Rhapsody Karaoke", while "karaoke
            // hits" is sent unchanged.
            var searchQuery = BuildYouTubeSearchQuery(SearchTextBox.Text);
            var results = await _youTubeSearchService.SearchVideosAsync(searchQuery, maxResults: 20);
            // Filtering happens after up to 20 results are fetched, so fewer rows than that can
            // appear, including none.
            foreach (var result in results.ToList().Where(result => TitleMatchesPreferredTerms(result.Title)))
            {
                _results.Add(result);
            }

            StatusTextBlock.Text = $"Found {_results.Count} YouTube video(s).";
            if (_results.Count > 0)
            {
                // Selecting the first row raises SelectionChanged, which loads its preview.
                ResultsDataGrid.SelectedItem = _results[0];
            }
        }
        catch (Exception innerException)
        {
            // Any failure is shown as status text, and rows added before it remain in the list.
            StatusTextBlock.Text = innerException.Message;
        }
        finally
        {
            SearchButton.IsEnabled = true;
        }
    }

    private async Task LoadSelectedPreviewAsync()
    {
        // With no selection, for example after the list is cleared, only the labels are reset and
        // the player is left alone.
        if (ResultsDataGrid.SelectedItem is not YouTubeVideoSearchResult result)
        {
            PreviewTitleTextBlock.Text = "Preview";
            PreviewChannelTextBlock.Text = string.Empty;
            return;
        }

        PreviewTitleTextBlock.Text = result.Title;
        PreviewChannelTextBlock.Text = result.ChannelTitle;
        await _previewPlayer.LoadVideoAsync(result.VideoId, autoplay: true);
    }

    private void AddSelectedVideoToPlaylist()
    {
        if (ResultsDataGrid.SelectedItem is not YouTubeVideoSearchResult result)
        {
            return;
        }

        // The dialog is pre-filled with the known singers, the video title and the initial singer
        // name.
        var singerWindow = new SingerNameWindow(_getKnownSingers(), "Add Singer", $"Add singer for {result.Title}", _initialSingerName, 0, 0, false, false)
        {
            Owner = this
        };
        var dialogResult = singerWindow.ShowDialog();
        // Cancelling the singer dialog keeps this window open with the same selection.
        if (dialogResult != true)
        {
            return;
        }

        _addPlaylistEntry(result, singerWindow.SingerName);
        Close();
    }

    private static string BuildYouTubeSearchQuery(string queryText)
    {
        var trimmed = queryText.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return trimmed;
        }

        // The check ignores case, so "KARAOKE" in the text also stops the suffix from being added.
        if (!trimmed.Contains("karaoke", StringComparison.OrdinalIgnoreCase))
        {
            return $"{trimmed} Karaoke";
        }

        return trimmed;
    }

    private static bool TitleMatchesPreferredTerms(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return false;
        }

        // A title passes only if it contains "karaoke" or "lyrics", ignoring case; a blank title
        // fails.
        return title.Contains("karaoke", StringComparison.OrdinalIgnoreCase) ||
            title.Contains("lyrics", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryCreateDirectYouTubeResult(string input, out YouTubeVideoSearchResult result)
    {
        result = null!;
        // The null-conditional Trim turns null input into a plain false result.
        var trimmed = input?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed) ||
            !TryExtractYouTubeVideoId(trimmed, out var videoId))
        {
            return false;
        }

        result = new YouTubeVideoSearchResult
        {
            VideoId = videoId,
            Title = trimmed,
            ChannelTitle = "Direct YouTube URL",
            ThumbnailUrl = $"https://i.ytimg.com/vi/{videoId}/hqdefault.jpg"
        };
        return true;
    }

    private static bool TryExtractYouTubeVideoId(string text, out string videoId)
    {
        videoId = string.Empty;
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        // The host is lowercased so that it matches "youtu.be" exactly.
        var host = uri.Host.TrimStart('.').ToLowerInvariant();
        if (host == "youtu.be")
        {
            videoId = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
            return IsValidYouTubeVideoId(videoId);
        }

        if (!host.EndsWith("youtube.com", StringComparison.OrdinalIgnoreCase) &&
            !host.EndsWith("youtube-nocookie.com", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // For example, "watch?v=AbCdEfGhIjK&list=x" yields "AbCdEfGhIjK". Without a valid v value,
        // the path forms below are tried.
        videoId = GetQueryValue(uri.Query, "v");
        if (IsValidYouTubeVideoId(videoId))
        {
            return true;
        }

        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Handles /shorts/ID, /embed/ID and /live/ID, where the ID is the second path segment.
        if (segments.Length >= 2 && segments[0] is "shorts" or "embed" or "live")
        {
            videoId = segments[1];
            return IsValidYouTubeVideoId(videoId);
        }

        return false;
    }

    private static string GetQueryValue(string query, string key)
    {
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // The split limit of 2 keeps any further '=' inside the value. Pairs without '=' are
            // skipped, the first matching key wins, and a missing key yields an empty string.
            var parts = pair.Split('=', 2);
            if (parts.Length != 2)
            {
                continue;
            }

            if (string.Equals(Uri.UnescapeDataString(parts[0]), key, StringComparison.OrdinalIgnoreCase))
            {
                // '+' is turned into a space before unescaping, following form-encoding.
                return Uri.UnescapeDataString(parts[1].Replace("+", " "));
            }
        }

        return string.Empty;
    }

    private static bool IsValidYouTubeVideoId(string videoId)
    {
        // The ID must be exactly 11 characters, each an ASCII letter, a digit, '-' or '_'. A null
        // ID makes the length comparison false.
        return videoId?.Length == 11 &&
            videoId.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');
    }

    private async Task RefreshYouTubeSessionStateAsync()
    {
        try
        {
            var isSignedIn = await _youTubeSessionService.IsSignedInAsync();
            _isYouTubeSignedIn = isSignedIn;
        }
        catch
        {
            _isYouTubeSignedIn = false;
        }

        // The label is updated even when the check failed, and then it offers sign-in.
        YouTubeSessionButton.Content = _isYouTubeSignedIn ? "YouTube Sign Out" : "YouTube Sign In";
    }
}
