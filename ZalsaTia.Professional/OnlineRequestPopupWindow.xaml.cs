/*
 * Shows a dismissable window summarizing new online singer requests: a heading with the count and
 * up to three requester–track lines.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ZalsaTia.Professional.Models;

namespace ZalsaTia.Professional;

public partial class OnlineRequestPopupWindow : Window
{
    public OnlineRequestPopupWindow(IReadOnlyList<OnlineSingerRequest> requests)
    {
        InitializeComponent();

        HeadingTextBlock.Text = requests.Count == 1 ? "New online request" : $"{requests.Count} new online requests";
        // With five requests, three "name: track" lines then "And 2 more." are shown; an empty
        // list leaves the details blank.
        DetailsTextBlock.Text = requests.Count == 1
            ? requests[0].RequesterName + ": " + requests[0].TrackDisplay
            : string.Join("\n", requests.Take(3).Select(request => request.RequesterName + ": " + request.TrackDisplay)) + (requests.Count > 3 ? $"\nAnd {requests.Count - 3} more." : string.Empty);
    }

    private void DismissButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
