/*
 * Stand-in for the WPF-UI package (Wpf.Ui.Controls), which no registry serves here: the in-window
 * ContentDialog shown inside a ContentDialogHost, the MessageBox window and the Button with an
 * Appearance. Their looks are in Themes/Generic.xaml.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace Wpf.Ui.Controls;

public delegate void TypedEventHandler<in TSender, in TArgs>(TSender sender, TArgs args);

/// <summary>
/// WPF-UI's ControlAppearance also has looks such as Danger, Success, Caution and Transparent, but
/// the stub has only these three, so XAML that names any other fails to load.
/// </summary>
public enum ControlAppearance { Primary, Secondary, Light }

/// <summary>
/// WPF-UI's ContentDialog also has a Secondary button and a Secondary result, but the stub has
/// neither, so its dialogs end only with Primary or None.
/// </summary>
public enum ContentDialogButton { Primary, Close }

public enum ContentDialogResult { None, Primary }

public enum MessageBoxResult { None, Primary, Secondary }

public class ContentDialogClosingEventArgs : EventArgs
{
    internal ContentDialogClosingEventArgs(ContentDialogResult result) => Result = result;

    public ContentDialogResult Result { get; }

    /// <summary>True keeps the dialog open.</summary>
    public bool Cancel { get; set; }
}

/// <summary>The place in a window where a ContentDialog appears, over the window's other content.</summary>
public class ContentDialogHost : ContentPresenter
{
}

/// <summary>
/// A dialog drawn inside its window: ShowAsync puts it into DialogHostEx and completes with the
/// result it is hidden with, after Closing has had the chance to cancel.
/// </summary>
public class ContentDialog : ContentControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(object), typeof(ContentDialog));
    public static readonly DependencyProperty PrimaryButtonTextProperty = DependencyProperty.Register(
        nameof(PrimaryButtonText), typeof(string), typeof(ContentDialog), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty CloseButtonTextProperty = DependencyProperty.Register(
        nameof(CloseButtonText), typeof(string), typeof(ContentDialog), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty IsPrimaryButtonEnabledProperty = DependencyProperty.Register(
        nameof(IsPrimaryButtonEnabled), typeof(bool), typeof(ContentDialog), new PropertyMetadata(true));
    public static readonly DependencyProperty DefaultButtonProperty = DependencyProperty.Register(
        nameof(DefaultButton), typeof(ContentDialogButton), typeof(ContentDialog), new PropertyMetadata(ContentDialogButton.Primary));

    private TaskCompletionSource<ContentDialogResult>? showing;

    static ContentDialog() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ContentDialog), new FrameworkPropertyMetadata(typeof(ContentDialog)));

    public object? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string PrimaryButtonText { get => (string)GetValue(PrimaryButtonTextProperty); set => SetValue(PrimaryButtonTextProperty, value); }
    public string CloseButtonText { get => (string)GetValue(CloseButtonTextProperty); set => SetValue(CloseButtonTextProperty, value); }
    public bool IsPrimaryButtonEnabled { get => (bool)GetValue(IsPrimaryButtonEnabledProperty); set => SetValue(IsPrimaryButtonEnabledProperty, value); }
    public ContentDialogButton DefaultButton { get => (ContentDialogButton)GetValue(DefaultButtonProperty); set => SetValue(DefaultButtonProperty, value); }

    /// <summary>The host the dialog is shown in.</summary>
    public ContentDialogHost? DialogHostEx { get; set; }

    public event TypedEventHandler<ContentDialog, ContentDialogClosingEventArgs>? Closing;

    public Task<ContentDialogResult> ShowAsync()
    {
        if (DialogHostEx is null) throw new InvalidOperationException("The dialog has no ContentDialogHost to be shown in.");
        showing ??= new TaskCompletionSource<ContentDialogResult>();
        DialogHostEx.Content = this;
        return showing.Task;
    }

    /// <summary>Closes the dialog with the given result unless a Closing handler cancels.</summary>
    public void Hide(ContentDialogResult result)
    {
        if (showing is null) return;
        var args = new ContentDialogClosingEventArgs(result);
        Closing?.Invoke(this, args);
        if (args.Cancel) return;
        var completion = showing;
        showing = null;
        if (DialogHostEx is { } host && ReferenceEquals(host.Content, this)) host.Content = null;
        completion.TrySetResult(result);
    }

    /// <summary>The primary button closes with Primary, the close button with None.</summary>
    protected virtual void OnButtonClick(ContentDialogButton button) =>
        Hide(button == ContentDialogButton.Primary ? ContentDialogResult.Primary : ContentDialogResult.None);

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_PrimaryButton") is ButtonBase primary) primary.Click += (_, _) => OnButtonClick(ContentDialogButton.Primary);
        if (GetTemplateChild("PART_CloseButton") is ButtonBase close) close.Click += (_, _) => OnButtonClick(ContentDialogButton.Close);
    }
}

/// <summary>A dialog window with up to three buttons; ShowDialogAsync returns the one pressed.</summary>
public class MessageBox : Window
{
    public static readonly DependencyProperty ShowTitleProperty = DependencyProperty.Register(
        nameof(ShowTitle), typeof(bool), typeof(MessageBox), new PropertyMetadata(true));
    public static readonly DependencyProperty PrimaryButtonTextProperty = DependencyProperty.Register(
        nameof(PrimaryButtonText), typeof(string), typeof(MessageBox), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty SecondaryButtonTextProperty = DependencyProperty.Register(
        nameof(SecondaryButtonText), typeof(string), typeof(MessageBox), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty CloseButtonTextProperty = DependencyProperty.Register(
        nameof(CloseButtonText), typeof(string), typeof(MessageBox), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty PrimaryButtonAppearanceProperty = DependencyProperty.Register(
        nameof(PrimaryButtonAppearance), typeof(ControlAppearance), typeof(MessageBox), new PropertyMetadata(ControlAppearance.Primary));
    public static readonly DependencyProperty SecondaryButtonAppearanceProperty = DependencyProperty.Register(
        nameof(SecondaryButtonAppearance), typeof(ControlAppearance), typeof(MessageBox), new PropertyMetadata(ControlAppearance.Secondary));
    public static readonly DependencyProperty CloseButtonAppearanceProperty = DependencyProperty.Register(
        nameof(CloseButtonAppearance), typeof(ControlAppearance), typeof(MessageBox), new PropertyMetadata(ControlAppearance.Secondary));

    private MessageBoxResult result;

    static MessageBox() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(MessageBox), new FrameworkPropertyMetadata(typeof(MessageBox)));

    public bool ShowTitle { get => (bool)GetValue(ShowTitleProperty); set => SetValue(ShowTitleProperty, value); }
    public string PrimaryButtonText { get => (string)GetValue(PrimaryButtonTextProperty); set => SetValue(PrimaryButtonTextProperty, value); }
    public string SecondaryButtonText { get => (string)GetValue(SecondaryButtonTextProperty); set => SetValue(SecondaryButtonTextProperty, value); }
    public string CloseButtonText { get => (string)GetValue(CloseButtonTextProperty); set => SetValue(CloseButtonTextProperty, value); }
    public ControlAppearance PrimaryButtonAppearance { get => (ControlAppearance)GetValue(PrimaryButtonAppearanceProperty); set => SetValue(PrimaryButtonAppearanceProperty, value); }
    public ControlAppearance SecondaryButtonAppearance { get => (ControlAppearance)GetValue(SecondaryButtonAppearanceProperty); set => SetValue(SecondaryButtonAppearanceProperty, value); }
    public ControlAppearance CloseButtonAppearance { get => (ControlAppearance)GetValue(CloseButtonAppearanceProperty); set => SetValue(CloseButtonAppearanceProperty, value); }

    /// <summary>
    /// Shows the window modally and completes when it closes; closing it any other way than by a
    /// button gives None.
    /// </summary>
    public Task<MessageBoxResult> ShowDialogAsync(bool showAsDialog = true)
    {
        // The showAsDialog argument is ignored here. The window is always shown modally, and this
        // call returns only once the window has closed, whereas WPF-UI shows it modelessly when
        // the argument is false.
        ShowDialog();
        return Task.FromResult(result);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_PrimaryButton") is ButtonBase primary) primary.Click += (_, _) => CloseWith(MessageBoxResult.Primary);
        if (GetTemplateChild("PART_SecondaryButton") is ButtonBase secondary) secondary.Click += (_, _) => CloseWith(MessageBoxResult.Secondary);
        if (GetTemplateChild("PART_CloseButton") is ButtonBase close) close.Click += (_, _) => CloseWith(MessageBoxResult.None);
    }

    private void CloseWith(MessageBoxResult pressed)
    {
        result = pressed;
        Close();
    }
}

/// <summary>A button coloured by its Appearance (Primary takes the accent colour).</summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button), new PropertyMetadata(ControlAppearance.Secondary));

    static Button() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Button), new FrameworkPropertyMetadata(typeof(Button)));

    public ControlAppearance Appearance { get => (ControlAppearance)GetValue(AppearanceProperty); set => SetValue(AppearanceProperty, value); }
}
