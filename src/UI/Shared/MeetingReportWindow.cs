/*
 * The meeting report window the board's summary menu opens: the meeting's name as its title and
 * the meeting summary in a read-only box the user can select and copy from. It stays above its
 * board.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalreLia.UI.Shared;

internal sealed class MeetingReportWindow : Window
{
    public MeetingReportWindow(Window owner, string meetingName, string summary)
    {
        Owner = owner;
        Title = meetingName;
        Width = 560;
        Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new TextBox
        {
            Text = summary,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(12)
        };
    }

    /// <summary>
    /// Shows the window unless it is already shown, and brings it to the front.
    /// </summary>
    public void ShowSummaryWindowIfNeeded()
    {
        if (!IsVisible)
        {
            Show();
        }
        Activate();
    }
}
