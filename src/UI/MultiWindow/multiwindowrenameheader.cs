/*
 * Builds a window header with an icon, an inline rename title and a status badge. The rename
 * delegate receives the typed name, and its bool result is passed to the title control. The board
 * record is fixed at construction. Visible reads its panel on each call, but nothing here updates
 * the header by itself, so the owner calls RefreshStatus after a rename or a visibility change.
 */
using System.Windows;
using System.Windows.Controls;
using ZalreLia.Extensions;
using ZalreLia.Models;
using ZalreLia.UI.Shared;
using ZalreLia.UI.Shared.Controls;
using Brushes = System.Windows.Media.Brushes;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace ZalreLia.UI.MultiWindow;

/// <summary>Window header with an inline rename title and a visibility badge.</summary>
internal sealed class MultiWindowRenameHeader : UserControl
{
    private readonly MultiWindowBoard board;
    private readonly InlineRenameTitle renameTitle;
    private readonly System.Windows.Controls.TextBlock status;
    private readonly System.Windows.Controls.Border badge;

    internal MultiWindowRenameHeader(MultiWindowBoard board, Func<string, bool> rename)
    {
        this.board = board;

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The title gets a getter instead of a string, so RefreshTitle can read board.Name again
        // later.
        renameTitle = new InlineRenameTitle("MultiWindow", MultiWindowText.Name,
            () => board.Name, value => rename(value))
        {
            FontSize = 20
        };
        var titleRow = new DockPanel { MinHeight = 36 };
        var icon = new MaterialDesignThemes.Wpf.PackIcon
        {
            Kind = MaterialDesignThemes.Wpf.PackIconKind.WindowRestore,
            Width = 22,
            Height = 22,
            Margin = new System.Windows.Thickness(0, 7, 10, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Top
        };
        DockPanel.SetDock(icon, Dock.Left);
        titleRow.Children.Add(icon);
        titleRow.Children.Add(renameTitle);
        // titleRow has no row or column set, so it sits at row 0, column 0.
        header.Children.Add(titleRow);

        status = new System.Windows.Controls.TextBlock { FontSize = 12, FontWeight = System.Windows.FontWeights.SemiBold };
        badge = new System.Windows.Controls.Border
        {
            Child = status,
            CornerRadius = new System.Windows.CornerRadius(10),
            Padding = new System.Windows.Thickness(8, 3, 8, 3),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        header.Children.Add(badge);
        // The badge is placed again on every resize, after layout, so it starts without a row or
        // column until the first SizeChanged.
        header.SizeChanged += (_, _) =>
        {
            // Dropping the chip below the title keeps both targets large instead of squeezing either.
            var narrow = header.ActualWidth < 400;
            Grid.SetRow(badge, narrow ? 1 : 0);
            Grid.SetColumn(badge, narrow ? 0 : 1);
            badge.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            // The 32 indent equals the icon's 22 width plus its 10 right margin, so the dropped
            // badge lines up with the title text.
            badge.Margin = narrow ? new System.Windows.Thickness(32, 6, 0, 0) : new System.Windows.Thickness(12, 0, 0, 0);
        };

        Content = header;
        // Fills the badge once at construction so it is not blank before the owner's first
        // refresh.
        RefreshStatus();
    }

    internal void RefreshStatus()
    {
        renameTitle.RefreshTitle();
        // Index 0 always counts as visible and shows Main without a dot. Other windows show a dot
        // with Visible or Hidden, and the colors follow the same flag.
        var visible = board.Index == 0 || board.Visible;
        status.Text = board.Index == 0 ? MultiWindowText.Main : "● " + (visible
            ? MultiWindowText.Visible : MultiWindowText.Hidden);
        status.Foreground = visible ? Brushes.Teal : Brushes.DimGray;
        badge.Background = visible ? Brushes.Honeydew : Brushes.WhiteSmoke;
    }
}
