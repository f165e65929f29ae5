using System.Windows;

namespace ZalsaTia.Professional;

public partial class StartupLibraryWindow : Window
{

    public StartupLibraryWindow(bool isLibraryConfigured)
    {
        InitializeComponent();

        // True means a library exists but has no indexed tracks. False means no database is set up
        // yet.
        if (isLibraryConfigured)
        {
            TitleTextBlock.Text = "Library Is Empty";
            MessageTextBlock.Text = "The karaoke library is configured, but no tracks are currently indexed. Open the database setup now to rescan or add library folders?";
        }
        else
        {
            TitleTextBlock.Text = "Create Library?";
            MessageTextBlock.Text = "No karaoke database is configured yet. Open the database setup now to create or open a library database and add folders?";
        }
    }

    private void OpenDatabaseButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a window opened with ShowDialog, and the caller receives
        // this value.
        DialogResult = true;
    }

    private void NotNowButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
