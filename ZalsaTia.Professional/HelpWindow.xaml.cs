/*
 * Shows help in an embedded WPF WebBrowser, loading the packaged help document from disk when it
 * exists and otherwise showing an inline dark-themed HTML notice. Printing reaches the browser's
 * non-public ActiveX instance through reflection and runs its print command with a user prompt.
 * Any exception from printing is reported in a message box rather than escaping the click handler.
 */
using System;
using System.IO;
using System.Windows;
using ZalsaTia.Professional.Services;

namespace ZalsaTia.Professional;

public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
        // HelpBrowser must already exist, so loading follows InitializeComponent.
        LoadHelpDocument();
    }

    private void LoadHelpDocument()
    {
        if (File.Exists(AppPaths.HelpDocumentPath))
        {
            // The file path is turned into an absolute URI; return skips the fallback page.
            HelpBrowser.Navigate(new Uri(AppPaths.HelpDocumentPath, UriKind.Absolute));
            return;
        }

        HelpBrowser.NavigateToString("""
                                     <html>
                                       <body style="font-family:Segoe UI;background:#141B22;color:#FFF7E7;padding:24px;">
                                         <h2>Help document not found.</h2>
                                         <p>The packaged help file could not be located.</p>
                                       </body>
                                     </html>
                                     """);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // OLE command values passed to ExecWB: print, with the dialog shown to the user.
            const int OLECMDID_PRINT = 6;
            const int OLECMDEXECOPT_PROMPTUSER = 1;

            object? activeX = typeof(System.Windows.Controls.WebBrowser)
                .InvokeMember(
                    "ActiveXInstance",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.GetProperty,
                    null,
                    HelpBrowser,
                    Array.Empty<object>());

            // If reflection returns null, nothing happens and no error is shown.
            activeX?.GetType().InvokeMember(
                "ExecWB",
                System.Reflection.BindingFlags.InvokeMethod,
                null,
                activeX,
                new object[] { OLECMDID_PRINT, OLECMDEXECOPT_PROMPTUSER });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                this,
                "Unable to open the print dialog." + Environment.NewLine + Environment.NewLine + ex.Message,
                "Print Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
