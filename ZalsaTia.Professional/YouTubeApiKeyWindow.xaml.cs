/*
 * Dialog for entering an API key: it opens with the given key or blank, focuses the box once
 * loaded, and reports the trimmed text, closing with true on Save and false on Cancel.
 */
using System.Windows;

namespace ZalsaTia.Professional;

public partial class YouTubeApiKeyWindow : Window
{
    public YouTubeApiKeyWindow(string? apiKey = null)
    {
        InitializeComponent();
        ApiKeyTextBox.Text = apiKey ?? string.Empty;
        Loaded += (_, _) => ApiKeyTextBox.Focus();
    }

    public string ApiKey => ApiKeyTextBox.Text.Trim();

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ApiKey))
        {
            // A blank or whitespace-only key leaves DialogResult unset, so the window stays open.
            return;
        }

        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
