using System.Windows;

namespace ZalsaTia.Professional;

public partial class ConfirmationDialogWindow : Window
{
    public ConfirmationDialogWindow(string title, string heading, string message, string confirmText)
    {
        InitializeComponent();
        Title = title;
        HeadingTextBlock.Text = heading;
        MessageTextBlock.Text = message;
        ConfirmButton.Content = confirmText;
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog returns true only through this button; Cancel gives false, and closing null.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
