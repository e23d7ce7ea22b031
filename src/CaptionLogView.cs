/*
 * The caption log shown in LogViewerWindow: a list of caption lines, each with optional translated
 * and learning lines that can be hidden. CaptionLogCopy gives the selected line (or, with false,
 * every line) as text; CaptionLogUpdate removes a line; selection changes and removals are
 * reported through SelectingHistory and ItemUpdate. Unregister empties the log when its window
 * goes away.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ZalreLia
{
    public sealed class CaptionLogItem : INotifyPropertyChanged
    {
        private bool visibleTranslated = true;
        private bool visibleLearn = true;

        public string Text { get; set; } = string.Empty;
        public string TranslateText { get; set; } = string.Empty;
        public string LearnText { get; set; } = string.Empty;
        public bool HasTranslateText => !string.IsNullOrEmpty(TranslateText);
        public bool HasLearnText => !string.IsNullOrEmpty(LearnText);

        public bool VisibleTranslated
        {
            get => visibleTranslated;
            set { visibleTranslated = value; OnPropertyChanged(); }
        }

        public bool VisibleLearn
        {
            get => visibleLearn;
            set { visibleLearn = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public sealed class CaptionLogViewUpdateEventArg : EventArgs
    {
        public CaptionLogViewUpdateEventArg(CaptionLogItem item, bool removed)
        {
            Item = item;
            Removed = removed;
        }

        public CaptionLogItem Item { get; }
        public bool Removed { get; }
    }

    public sealed class CaptionLogView : ListBox
    {
        public CaptionLogView()
        {
            ItemsSource = ItemHistory;
            ItemTemplate = CreateItemTemplate();
            SelectionChanged += (_, _) => SelectingHistory?.Invoke(this, EventArgs.Empty);
        }

        public ObservableCollection<CaptionLogItem> ItemHistory { get; } = new();

        public new CaptionLogItem? SelectedItem => base.SelectedItem as CaptionLogItem;

        public event EventHandler? SelectingHistory;

        public event EventHandler<CaptionLogViewUpdateEventArg>? ItemUpdate;

        /// <summary>The selected line only, or with selectedOnly false every line, one per row.</summary>
        public string CaptionLogCopy(bool selectedOnly)
        {
            var text = new StringBuilder();
            foreach (var item in ItemHistory.Where(item => !selectedOnly || item == SelectedItem))
            {
                text.AppendLine(item.Text);
                if (item.HasTranslateText && item.VisibleTranslated) text.AppendLine(item.TranslateText);
                if (item.HasLearnText && item.VisibleLearn) text.AppendLine(item.LearnText);
            }
            return text.ToString();
        }

        public void CaptionLogUpdate(CaptionLogItem item, bool remove)
        {
            if (remove) ItemHistory.Remove(item);
            ItemUpdate?.Invoke(this, new CaptionLogViewUpdateEventArg(item, remove));
        }

        public void Unregister() => ItemHistory.Clear();

        private static DataTemplate CreateItemTemplate()
        {
            var visibility = new BooleanToVisibilityConverter();
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            foreach (var (text, visible) in new[] { ("Text", (string?)null), ("TranslateText", "VisibleTranslated"), ("LearnText", "VisibleLearn") })
            {
                var line = new FrameworkElementFactory(typeof(TextBlock));
                line.SetBinding(TextBlock.TextProperty, new Binding(text));
                line.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
                if (visible is not null) line.SetBinding(UIElement.VisibilityProperty, new Binding(visible) { Converter = visibility });
                panel.AppendChild(line);
            }
            return new DataTemplate { VisualTree = panel };
        }
    }

    /// <summary>Writes text to the clipboard from the UI thread, whichever thread asks.</summary>
    internal static class ClipboardHelper
    {
        public static void ThreadSetText(string text) =>
            Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(text));
    }
}
