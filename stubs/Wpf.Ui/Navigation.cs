/*
 * Stand-in for WPF-UI's navigation pane and window (Wpf.Ui.Controls): NavigationView lists its
 * MenuItems in a pane that can be narrowed to icons, NavigationViewItem is a button that is marked
 * active, FluentWindow is the plain WPF window. The looks are in Themes/Generic.xaml.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls;

public class NavigationView : Control
{
    public static readonly DependencyProperty IsPaneOpenProperty = DependencyProperty.Register(
        nameof(IsPaneOpen), typeof(bool), typeof(NavigationView), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    public static readonly DependencyProperty IsPaneToggleVisibleProperty = DependencyProperty.Register(
        nameof(IsPaneToggleVisible), typeof(bool), typeof(NavigationView), new PropertyMetadata(true));
    public static readonly DependencyProperty OpenPaneLengthProperty = DependencyProperty.Register(
        nameof(OpenPaneLength), typeof(double), typeof(NavigationView), new PropertyMetadata(320d));

    static NavigationView() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationView), new FrameworkPropertyMetadata(typeof(NavigationView)));

    /// <summary>Open shows each item's icon and label; closed shows the icons only.</summary>
    public bool IsPaneOpen { get => (bool)GetValue(IsPaneOpenProperty); set => SetValue(IsPaneOpenProperty, value); }
    public bool IsPaneToggleVisible { get => (bool)GetValue(IsPaneToggleVisibleProperty); set => SetValue(IsPaneToggleVisibleProperty, value); }
    /// <summary>The widest the open pane grows.</summary>
    public double OpenPaneLength { get => (double)GetValue(OpenPaneLengthProperty); set => SetValue(OpenPaneLengthProperty, value); }

    public IList MenuItems { get; } = new ObservableCollection<object>();
}

public class NavigationViewItem : ButtonBase
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(IconElement), typeof(NavigationViewItem));
    private static readonly DependencyPropertyKey IsActivePropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(IsActive), typeof(bool), typeof(NavigationViewItem), new PropertyMetadata(false));
    public static readonly DependencyProperty IsActiveProperty = IsActivePropertyKey.DependencyProperty;

    static NavigationViewItem() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationViewItem), new FrameworkPropertyMetadata(typeof(NavigationViewItem)));

    public IconElement? Icon { get => (IconElement?)GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public bool IsActive => (bool)GetValue(IsActiveProperty);

    /// <summary>Marks the item as the selected one of the view.</summary>
    public void Activate(NavigationView navigationView) => SetValue(IsActivePropertyKey, true);

    public void Deactivate(NavigationView navigationView) => SetValue(IsActivePropertyKey, false);
}

public class FluentWindow : Window
{
}
