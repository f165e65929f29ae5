using System.Diagnostics;
using System.Windows;
using ZalsaTia.Professional.Services;

namespace ZalsaTia.Professional;

public partial class UpdateAvailableWindow : Window
{
    private readonly UpdateCheckResult _update;

    public UpdateAvailableWindow(UpdateCheckResult update)
    {
        // Validation runs before InitializeComponent, so a bad result builds no UI. It also
        // guarantees that the null-forgiving URI reads below cannot be null.
        if (update.Status != UpdateCheckStatus.UpdateAvailable
            || update.DownloadPageUri is null
            || update.ReleaseNotesUri is null
            || string.IsNullOrWhiteSpace(update.LatestVersion))
        {
            throw new ArgumentException("An available update is required.", nameof(update));
        }

        InitializeComponent();
        _update = update;
        VersionMessageTextBlock.Text = $"ZalsaTia Professional {update.LatestVersion} is available. You are currently using version {update.CurrentVersion}.";
        ImportantUpdateTextBlock.Visibility = update.IsMandatory
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void RemindMeLaterButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ViewChangesButton_Click(object sender, RoutedEventArgs e)
    {
        OpenWebsite(_update.ReleaseNotesUri!, "Unable to Open Release Notes");
    }

    private void DownloadUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        // The window closes only if the browser actually opened, so after an error the user can
        // retry or choose another button.
        if (OpenWebsite(_update.DownloadPageUri!, "Unable to Open Download Page"))
        {
            Close();
        }
    }

    private bool OpenWebsite(
        Uri uri,
        string errorTitle)
    {
        try
        {
            Process.Start(
                new ProcessStartInfo(uri.AbsoluteUri)
                {
                    // Needed to hand the URL to the default browser, since ProcessStartInfo
                    // defaults UseShellExecute to false on .NET.
                    UseShellExecute = true
                });
            return true;
        }
        catch (Exception e)
        {
            // Any launch failure is shown to the user instead of propagating out of the click
            // handler.
            MessageBox.Show(
                this,
                e.Message,
                errorTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
    }
}
