/*
 * Confirmation dialog whose Sign In button sets DialogResult to true and Cancel to false, which
 * closes the window when it was shown modally.
 */
using System.Windows;

namespace ZalsaTia.Professional;

public partial class YouTubeSignInRequiredWindow : Window
{
    public YouTubeSignInRequiredWindow()
    {
        InitializeComponent();
    }

    private void SignInButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
