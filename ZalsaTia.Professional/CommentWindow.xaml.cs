using System.Windows;

namespace ZalsaTia.Professional;

public partial class CommentWindow : Window
{
    public CommentWindow(string trackTitle, string comment)
    {
        InitializeComponent();
        TrackTextBlock.Text  = trackTitle;
        // A null comment becomes empty text.
        CommentTextBox.Text  = comment ?? string.Empty;
        // Selecting before the window is shown keeps the whole existing comment selected, so
        // typing once focus arrives replaces it rather than appending.
        CommentTextBox.SelectAll();
        // Focus the textbox so keyboard input goes there immediately.
        Loaded += (_, _) => CommentTextBox.Focus();
    }

    /// <summary>The comment text the user entered (trimmed).</summary>
    public string Comment => CommentTextBox.Text.Trim();

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the dialog and makes ShowDialog return true; callers then
        // read Comment.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
